// Stand-in for Silverlight's System.Windows.Controls.ListBox and ComboBox: selectors with nothing
// of their own to add here.
using System;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    public class ListBox : Selector
    {
    }

    public class ComboBox : Selector
    {
    }
}
