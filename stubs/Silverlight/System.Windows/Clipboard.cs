// Stand-in for Silverlight's System.Windows.Clipboard: the text is held in memory.
using System;

namespace System.Windows
{
    /// <summary>
    /// Nothing here asks for user consent or a user-initiated event, unlike Silverlight, which
    /// throws SecurityException.
    /// </summary>
    public static class Clipboard
    {
        private static readonly object s_lock = new object();
        private static string s_text = "";

        public static string GetText()
        {
            lock (s_lock)
            {
                return s_text;
            }
        }

        public static void SetText(string text)
        {
            lock (s_lock)
            {
                s_text = text;
            }
        }
    }
}
