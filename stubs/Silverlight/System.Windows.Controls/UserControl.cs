// Stand-in for Silverlight's System.Windows.Controls.UserControl: the root of a .xaml view, whose
// single child element is its Content.
using System;
using System.Collections.Generic;
using System.Windows;

namespace System.Windows.Controls
{
    public class UserControl : Control
    {
        private UIElement _content;

        public UIElement Content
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
