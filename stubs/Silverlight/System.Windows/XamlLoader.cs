// Stand-in for Silverlight's XAML parser behind Application.LoadComponent: builds a component's
// element tree from the .xaml embedded in its assembly, sets attribute values, wires event
// attributes to the component's handler methods, registers x:Name for FindName and applies
// {Binding ...} markup once the whole tree is built.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Xml.Linq;

namespace System.Windows
{
    internal sealed class XamlLoader
    {
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] StandInNamespaces =
        {
            "System.Windows.Controls",
            "System.Windows.Controls.Primitives",
            "System.Windows"
        };

        private readonly object _component;
        private readonly Dictionary<string, object> _names = new Dictionary<string, object>();
        private readonly List<Action> _bindings = new List<Action>();

        private XamlLoader(object component)
        {
            _component = component;
        }

        public static void Load(object component, Uri xamlUri)
        {
            string uri = xamlUri.OriginalString;
            const string marker = "component/";
            int start = uri.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            string relative = start >= 0 ? uri.Substring(start + marker.Length) : uri.TrimStart('/');
            string suffix = "." + relative.Replace('/', '.');

            Assembly assembly = component.GetType().Assembly;
            string resource = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
            if (resource == null)
            {
                throw new InvalidOperationException("XAML: no embedded resource for " + uri + " in " + assembly.GetName().Name);
            }
            XDocument document;
            using (Stream stream = assembly.GetManifestResourceStream(resource))
            {
                document = XDocument.Load(stream);
            }

            XamlLoader loader = new XamlLoader(component);
            FrameworkElement root = component as FrameworkElement;
            if (root != null)
            {
                root.NameScope = loader._names;
            }
            loader.Fill(component, document.Root);
            foreach (Action bind in loader._bindings)
            {
                bind();
            }
        }

        /// <summary>
        /// Builds the element's children into obj, then applies its attributes in document order
        /// (so that, say, a SelectedIndex finds its items).
        /// </summary>
        private void Fill(object obj, XElement element)
        {
            foreach (XNode node in element.Nodes())
            {
                XText text = node as XText;
                if (text != null && text.Value.Trim().Length > 0)
                {
                    throw new InvalidOperationException("XAML: text content is not supported in " + element.Name.LocalName);
                }
                XElement childElement = node as XElement;
                if (childElement == null)
                {
                    continue;
                }
                if (childElement.Name.LocalName.Contains('.'))
                {
                    // Property element syntax such as Grid.RowDefinitions is part of Silverlight
                    // XAML. Here any child element whose local name contains a dot throws.
                    throw new InvalidOperationException("XAML: property elements are not supported: " + childElement.Name.LocalName);
                }
                object child = Activator.CreateInstance(ResolveType(childElement.Name));
                AddChild(obj, child);
                Fill(child, childElement);
            }
            foreach (XAttribute attribute in element.Attributes())
            {
                ApplyAttribute(obj, attribute);
            }
        }

        private static void AddChild(object parent, object child)
        {
            Panel panel = parent as Panel;
            ItemsControl items = parent as ItemsControl;
            ContentControl content = parent as ContentControl;
            if (panel != null)
            {
                panel.Children.Add((UIElement)child);
            }
            else if (items != null)
            {
                items.Items.Add(child);
            }
            else if (content != null && content.Content == null)
            {
                content.Content = child;
            }
            else
            {
                throw new InvalidOperationException("XAML: " + parent.GetType().Name + " can't take the child " + child.GetType().Name);
            }
        }

        private void ApplyAttribute(object obj, XAttribute attribute)
        {
            if (attribute.IsNamespaceDeclaration)
            {
                return;
            }
            string name = attribute.Name.LocalName;
            string ns = attribute.Name.NamespaceName;
            if ((ns == XamlNamespace || ns.Length == 0) && name == "Name")
            {
                ((FrameworkElement)obj).Name = attribute.Value;
                _names.Add(attribute.Value, obj);
                return;
            }
            if (ns.Length > 0)
            {
                // x:Class, mc:Ignorable, d:* and the like say nothing about the running app.
                return;
            }

            Type type = obj.GetType();
            EventInfo eventInfo = type.GetEvent(name, BindingFlags.Public | BindingFlags.Instance);
            if (eventInfo != null)
            {
                MethodInfo handler = FindHandler(_component.GetType(), attribute.Value);
                if (handler == null)
                {
                    throw new InvalidOperationException("XAML: " + _component.GetType().Name + " has no method " + attribute.Value + " for " + name);
                }
                eventInfo.AddEventHandler(obj, Delegate.CreateDelegate(eventInfo.EventHandlerType, _component, handler));
                return;
            }

            PropertyInfo property = BindingExpression.FindProperty(type, name);
            if (property == null)
            {
                throw new InvalidOperationException("XAML: " + type.Name + " has no property or event " + name);
            }
            string value = attribute.Value.Trim();
            // Only {Binding ...} is treated as markup here. Other markup extensions that
            // Silverlight resolves, such as {StaticResource ...}, are passed to ConvertTo as plain
            // text.
            if (value.StartsWith("{Binding") && value.EndsWith("}"))
            {
                Binding binding = ParseBinding(value);
                FrameworkElement target = (FrameworkElement)obj;
                DependencyProperty dp = new DependencyProperty(property.Name);
                _bindings.Add(delegate { target.SetBinding(dp, binding); });
                return;
            }
            property.SetValue(obj, BindingExpression.ConvertTo(attribute.Value, property.PropertyType));
        }

        /// <summary>
        /// {Binding}, {Binding Path} or {Binding Path=P, Mode=M, ElementName=N} in any order.
        /// </summary>
        private static Binding ParseBinding(string markup)
        {
            string inner = markup.Substring("{Binding".Length, markup.Length - "{Binding".Length - 1).Trim();
            Binding binding = new Binding();
            if (inner.Length == 0)
            {
                return binding;
            }
            foreach (string rawPart in inner.Split(','))
            {
                string part = rawPart.Trim();
                int equals = part.IndexOf('=');
                if (equals < 0)
                {
                    binding.Path = new PropertyPath(part);
                    continue;
                }
                string key = part.Substring(0, equals).Trim();
                string value = part.Substring(equals + 1).Trim();
                switch (key)
                {
                    case "Path":
                        binding.Path = new PropertyPath(value);
                        break;
                    case "Mode":
                        binding.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), value);
                        break;
                    case "ElementName":
                        binding.ElementName = value;
                        break;
                    default:
                        throw new InvalidOperationException("XAML: unsupported binding setting " + key + " in " + markup);
                }
            }
            return binding;
        }

        private static MethodInfo FindHandler(Type type, string name)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                MethodInfo method = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 2);
                if (method != null)
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>
        /// A clr-namespace xmlns is looked up first; then the stand-in's control namespaces.
        /// </summary>
        private Type ResolveType(XName name)
        {
            string ns = name.NamespaceName;
            if (ns.StartsWith("clr-namespace:"))
            {
                string[] parts = ns.Substring("clr-namespace:".Length).Split(';');
                string assemblyName = parts.Length > 1 && parts[1].StartsWith("assembly=")
                    ? parts[1].Substring("assembly=".Length)
                    : _component.GetType().Assembly.GetName().Name;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (assembly.GetName().Name == assemblyName)
                    {
                        Type type = assembly.GetType(parts[0] + "." + name.LocalName);
                        if (type != null)
                        {
                            return type;
                        }
                    }
                }
            }
            Assembly standIn = typeof(XamlLoader).Assembly;
            foreach (string standInNamespace in StandInNamespaces)
            {
                Type type = standIn.GetType(standInNamespace + "." + name.LocalName);
                if (type != null && type.IsPublic && !type.IsAbstract)
                {
                    return type;
                }
            }
            throw new InvalidOperationException("XAML: unknown element " + name.LocalName);
        }
    }
}
