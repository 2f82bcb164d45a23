using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Media;

namespace PelveRio.TabTinter.Core
{
    /// Visual-tree and reflection helpers for reaching Revit's document tabs without referencing
    /// their types.
    internal static class VisualTreeWalker
    {
        /// Every visual descendant of root, depth first (root excluded).
        public static IEnumerable<DependencyObject> Walk(DependencyObject root)
        {
            if (root == null) yield break;
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var cur = stack.Pop();
                if (!ReferenceEquals(cur, root)) yield return cur;
                int n = (cur is Visual || cur is System.Windows.Media.Media3D.Visual3D) ? VisualTreeHelper.GetChildrenCount(cur) : 0;
                for (int i = n - 1; i >= 0; i--)
                {
                    stack.Push(VisualTreeHelper.GetChild(cur, i));
                }
            }
        }

        /// The value of a public or non-public instance property, or null when there is none or it throws.
        public static object TryReadProperty(object target, string name)
        {
            if (target == null) return null;
            try
            {
                var pi = target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return pi != null && pi.GetIndexParameters().Length == 0 ? pi.GetValue(target) : null;
            }
            catch { return null; }
        }
    }
}
