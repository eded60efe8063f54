// Stand-in for Silverlight's binding engine (System.Windows.Data.BindingExpression): one binding
// applied to one element property. It follows the dotted path through PropertyChanged, pushes the
// value into the element, and for TwoWay writes the element's new value back to the source.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace System.Windows.Data
{
    internal sealed class BindingExpression
    {
        private readonly FrameworkElement _target;
        private readonly PropertyInfo _targetProperty;
        private readonly Binding _binding;
        private readonly string[] _path;
        private readonly List<Action> _unsubscribe = new List<Action>();
        private object _fallback;
        private object _leafOwner;
        private PropertyInfo _leafProperty;
        private bool _updatingTarget;
        private bool _writing;
        private bool _detached;

        public BindingExpression(FrameworkElement target, string propertyName, Binding binding)
        {
            _target = target;
            _targetProperty = FindProperty(target.GetType(), propertyName);
            if (_targetProperty == null)
            {
                throw new InvalidOperationException("Binding: " + target.GetType().Name + " has no property " + propertyName);
            }
            _binding = binding;
            string path = binding.Path != null ? binding.Path.Path : null;
            if (string.IsNullOrEmpty(path) || path == ".")
            {
                _path = new string[0];
            }
            else
            {
                _path = path.Split('.');
            }
        }

        /// <summary>
        /// Remembers the property's current value (what an unresolved path gives) and pushes the first value.
        /// </summary>
        public void Activate()
        {
            _fallback = _targetProperty.Name == "DataContext" ? null : _targetProperty.GetValue(_target);
            Refresh(true);
        }

        public void Detach()
        {
            _detached = true;
            Unsubscribe();
        }

        /// <summary>
        /// Walks the path again (listening to every object on it) and, if asked, pushes the value.
        /// </summary>
        public void Refresh(bool push)
        {
            if (_detached)
            {
                return;
            }
            Unsubscribe();
            _leafOwner = null;
            _leafProperty = null;

            // The DataContext source is read as the "DataContext" property of the element that
            // supplies it, so its changes arrive like any other element property change.
            List<string> segments = new List<string>();
            object current;
            if (_binding.ElementName != null)
            {
                current = _target.FindName(_binding.ElementName);
            }
            else
            {
                current = _targetProperty.Name == "DataContext" ? _target.Parent : _target;
                segments.Add("DataContext");
            }
            segments.AddRange(_path);

            bool resolved = current != null;
            for (int i = 0; i < segments.Count && resolved; i++)
            {
                if (_binding.Mode != BindingMode.OneTime)
                {
                    Listen(current, segments[i]);
                }
                PropertyInfo property = FindProperty(current.GetType(), segments[i]);
                if (property == null)
                {
                    resolved = false;
                    break;
                }
                if (i == segments.Count - 1 && _path.Length > 0)
                {
                    _leafOwner = current;
                    _leafProperty = property;
                }
                current = property.GetValue(current);
                if (current == null && i < segments.Count - 1)
                {
                    resolved = false;
                }
            }

            if (push)
            {
                PushToTarget(resolved ? current : _fallback, resolved);
            }
        }

        /// <summary>
        /// The target property changed: TwoWay writes it back unless the change came from this binding.
        /// </summary>
        public void OnTargetChanged()
        {
            // The first change heard while pushing is the push itself; a change made later by an
            // event handler of the element is the element's own and is written back.
            if (_updatingTarget)
            {
                _updatingTarget = false;
                return;
            }
            if (_detached || _writing || _binding.Mode != BindingMode.TwoWay || _leafProperty == null)
            {
                return;
            }
            object value = _targetProperty.GetValue(_target);
            bool written = false;
            _writing = true;
            try
            {
                if (_leafProperty.GetSetMethod() == null)
                {
                    throw new InvalidOperationException("Property " + _leafProperty.Name + " can't be set.");
                }
                _leafProperty.SetValue(_leafOwner, ConvertTo(value, _leafProperty.PropertyType));
                written = true;
            }
            catch (Exception e)
            {
                Exception error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Console.Error.WriteLine("Binding error: " + error.Message);
            }
            finally
            {
                _writing = false;
            }
            // After a write the element shows what the source now holds; after an error the
            // element keeps what was entered.
            Refresh(written);
        }

        private void PushToTarget(object value, bool resolved)
        {
            object converted = value;
            if (resolved)
            {
                try
                {
                    converted = ConvertTo(value, _targetProperty.PropertyType);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Binding error: " + e.Message);
                    return;
                }
            }
            _updatingTarget = true;
            try
            {
                _targetProperty.SetValue(_target, converted);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                _updatingTarget = false;
            }
        }

        private void Listen(object source, string propertyName)
        {
            PropertyChangedEventHandler handler = delegate(object sender, PropertyChangedEventArgs e)
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == propertyName)
                {
                    OnSourceChanged();
                }
            };
            INotifyPropertyChanged notifying = source as INotifyPropertyChanged;
            FrameworkElement element = source as FrameworkElement;
            if (notifying != null)
            {
                notifying.PropertyChanged += handler;
                _unsubscribe.Add(delegate { notifying.PropertyChanged -= handler; });
            }
            else if (element != null)
            {
                element.ValueChanged += handler;
                _unsubscribe.Add(delegate { element.ValueChanged -= handler; });
            }
        }

        private void OnSourceChanged()
        {
            // While writing back, the source's own notifications are not echoed; the write
            // refreshes once it is done.
            if (!_writing)
            {
                Refresh(true);
            }
        }

        private void Unsubscribe()
        {
            foreach (Action unsubscribe in _unsubscribe)
            {
                unsubscribe();
            }
            _unsubscribe.Clear();
        }

        /// <summary>
        /// The public instance property of that name, the most derived one when a property is hidden with new.
        /// </summary>
        internal static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo property = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    return property;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts a value for a property of the given type: text with InvariantCulture both ways.
        /// </summary>
        internal static object ConvertTo(object value, Type type)
        {
            if (type == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            Type underlying = Nullable.GetUnderlyingType(type) ?? type;
            string text = value as string;
            if (text != null && text.Length == 0 && underlying != type)
            {
                return null;
            }
            if (text != null && underlying.IsEnum)
            {
                return Enum.Parse(underlying, text, true);
            }
            return Convert.ChangeType(value, underlying, CultureInfo.InvariantCulture);
        }
    }
}
