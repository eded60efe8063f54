// Stand-in for Silverlight's System.Windows.Controls.UserControl: the root of a .xaml view, whose
// single child element is its Content.
using System;
using System.Windows;

namespace System.Windows.Controls
{
    public class UserControl : ContentControl
    {
        public new UIElement Content
        {
            get { return (UIElement)base.Content; }
            set { base.Content = value; }
        }
    }
}
