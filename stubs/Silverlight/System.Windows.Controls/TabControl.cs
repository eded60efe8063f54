// Stand-in for Silverlight's System.Windows.Controls.TabControl and TabItem: a selector over its
// tabs, the first selected as soon as there is one.
using System;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    public class TabControl : Selector
    {
        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (SelectedIndex == -1 && Items.Count > 0)
            {
                SelectedIndex = 0;
            }
        }
    }

    public class TabItem : ContentControl
    {
        public object Header { get; set; }
    }
}
