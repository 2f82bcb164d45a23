/*
 * A clickable user control that opens feedback for the tool named in its ToolName dependency
 * property.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelveRio.Common.UI
{
    public partial class VelmetixFeedbackChip : UserControl
    {
        public static readonly DependencyProperty ToolNameProperty =
            DependencyProperty.Register("ToolName", typeof(string),
                typeof(VelmetixFeedbackChip), new PropertyMetadata(string.Empty));

        public string ToolName
        {
            get { return (string)GetValue(ToolNameProperty); }
            set { SetValue(ToolNameProperty, value); }
        }

        public VelmetixFeedbackChip()
        {
            InitializeComponent();
        }

        /// <summary>
        /// ToolName is read at click time, so a later binding change is picked up; if it was never
        /// set, an empty string is passed.
        /// </summary>
        private void Chip_Click(object sender, RoutedEventArgs e) => VelmetixSupport.OpenFeedback(ToolName);
    }
}
