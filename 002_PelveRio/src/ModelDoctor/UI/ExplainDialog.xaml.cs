/*
 * Shows an explanation for one diagnostic in a modal window. ShowFor builds the dialog, sets its
 * title and placement, then blocks on ShowDialog. Once the window loads, the body is filled in one
 * of three ways: with cached text for the diagnostic's Id, with a setup hint when the AI service
 * is not configured, or with the result of an awaited request. The request's cancellation source
 * is shared with the Closed handler, so closing the window signals cancellation to any request
 * still running.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using PelveRio.ModelDoctor.AI;
using PelveRio.ModelDoctor.Core;

namespace PelveRio.ModelDoctor.UI
{
    /// <summary>
    /// Dialog-only "Explain" view for a single diagnostic. Asks the Pilot AI service to explain the diagnostic. A cached explanation for the Diagnostic.Id is shown directly.
    /// </summary>
    public partial class ExplainDialog : Window
    {
        private readonly Diagnostic _diag;
        /// <summary>
        /// Created only when a request starts. It stays null on the cached and unconfigured paths,
        /// which is why the Closed handler checks for null.
        /// </summary>
        private CancellationTokenSource _cts;

        private ExplainDialog(Diagnostic d)
        {
            InitializeComponent();
            _diag = d;
            Loaded += OnLoaded;
            Closed += delegate { try { if (_cts != null) _cts.Cancel(); } catch {} };
        }

        public static void ShowFor(Diagnostic d, Window owner)
        {
            // A null diagnostic opens no window at all.
            if (d == null)
            {
                return;
            }
            var win = new ExplainDialog(d);
            win.TxtTitle.Text = "Explain: " + d.Title;
            if (owner != null)
            {
                win.Owner = owner;
            }
            else
            {
                // Without an owner, the dialog centres on the screen.
                win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            win.ShowDialog();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var cached = ModelDoctorAiService.GetCached(_diag == null ? null : _diag.Id);
            if (!string.IsNullOrEmpty(cached))
            {
                TxtBody.Text = cached;
                return;
            }
            if (!ModelDoctorAiService.IsConfigured())
            {
                TxtBody.Text = "AI explanations use your Pilot AI provider. Open Pilot AI -> Settings and add your API key (e.g. Claude) to enable explanations here.";
                return;
            }

            TxtBody.Text = "Thinking...";
            _cts = new CancellationTokenSource();
            try
            {
                string result = await ModelDoctorAiService.ExplainAsync(_diag, _cts.Token);
                // A null or empty result shows a fixed message instead of a blank body.
                TxtBody.Text = string.IsNullOrEmpty(result) ? "No explanation was returned." : result;
            }
            catch (Exception ex)
            {
                // Any failure, including a cancelled request, ends up as text in the body instead
                // of escaping the async void handler.
                TxtBody.Text = "Explanation failed: " + ex.Message;
            }
        }

        // -------- chrome --------

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so presses with other buttons are
            // ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
