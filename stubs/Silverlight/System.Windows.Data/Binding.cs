// Stand-in for Silverlight's System.Windows.Data.Binding, BindingMode and PropertyPath: what a
// binding reads (Path, from the DataContext or the element named ElementName) and in which direction.
using System;

namespace System.Windows.Data
{
    public enum BindingMode
    {
        OneWay,
        TwoWay,
        OneTime
    }

    public sealed class PropertyPath
    {
        public PropertyPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class Binding
    {
        public Binding()
        {
        }

        public Binding(string path)
        {
            Path = new PropertyPath(path);
        }

        public PropertyPath Path { get; set; }

        public BindingMode Mode { get; set; }

        public string ElementName { get; set; }
    }
}
