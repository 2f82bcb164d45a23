/*
 * Adds an attached boolean IsMarked property, false by default, that any DependencyObject, such as
 * a tree row, can carry, read and write through these static accessors.
 */
using System.Windows;

namespace PelveRio.RebarNumbering.UI
{
    /// <summary>
    /// TreeView satırlarına "marked" işaretini yazan attached property.
    /// </summary>
    public static class GroupTreeSelect
    {
        public static readonly DependencyProperty IsMarkedProperty =
            DependencyProperty.RegisterAttached("IsMarked", typeof(bool), typeof(GroupTreeSelect),
                new PropertyMetadata(false));

        public static void SetIsMarked(DependencyObject o, bool value) => o.SetValue(IsMarkedProperty, value);
        public static bool GetIsMarked(DependencyObject o) => (bool)o.GetValue(IsMarkedProperty);
    }
}
