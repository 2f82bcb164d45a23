/*
 * Modal text prompt. The constructor fills in the title, prompt and default text, then selects
 * that text so typing replaces it. OK stores the box text in InputResult and sets DialogResult to
 * true. Cancel sets DialogResult to false and leaves InputResult null.
 */
using System.Windows;
using System.Windows.Input;

namespace PelveRio.ParaFlow.UI
{
    public partial class InputWindow : Window
    {
        public string InputResult { get; private set; }

        public InputWindow(string title, string prompt, string defaultValue = "")
        {
            InitializeComponent();
            TxtTitle.Text = title;
            TxtPrompt.Text = prompt;
            TxtInput.Text = defaultValue;
            TxtInput.Focus();
            TxtInput.SelectAll();
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held, hence the check.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            InputResult = TxtInput.Text;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
