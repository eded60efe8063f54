// Stand-in for Silverlight's System.Windows.Controls.Primitives.ToggleButton: IsChecked, raising
// Checked or Unchecked when it changes.
using System;
using System.Windows;

namespace System.Windows.Controls.Primitives
{
    /// <summary>
    /// Unlike Silverlight's ToggleButton, a click here leaves IsChecked as it is, since OnClick is
    /// not overridden.
    /// </summary>
    public class ToggleButton : ButtonBase
    {
        private bool? _isChecked = false;

        public event RoutedEventHandler Checked;

        public event RoutedEventHandler Unchecked;

        public bool? IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (value != _isChecked)
                {
                    _isChecked = value;
                    OnValueChanged("IsChecked");
                    // Setting null raises no event here, where Silverlight raises Indeterminate.
                    if (value == true)
                    {
                        OnChecked(new RoutedEventArgs());
                    }
                    else if (value == false)
                    {
                        OnUnchecked(new RoutedEventArgs());
                    }
                }
            }
        }

        protected virtual void OnChecked(RoutedEventArgs e)
        {
            RoutedEventHandler handler = Checked;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnUnchecked(RoutedEventArgs e)
        {
            RoutedEventHandler handler = Unchecked;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
