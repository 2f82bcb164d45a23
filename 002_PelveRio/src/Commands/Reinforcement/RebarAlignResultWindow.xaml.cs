/*
 * Result dialog for an align run: it shows the aligned count, reveals the skipped card only when
 * at least one bar was skipped, can be dragged by its title bar, and closes on its button.
 */
using System.Windows;
using System.Windows.Input;

namespace PelveRio.Commands.Reinforcement
{
    public partial class RebarAlignResultWindow : Window
    {
        public RebarAlignResultWindow(int aligned, int skipped)
        {
            InitializeComponent();
            TxtAligned.Text = aligned.ToString();
            if (skipped > 0)
            {
                TxtSkipped.Text = skipped.ToString();
                SkippedCard.Visibility = Visibility.Visible;
            }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
