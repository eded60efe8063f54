// Stand-in for the Silverlight SDK's System.Windows.Controls.ChildWindow: a dialog that is shown
// and closed (printed, not drawn); the windows now open can be listed, so a test can reach a dialog.
using System;
using System.Collections.Generic;

namespace System.Windows.Controls
{
    public class ChildWindow : ContentControl
    {
        private static readonly object s_lock = new object();
        private static readonly List<ChildWindow> s_open = new List<ChildWindow>();

        private bool? _dialogResult;

        public object Title { get; set; }

        public event EventHandler Closed;

        /// <summary>
        /// Setting it closes the window.
        /// </summary>
        public bool? DialogResult
        {
            get { return _dialogResult; }
            set
            {
                _dialogResult = value;
                Close();
            }
        }

        /// <summary>
        /// Host/test: a copy of the windows shown and not yet closed, in the order shown.
        /// </summary>
        public static IList<ChildWindow> OpenWindows
        {
            get
            {
                lock (s_lock)
                {
                    return new List<ChildWindow>(s_open);
                }
            }
        }

        public void Show()
        {
            lock (s_lock)
            {
                if (s_open.Contains(this))
                {
                    return;
                }
                s_open.Add(this);
            }
            Console.WriteLine("Window shown: " + Convert.ToString(Title));
        }

        public void Close()
        {
            lock (s_lock)
            {
                if (!s_open.Remove(this))
                {
                    return;
                }
            }
            Console.WriteLine("Window closed: " + Convert.ToString(Title));
            EventHandler handler = Closed;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
