// Stand-in for Silverlight's System.Windows.Controls.RadioButton: checking one unchecks the others
// of its group (same GroupName in the same tree, or same parent when it has no GroupName).
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        protected override void OnChecked(RoutedEventArgs e)
        {
            foreach (RadioButton other in GroupMembers())
            {
                if (other != this && other.IsChecked == true)
                {
                    other.IsChecked = false;
                }
            }
            base.OnChecked(e);
        }

        private List<RadioButton> GroupMembers()
        {
            List<RadioButton> members = new List<RadioButton>();
            if (string.IsNullOrEmpty(GroupName))
            {
                if (Parent != null)
                {
                    foreach (FrameworkElement sibling in Parent.LogicalChildren)
                    {
                        RadioButton radio = sibling as RadioButton;
                        if (radio != null && string.IsNullOrEmpty(radio.GroupName))
                        {
                            members.Add(radio);
                        }
                    }
                }
                return members;
            }
            FrameworkElement root = this;
            while (root.Parent != null)
            {
                root = root.Parent;
            }
            CollectGroup(root, members);
            return members;
        }

        private void CollectGroup(FrameworkElement element, List<RadioButton> members)
        {
            RadioButton radio = element as RadioButton;
            if (radio != null && radio.GroupName == GroupName)
            {
                members.Add(radio);
            }
            foreach (FrameworkElement child in element.LogicalChildren)
            {
                CollectGroup(child, members);
            }
        }
    }
}
