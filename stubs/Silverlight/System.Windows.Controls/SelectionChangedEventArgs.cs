// Stand-in for Silverlight's System.Windows.Controls.SelectionChangedEventArgs and its handler type.
using System;
using System.Collections;
using System.Windows;

namespace System.Windows.Controls
{
    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Null lists are kept as given, unlike Silverlight, which throws ArgumentNullException.
        /// </summary>
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }

        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
}
