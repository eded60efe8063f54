// Stand-in for Silverlight's System.Windows.Controls.Control: an element that can be disabled.
using System;
using System.Windows;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        private bool _isEnabled = true;

        /// <summary>
        /// True by default; not inherited from the parent.
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                if (value != _isEnabled)
                {
                    _isEnabled = value;
                    OnValueChanged("IsEnabled");
                }
            }
        }
    }
}
