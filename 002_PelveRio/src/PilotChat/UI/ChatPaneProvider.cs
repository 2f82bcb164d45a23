using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;
using PelveRio.AIConnector.Core;
using PelveRio.Core.Infrastructure;
using PelveRio.PilotChat.Theme;

namespace PelveRio.PilotChat.UI
{
    /// <summary>Stable identity for the Revit dockable pane.</summary>
    internal static class ChatPaneIds
    {
        /// <summary>Shown in the Revit Views ▸ Panes menu.</summary>
        public const string PaneTitle = "Pilot Chat";

        /// <summary>Fixed GUID (never reuse for another pane).</summary>
        public static readonly Guid PaneGuid = new Guid("8C5F1A21-9E3B-4A87-9E11-7D2C4F1B8C66");

        /// <summary>
        /// Creates a new id on each read, all from the same fixed GUID, so Revit sees one pane.
        /// </summary>
        public static DockablePaneId PaneId { get => new DockablePaneId(PaneGuid); }
    }

    /// <summary>
    /// Registers Pilot Chat as a native Revit dockable pane and paints the
    /// host with our WPF token brushes.
    /// </summary>
    internal sealed class ChatPaneProvider : IDockablePaneProvider
    {
        /// <summary>
        /// Host content. Swapped by <see cref="ApplyLicenseState"/> whenever the seat
        /// gate flips — chat panel when activated, locked-screen otherwise.
        /// </summary>
        private ContentControl _host;
        /// <summary>
        /// Null until the first activation and set back to null on revocation, so a later
        /// activation builds a fresh ChatPane.
        /// </summary>
        private ChatPane _pane;
        /// <summary>
        /// Guards against adding the handler twice when Revit calls setup again; stays false if
        /// subscribing threw, so a later setup retries.
        /// </summary>
        private bool _subscribed;

        public ChatPane Pane { get => _pane; }

        public void SetupDockablePane(DockablePaneProviderData data)
        {
            try
            {
                // Setup may run more than once; the host is created only once and reused.
                if (_host == null)
                {
                    _host = new ContentControl();

                    /* Register the host's Resources as a theme scope BEFORE assigning content, so the brush lookups made
                     * while the content is built find the theme on the host. */
                    try { ThemeManager.RegisterScope(_host.Resources); }
                    catch (Exception ex) { PilotLog.Warn("Pane host theme scope failed: " + ex.Message); }
                }

                /* Wire activation / revocation handling exactly once. The subscription is on LicenseGate.StateChanged rather than per-pane, so
                 * activation swaps the content instead of reconstructing the whole provider. */
                EnsureLicenseSubscription();

                /* Build initial content based on current license state (checking notice, locked screen or chat panel). */
                ApplyLicenseState();

                data.FrameworkElement = _host;
                /* Docked LEFT by default. */
                data.InitialState = new DockablePaneState
                {
                    DockPosition = DockPosition.Left
                };
                // The pane stays hidden until the user opens it from the panes menu.
                data.VisibleByDefault = false;
            }
            catch (Exception x)
            {
                PilotLog.Error("ChatPaneProvider setup failed.", x);
                // Rethrown after logging so Revit sees the failed registration.
                throw;
            }
        }

        private void EnsureLicenseSubscription()
        {
            if (_subscribed) return;
            try
            {
                LicenseGate.StateChanged += OnLicenseStateChanged;
                _subscribed = true;
            }
            catch (Exception ex) { PilotLog.Warn("Licence subscription failed: " + ex.Message); }
        }

        /// <summary>
        /// Activation / revocation entry point. StateChanged may fire off the UI
        /// thread, so marshal back to the UI thread before touching framework elements.
        /// </summary>
        private void OnLicenseStateChanged(bool activated)
        {
            try
            {
                var dispatcher = _host?.Dispatcher;
                // No host means setup has not run yet; setup applies the current state itself.
                if (dispatcher == null) return;
                if (dispatcher.CheckAccess())
                {
                    ApplyLicenseState();
                }
                else
                {
                    dispatcher.BeginInvoke((Action)ApplyLicenseState);
                }
            }
            catch (Exception ex) { PilotLog.Warn("Licence state handler failed: " + ex.Message); }
        }

        /// <summary>
        /// Reads the gate snapshot and swaps the pane host's content to the
        /// ChatPane (activated), a checking notice (not yet checked) or the
        /// locked screen (revoked).
        /// </summary>
        private void ApplyLicenseState()
        {
            if (_host == null) return;
            try
            {
                if (LicenseGate.IsActivated)
                {
                    // Lazily create the ChatPane on first activation and keep the same instance while activated.
                    if (_pane == null) _pane = new ChatPane();
                    // Reassigning the same content is skipped so the live panel is not reloaded.
                    if (!ReferenceEquals(_host.Content, _pane)) _host.Content = _pane;
                    return;
                }

                if (!LicenseGate.IsChecked)
                {
                    // Activation is tested first, so this notice shows only while unactivated and
                    // unchecked.
                    _host.Content = BuildMessage("Checking your VELMETIX Tools licence…");
                    return;
                }

                /* Revoked: show the locked screen and tear down any live pane. */
                var old = _pane;
                // Cleared before the content swap so a failure in teardown cannot leave the old
                // panel reachable.
                _pane = null;
                _host.Content = BuildLockedScreen();
                if (old != null)
                {
                    try { old.NotifyShutdown(); }
                    catch (Exception ex) { PilotLog.Warn("Chat panel teardown on revoke failed: " + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                PilotLog.Error("Applying licence state to the chat pane failed.", ex);
            }
        }

        /* Theme brush lookup on the host; the fallback covers a missing or unresolvable key. */
        private Brush Res(string key, Brush fallback)
        {
            // A resource that is missing or not a Brush yields the fallback.
            try { return _host?.TryFindResource(key) as Brush ?? fallback; }
            catch { return fallback; }
        }

        /* Plain notice (e.g. the 'Checking…' state). */
        private UIElement BuildMessage(string text)
        {
            var outer = new Border { Padding = new Thickness(24), Background = Res("ChatPaneBg", Brushes.White) };
            outer.Child = new TextBlock
            {
                Text = text,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top,
                Foreground = Res("MutedText", Brushes.Gray)
            };
            return outer;
        }

        /* No-licence screen: header, explainer and an Activate button. */
        private UIElement BuildLockedScreen()
        {
            var wrap = new StackPanel { VerticalAlignment = VerticalAlignment.Top };

            wrap.Children.Add(new TextBlock
            {
                Text = "VELMETIX Tools is not activated",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Res("HeaderText", Brushes.Black)
            });

            wrap.Children.Add(new TextBlock
            {
                Text = "Pilot Chat needs an active VELMETIX Tools licence. One seat covers Revit, AutoCAD / Civil 3D and Navisworks.",
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 18),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Res("MutedText", Brushes.Gray)
            });

            var activateBtn = new Button
            {
                Content = "Activate VELMETIX Tools",
                Height = 34,
                Padding = new Thickness(16, 0, 16, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = Res("Brand", Brushes.DarkSlateBlue),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            activateBtn.Click += (s, e) =>
            {
                try
                {
                    // Returns early when activation is declined or fails, leaving the locked
                    // screen.
                    if (!LicenseGate.EnsureActivated(null)) return;

                    /* Refresh right away in case the StateChanged event was missed, then run the first-run setup hook. */
                    ApplyLicenseState();
                    // Runs after ApplyLicenseState, so the pane exists if activation succeeded.
                    try { _pane?.EnsureApiKeyConfigured(); }
                    catch (Exception ex) { PilotLog.Warn("First-run setup hook failed: " + ex.Message); }
                }
                catch (Exception ex)
                {
                    PilotLog.Error("Activation from the chat pane failed.", ex);
                }
            };
            wrap.Children.Add(activateBtn);

            var outer = new Border { Padding = new Thickness(24), Background = Res("ChatPaneBg", Brushes.White) };
            outer.Child = wrap;
            return outer;
        }
    }
}
