// Stand-in for Silverlight's System.Windows.Controls.Button; PerformClick lets a host or test click it.
using System;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    public class Button : ButtonBase
    {
        /// <summary>
        /// Raises Click if the button is enabled, as a person's click does.
        /// </summary>
        public void PerformClick()
        {
            if (IsEnabled)
            {
                OnClick();
            }
        }
    }
}
