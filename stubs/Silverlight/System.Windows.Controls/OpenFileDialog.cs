// Stand-in for Silverlight's System.Windows.Controls.OpenFileDialog: "chooses" the file that the
// host or a test named beforehand in FileToChoose.
using System;
using System.IO;

namespace System.Windows.Controls
{
    public sealed class OpenFileDialog
    {
        private static volatile string s_fileToChoose;

        /// <summary>
        /// Host/test: the path the next dialogs choose; stays set until changed (null: the user cancels).
        /// </summary>
        public static string FileToChoose
        {
            get { return s_fileToChoose; }
            set { s_fileToChoose = value; }
        }

        public string Filter { get; set; }

        public int FilterIndex { get; set; }

        public FileInfo File { get; private set; }

        public bool? ShowDialog()
        {
            string path = FileToChoose;
            if (string.IsNullOrEmpty(path))
            {
                File = null;
                return false;
            }
            File = new FileInfo(path);
            return true;
        }
    }
}
