// Stand-in for Silverlight's System.Windows.Controls.Panel, StackPanel, Grid and
// UIElementCollection: elements holding child elements (no layout, since nothing is drawn).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace System.Windows.Controls
{
    public abstract class Panel : FrameworkElement
    {
        protected Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }

        internal override IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return Children.OfType<FrameworkElement>(); }
        }
    }

    public class StackPanel : Panel
    {
    }

    public class Grid : Panel
    {
    }

    /// <summary>
    /// A panel's children; an element added gets the panel as its Parent.
    /// </summary>
    public sealed class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement _owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            // An element that already has a parent is moved to this panel without a check, unlike
            // Silverlight, which throws when the element is already the child of another element.
            _owner.AttachChild(item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            UIElement old = this[index];
            base.SetItem(index, item);
            _owner.DetachChild(old);
            _owner.AttachChild(item);
        }

        protected override void RemoveItem(int index)
        {
            UIElement old = this[index];
            base.RemoveItem(index);
            _owner.DetachChild(old);
        }

        protected override void ClearItems()
        {
            List<UIElement> old = new List<UIElement>(this);
            base.ClearItems();
            foreach (UIElement element in old)
            {
                _owner.DetachChild(element);
            }
        }
    }
}
