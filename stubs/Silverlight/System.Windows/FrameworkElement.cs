// Stand-in for Silverlight's System.Windows.FrameworkElement: a node of the element tree with
// Name, Tag, an inherited DataContext, the namescope lookup of FindName and SetBinding.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Data;

namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = new DependencyProperty("DataContext");

        private object _dataContext;
        private bool _hasDataContext;
        private object _tag;
        private Dictionary<string, BindingExpression> _bindings;

        /// <summary>
        /// Names registered by LoadComponent on the element it loaded; null on other elements.
        /// </summary>
        internal Dictionary<string, object> NameScope;

        /// <summary>
        /// Raised after a property of this element changed, for bindings that read this element.
        /// </summary>
        internal event PropertyChangedEventHandler ValueChanged;

        public string Name { get; set; }

        public FrameworkElement Parent { get; private set; }

        public object Tag
        {
            get { return _tag; }
            set
            {
                if (!Equals(value, _tag))
                {
                    _tag = value;
                    OnValueChanged("Tag");
                }
            }
        }

        /// <summary>
        /// The element's own value once set, else the parent's effective one.
        /// </summary>
        public object DataContext
        {
            get
            {
                if (_hasDataContext)
                {
                    return _dataContext;
                }
                return Parent != null ? Parent.DataContext : null;
            }
            // Each set notifies bindings and children even when the effective value stays the
            // same, unlike a Silverlight dependency property, which raises no change then.
            set
            {
                _dataContext = value;
                _hasDataContext = true;
                OnValueChanged("DataContext");
                NotifyChildrenOfDataContext();
            }
        }

        /// <summary>
        /// Looks the name up in the namescope of the nearest loaded component at or above this element.
        /// </summary>
        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent)
            {
                if (e.NameScope != null)
                {
                    object found;
                    e.NameScope.TryGetValue(name, out found);
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns nothing, unlike Silverlight's SetBinding, which returns the
        /// BindingExpressionBase it created.
        /// </summary>
        public void SetBinding(DependencyProperty dp, Binding binding)
        {
            if (_bindings == null)
            {
                _bindings = new Dictionary<string, BindingExpression>();
            }
            BindingExpression old;
            if (_bindings.TryGetValue(dp.Name, out old))
            {
                old.Detach();
            }
            BindingExpression expression = new BindingExpression(this, dp.Name, binding);
            _bindings[dp.Name] = expression;
            expression.Activate();
        }

        internal override void OnValueChanged(string propertyName)
        {
            BindingExpression expression;
            if (_bindings != null && _bindings.TryGetValue(propertyName, out expression))
            {
                expression.OnTargetChanged();
            }
            PropertyChangedEventHandler handler = ValueChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// The elements directly below this one in the tree.
        /// </summary>
        internal virtual IEnumerable<FrameworkElement> LogicalChildren
        {
            get { return new FrameworkElement[0]; }
        }

        internal void AttachChild(object child)
        {
            FrameworkElement element = child as FrameworkElement;
            if (element != null)
            {
                element.SetParent(this);
            }
        }

        internal void DetachChild(object child)
        {
            FrameworkElement element = child as FrameworkElement;
            if (element != null && element.Parent == this)
            {
                element.SetParent(null);
            }
        }

        private void SetParent(FrameworkElement parent)
        {
            Parent = parent;
            if (_bindings != null)
            {
                foreach (BindingExpression expression in new List<BindingExpression>(_bindings.Values))
                {
                    expression.Refresh(true);
                }
            }
            OnInheritedDataContextChanged();
        }

        private void OnInheritedDataContextChanged()
        {
            if (_hasDataContext)
            {
                return;
            }
            PropertyChangedEventHandler handler = ValueChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs("DataContext"));
            }
            NotifyChildrenOfDataContext();
        }

        private void NotifyChildrenOfDataContext()
        {
            foreach (FrameworkElement child in new List<FrameworkElement>(LogicalChildren))
            {
                child.OnInheritedDataContextChanged();
            }
        }
    }
}
