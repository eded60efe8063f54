// Stand-in for Silverlight's System.Windows.Controls.TextBox: editable text ("" by default); a
// test types by setting Text.
using System;
using System.Windows;

namespace System.Windows.Controls
{
    public class TextBox : Control
    {
        private string _text = "";

        public string Text
        {
            get { return _text; }
            set
            {
                if (value != _text)
                {
                    _text = value;
                    OnValueChanged("Text");
                }
            }
        }
    }
}
