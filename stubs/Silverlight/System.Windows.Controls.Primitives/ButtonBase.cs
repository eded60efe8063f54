// Stand-in for Silverlight's System.Windows.Controls.Primitives.ButtonBase: a control with a Click event.
using System;
using System.Windows;
using System.Windows.Controls;

namespace System.Windows.Controls.Primitives
{
    /// <summary>
    /// This OnClick only raises Click; Silverlight's ButtonBase also runs its Command.
    /// </summary>
    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            RoutedEventHandler handler = Click;
            if (handler != null)
            {
                handler(this, new RoutedEventArgs());
            }
        }
    }
}
