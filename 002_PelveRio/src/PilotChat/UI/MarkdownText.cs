/*
 * Adds an attached Text property that, when set on a TextBlock, clears its inlines and refills
 * them from MarkdownRenderer. Targets that are not TextBlocks are ignored. Setting null or empty
 * leaves the TextBlock blank.
 */
using System.Windows;
using System.Windows.Controls;
namespace PelveRio.PilotChat.UI {
    internal static class MarkdownText {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string), typeof(MarkdownText),
                new PropertyMetadata(null, OnTextChanged));
        public static string GetText(DependencyObject d) { return (string)d.GetValue(TextProperty); }
        public static void SetText(DependencyObject d, string value) { d.SetValue(TextProperty, value); }
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (!(d is TextBlock tb)) return;
            tb.Inlines.Clear();
            string md = e.NewValue as string;
            if (string.IsNullOrEmpty(md)) return;
            foreach (var inline in MarkdownRenderer.ToInlines(md)) tb.Inlines.Add(inline);
        }
    }
}
