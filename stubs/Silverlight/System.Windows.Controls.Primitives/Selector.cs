// Stand-in for Silverlight's System.Windows.Controls.Primitives.Selector: an items control with
// one selected item, raising SelectionChanged when the selection changes.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace System.Windows.Controls.Primitives
{
    public abstract class Selector : ItemsControl
    {
        private object _selectedItem;
        private int _selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        /// <summary>
        /// Setting an object that is not among the Items selects nothing.
        /// </summary>
        public object SelectedItem
        {
            get { return _selectedItem; }
            set { Select(value == null ? -1 : Items.IndexOf(value)); }
        }

        /// <summary>
        /// -1 when nothing is selected.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set { Select(value); }
        }

        /// <summary>
        /// An item that left the Items leaves the selection; one that moved keeps it.
        /// </summary>
        internal override void OnItemsChanged()
        {
            Select(_selectedItem == null ? -1 : Items.IndexOf(_selectedItem));
        }

        private void Select(int index)
        {
            object item = index >= 0 ? Items[index] : null;
            if (index < 0)
            {
                index = -1;
            }
            object oldItem = _selectedItem;
            int oldIndex = _selectedIndex;
            _selectedItem = item;
            _selectedIndex = index;
            if (index != oldIndex)
            {
                OnValueChanged("SelectedIndex");
            }
            if (!Equals(item, oldItem))
            {
                OnValueChanged("SelectedItem");
                IList removed = oldItem != null ? new object[] { oldItem } : new object[0];
                IList added = item != null ? new object[] { item } : new object[0];
                SelectionChangedEventHandler handler = SelectionChanged;
                if (handler != null)
                {
                    handler(this, new SelectionChangedEventArgs(removed, added));
                }
            }
        }
    }
}
