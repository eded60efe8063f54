// Stand-in for Silverlight's System.Windows.Controls.ItemsControl and ItemCollection: a control
// showing a list of items, either its own (added in XAML or through Items) or those of
// ItemsSource, followed through INotifyCollectionChanged.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;

namespace System.Windows.Controls
{
    public class ItemsControl : Control
    {
        private IEnumerable _itemsSource;
        private readonly NotifyCollectionChangedEventHandler _sourceChanged;

        public ItemsControl()
        {
            Items = new ItemCollection(this);
            _sourceChanged = delegate
            {
                Items.Reset(_itemsSource);
            };
        }

        public ItemCollection Items { get; private set; }

        /// <summary>
        /// Only stored here and never read, where Silverlight uses it to pick the property each
        /// item shows.
        /// </summary>
        public string DisplayMemberPath { get; set; }

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                if (value == _itemsSource)
                {
                    return;
                }
                INotifyCollectionChanged oldSource = _itemsSource as INotifyCollectionChanged;
                if (oldSource != null)
                {
                    oldSource.CollectionChanged -= _sourceChanged;
                }
                _itemsSource = value;
                INotifyCollectionChanged newSource = value as INotifyCollectionChanged;
                if (newSource != null)
                {
                    newSource.CollectionChanged += _sourceChanged;
                }
                Items.Reset(value);
                OnValueChanged("ItemsSource");
            }
        }

        /// <summary>
        /// Called after the Items changed.
        /// </summary>
        internal virtual void OnItemsChanged()
        {
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return Items.OfType<FrameworkElement>(); }
        }
    }

    /// <summary>
    /// The items of an ItemsControl. While ItemsSource is set they mirror it and can't be changed here.
    /// </summary>
    public sealed class ItemCollection : Collection<object>
    {
        private readonly ItemsControl _owner;

        internal ItemCollection(ItemsControl owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Adding, replacing, removing or clearing items raises no CollectionChanged here, unlike
        /// Silverlight's ItemCollection, which reports each change.
        /// </summary>
        protected override void InsertItem(int index, object item)
        {
            CheckOwnItems();
            base.InsertItem(index, item);
            _owner.AttachChild(item);
            _owner.OnItemsChanged();
        }

        protected override void SetItem(int index, object item)
        {
            CheckOwnItems();
            object old = this[index];
            base.SetItem(index, item);
            _owner.DetachChild(old);
            _owner.AttachChild(item);
            _owner.OnItemsChanged();
        }

        protected override void RemoveItem(int index)
        {
            CheckOwnItems();
            object old = this[index];
            base.RemoveItem(index);
            _owner.DetachChild(old);
            _owner.OnItemsChanged();
        }

        protected override void ClearItems()
        {
            CheckOwnItems();
            List<object> old = new List<object>(this);
            base.ClearItems();
            foreach (object item in old)
            {
                _owner.DetachChild(item);
            }
            _owner.OnItemsChanged();
        }

        /// <summary>
        /// Takes the items of the source (none when null).
        /// </summary>
        internal void Reset(IEnumerable source)
        {
            List<object> old = new List<object>(this);
            Items.Clear();
            if (source != null)
            {
                foreach (object item in source)
                {
                    Items.Add(item);
                }
            }
            foreach (object item in old)
            {
                _owner.DetachChild(item);
            }
            foreach (object item in this)
            {
                _owner.AttachChild(item);
            }
            _owner.OnItemsChanged();
        }

        private void CheckOwnItems()
        {
            if (_owner.ItemsSource != null)
            {
                throw new InvalidOperationException("Items can't be changed while ItemsSource is set.");
            }
        }
    }
}
