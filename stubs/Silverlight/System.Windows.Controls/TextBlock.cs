// Stand-in for Silverlight's System.Windows.Controls.TextBlock: a piece of text.
using System;
using System.Windows;

namespace System.Windows.Controls
{
    public class TextBlock : FrameworkElement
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
