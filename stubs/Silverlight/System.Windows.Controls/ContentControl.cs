// Stand-in for Silverlight's System.Windows.Controls.ContentControl: a control holding one content
// object (an element set as Content gets this control as its Parent).
using System;
using System.Collections.Generic;
using System.Windows;

namespace System.Windows.Controls
{
    public class ContentControl : Control
    {
        private object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                if (value != _content)
                {
                    DetachChild(_content);
                    _content = value;
                    AttachChild(value);
                    OnValueChanged("Content");
                }
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get
            {
                FrameworkElement element = _content as FrameworkElement;
                return element != null ? new FrameworkElement[] { element } : new FrameworkElement[0];
            }
        }
    }
}
