// Stand-in for Silverlight's System.Windows.UIElement and Visibility: only the visibility flag,
// since nothing is drawn.
using System;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public class UIElement : DependencyObject
    {
        private Visibility _visibility;

        public Visibility Visibility
        {
            get { return _visibility; }
            set
            {
                if (value != _visibility)
                {
                    _visibility = value;
                    OnValueChanged("Visibility");
                }
            }
        }

        /// <summary>
        /// Called by every property setter after its value changed (bindings hear it).
        /// </summary>
        internal virtual void OnValueChanged(string propertyName)
        {
        }
    }
}
