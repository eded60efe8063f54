// Stand-in for Silverlight's System.Windows.MessageBox: each message is printed and recorded, and
// answered with the result a host or test set beforehand (OK when none).
using System;
using System.Collections.Generic;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    /// <summary>
    /// Host/test: one message shown.
    /// </summary>
    public sealed class MessageBoxRecord
    {
        internal MessageBoxRecord(string text, string caption)
        {
            Text = text;
            Caption = caption;
        }

        public string Text { get; private set; }

        public string Caption { get; private set; }
    }

    public static class MessageBox
    {
        private static readonly object s_lock = new object();
        private static readonly List<MessageBoxRecord> s_shown = new List<MessageBoxRecord>();
        private static MessageBoxResult? s_nextResult;

        public static MessageBoxResult Show(string text)
        {
            return Show(text, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
        {
            Console.WriteLine("MessageBox: [" + caption + "] " + text);
            lock (s_lock)
            {
                s_shown.Add(new MessageBoxRecord(text, caption));
                MessageBoxResult result = s_nextResult ?? MessageBoxResult.OK;
                s_nextResult = null;
                return result;
            }
        }

        /// <summary>
        /// Host/test: the answer of the next Show only (OK when null).
        /// </summary>
        public static MessageBoxResult? NextResult
        {
            get
            {
                lock (s_lock)
                {
                    return s_nextResult;
                }
            }
            set
            {
                lock (s_lock)
                {
                    s_nextResult = value;
                }
            }
        }

        /// <summary>
        /// Host/test: a copy of the messages shown so far, oldest first.
        /// </summary>
        public static IList<MessageBoxRecord> Shown
        {
            get
            {
                lock (s_lock)
                {
                    return new List<MessageBoxRecord>(s_shown);
                }
            }
        }

        public static void ClearShown()
        {
            lock (s_lock)
            {
                s_shown.Clear();
            }
        }
    }
}
