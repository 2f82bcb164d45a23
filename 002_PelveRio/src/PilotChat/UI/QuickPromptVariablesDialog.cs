using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using PelveRio.PilotChat.Config;

namespace PelveRio.PilotChat.UI
{
    /// <summary>
    /// Asks for the value of each {{variable}} of a quick prompt. On OK, ResolvedPrompt holds the
    /// prompt with the values filled in and AutoSend tells whether to send it at once.
    /// </summary>
    internal sealed class QuickPromptVariablesDialog : Window
    {
        private readonly QuickPrompt _prompt;
        private readonly Dictionary<string, TextBox> _boxes = new Dictionary<string, TextBox>();
        private readonly CheckBox _autoSend = new CheckBox { Content = "Send right away", IsChecked = true, Margin = new Thickness(0, 4, 0, 8) };

        public string ResolvedPrompt { get; private set; }
        public bool AutoSend { get; private set; }

        public QuickPromptVariablesDialog(QuickPrompt prompt)
        {
            _prompt = prompt;
            Title = prompt?.Title ?? "Quick prompt";
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            var panel = new StackPanel { Margin = new Thickness(16) };
            // A null prompt adds no boxes, so the dialog then shows only the check box and OK.
            foreach (var name in prompt?.ExtractVariables() ?? new List<string>())
            {
                var box = new TextBox { Margin = new Thickness(0, 4, 0, 8) };
                // If a variable name repeats, the indexer keeps only the last box, so only that
                // box is read on OK.
                _boxes[name] = box;
                panel.Children.Add(new TextBlock { Text = name });
                panel.Children.Add(box);
            }
            panel.Children.Add(_autoSend);
            var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right };
            ok.Click += (s, e) => Accept();
            panel.Children.Add(ok);
            Content = panel;
        }

        private void Accept()
        {
            var values = new Dictionary<string, string>();
            foreach (var kv in _boxes) values[kv.Key] = kv.Value.Text;
            // With a null prompt, ResolvedPrompt stays null even though OK was pressed.
            ResolvedPrompt = _prompt?.Resolve(values);
            AutoSend = _autoSend.IsChecked == true;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
