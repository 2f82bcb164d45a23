/*
 * Shows a modal confirmation or notice window whose icon badge, accent colour and icon path follow
 * an intent value. Each static entry point builds a fresh instance through Build, which fills the
 * three text blocks and calls ApplyIntent. It then adjusts the buttons, attaches a Win32 owner
 * through ApplyOwner and blocks in ShowDialog. The answer comes back through IsConfirmed, which
 * only the confirm button's click handler sets to true; the notice variant never reads it. Theme
 * colours are looked up as resources by key, with fixed brushes used when a key is missing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace PelveRio.Common.UI
{
    public partial class VelmetixConfirmDialog : Window
    {
        // ── vector PATHS (never Emoji font glyphs) ──
        private const string InfoGeometry =
            "M3,12 A9,9 0 1 1 21,12 A9,9 0 1 1 3,12 M12,11 L12,16.5 M12,7.6 L12.01,7.6";
        private const string AlertGeometry =
            "M12,4.5 L21,19.5 L3,19.5 Z M12,10 L12,14.5 M12,17.4 L12.01,17.4";

        /// <summary>
        /// Stays false unless Confirm_Click runs; closing the window any other way, including
        /// through Cancel_Click, leaves it false, so callers only see true after an explicit
        /// confirm.
        /// </summary>
        public bool IsConfirmed { get; private set; }

        /// <summary>
        /// Private so that instances are only created by Build, which the static Show and ShowInfo
        /// methods call.
        /// </summary>
        private VelmetixConfirmDialog()
        {
            InitializeComponent();
        }

        // ════════════════════════════════════════════════════════════
        //  Static entry points
        // ════════════════════════════════════════════════════════════

        public static bool Show(string windowTitle, string mainInstruction, string body,
                                string confirmText, string cancelText, IntPtr ownerHandle)
        {
            // Same as the full overload with the Info intent, so the icon and colours come from
            // the brand keys in ApplyIntent's default branch.
            return Show(windowTitle, mainInstruction, body, confirmText, cancelText, VelmetixConfirmIntent.Info, ownerHandle);
        }

        public static bool Show(string windowTitle, string mainInstruction, string body,
                                string confirmText, string cancelText,
                                VelmetixConfirmIntent intent, IntPtr ownerHandle)
        {
            var dlg = Build(windowTitle, mainInstruction, body, intent);

            // Null or empty captions keep the button texts defined in XAML.
            if (!string.IsNullOrEmpty(confirmText)) dlg.BtnConfirm.Content = confirmText;
            if (!string.IsNullOrEmpty(cancelText))  dlg.BtnCancel.Content  = cancelText;

            if (intent == VelmetixConfirmIntent.Danger)
            {
                // Without a VelmetixDangerButton resource in reach, the confirm button keeps its
                // default style, and only the icon shows the danger.
                var danger = dlg.TryFindResource("VelmetixDangerButton") as Style;
                if (danger != null) dlg.BtnConfirm.Style = danger;
            }

            ApplyOwner(dlg, ownerHandle);
            // ShowDialog blocks until the window closes, so IsConfirmed is read only after one of
            // the click handlers has set it, or not at all.
            dlg.ShowDialog();
            return dlg.IsConfirmed;
        }

        /// <summary>Single-OK notice. Returns when the user dismisses.</summary>
        public static void ShowInfo(string windowTitle, string mainInstruction, string body, IntPtr ownerHandle)
        {
            // Delegates to the full overload with the Info intent.
            ShowInfo(windowTitle, mainInstruction, body, VelmetixConfirmIntent.Info, ownerHandle);
        }

        public static void ShowInfo(string windowTitle, string mainInstruction, string body,
                                    VelmetixConfirmIntent intent, IntPtr ownerHandle)
        {
            var dlg = Build(windowTitle, mainInstruction, body, intent);
            // With Cancel collapsed, the single button is both the default and the cancel button,
            // so Enter and Esc both run Confirm_Click.
            dlg.BtnCancel.Visibility = Visibility.Collapsed;
            dlg.BtnConfirm.Content = "OK";
            dlg.BtnConfirm.IsDefault = true;
            dlg.BtnConfirm.IsCancel = true; // Esc dismisses
            ApplyOwner(dlg, ownerHandle);
            dlg.ShowDialog();
        }

        // ════════════════════════════════════════════════════════════
        //  Internals
        // ════════════════════════════════════════════════════════════

        private static VelmetixConfirmDialog Build(string windowTitle, string mainInstruction, string body,
                                              VelmetixConfirmIntent intent)
        {
            var dlg = new VelmetixConfirmDialog
            {
                TxtWindowTitle = { Text = string.IsNullOrEmpty(windowTitle) ? "VELMETIX Tools" : windowTitle },
                TxtMainInstruction = { Text = mainInstruction ?? string.Empty },
                TxtBody            = { Text = body ?? string.Empty },
            };
            dlg.ApplyIntent(intent);
            return dlg;
        }

        private static void ApplyOwner(Window dlg, IntPtr ownerHandle)
        {
            // A zero handle means no owner, so WPF's own startup placement applies.
            if (ownerHandle == IntPtr.Zero) return;
            // Setting the owner handle can throw; the exception is swallowed and the dialog still
            // opens, just unowned.
            try { new WindowInteropHelper(dlg).Owner = ownerHandle; } catch { }
        }

        private void ApplyIntent(VelmetixConfirmIntent intent)
        {
            Brush tint, accent;
            string iconData;

            // Warning and Danger share the alert geometry and differ only in colours; any other
            // value, Info included, takes the default branch.
            switch (intent)
            {
                case VelmetixConfirmIntent.Warning:
                    // Each brush is looked up by resource key first, and the inline colour is used
                    // when TryBrush returns null, so the badge is tinted even without a theme.
                    tint   = TryBrush("VelmetixWarningTint") ?? new SolidColorBrush(Color.FromRgb(0xFC, 0xF3, 0xDA));
                    accent = TryBrush("VelmetixWarning")     ?? new SolidColorBrush(Color.FromRgb(0xD9, 0x8A, 0x00));
                    iconData = AlertGeometry;
                    break;
                case VelmetixConfirmIntent.Danger:
                    tint   = TryBrush("VelmetixDangerTint") ?? new SolidColorBrush(Color.FromRgb(0xFB, 0xE7, 0xE7));
                    accent = TryBrush("VelmetixDanger")     ?? new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
                    iconData = AlertGeometry;
                    break;
                default:
                    tint   = TryBrush("VelmetixBrandSoft") ?? new SolidColorBrush(Color.FromRgb(0xE6, 0xEB, 0xF3));
                    accent = TryBrush("VelmetixBrand")     ?? new SolidColorBrush(Color.FromRgb(0x02, 0x1E, 0x45));
                    iconData = InfoGeometry;
                    break;
            }

            IconBadge.Background = tint;
            IconPath.Stroke = accent;
            try { IconPath.Data = Geometry.Parse(iconData); } catch { /* keep XAML default */ }
        }

        private Brush TryBrush(string key)
        {
            // TryFindResource returns null for a missing key, and the as cast also turns a
            // non-Brush resource into null, so every failure reaches the caller's ?? fallback.
            try { return TryFindResource(key) as Brush; }
            catch { return null; }
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so clicks with other buttons are
            // filtered out here.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        /// <summary>
        /// Both handlers set the flag before calling Close, so the value is in place when
        /// ShowDialog returns.
        /// </summary>
        private void Confirm_Click(object sender, RoutedEventArgs e) { IsConfirmed = true;  Close(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { IsConfirmed = false; Close(); }
    }
}
