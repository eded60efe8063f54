// Stand-in for Silverlight's System.Windows.DependencyObject and DependencyProperty: every object
// belongs to the one UI thread, and a property is identified by its CLR name for SetBinding.
using System;
using System.Windows.Threading;

namespace System.Windows
{
    public class DependencyObject
    {
        public Dispatcher Dispatcher
        {
            get { return Dispatcher.Main; }
        }
    }

    public sealed class DependencyProperty
    {
        internal DependencyProperty(string name)
        {
            Name = name;
        }

        /// <summary>
        /// The CLR property of the element that a binding on this property sets.
        /// </summary>
        public string Name { get; private set; }
    }
}
