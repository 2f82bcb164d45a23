/*
 * Builds an icon picker window from six fixed groups of emoji keys, each group filling its own
 * WrapPanel. Every key becomes a button that draws a vector path from VelmetixIconRegistry instead
 * of the emoji glyph, and the key travels in the button's Tag. A click copies that key into
 * SelectedIcon and closes the dialog with DialogResult true. Cancel closes it with false and
 * leaves SelectedIcon unset, while the title bar lets the user drag the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PelveRio.PilotChat.Theme;
namespace PelveRio.PilotChat.UI {
    public partial class IconPickerDialog : Window {
        /// <summary>
        /// Each group holds twelve keys, and the string is both the registry lookup key and the
        /// value returned as SelectedIcon, so entries ending in U+FE0F come back with that selector
        /// included.
        /// </summary>
        private static readonly string[] Common = new string[] { "📝", "📋", "📊", "📈", "📐", "📏", "🔍", "⚡", "💡", "✨", "🎯", "⭐" };
        private static readonly string[] Buildings = new string[] { "🏠", "🏢", "🏗\uFE0F", "🏛\uFE0F", "🏘\uFE0F", "🏚\uFE0F", "🚪", "🪟", "🪜", "🚧", "🧱", "🪞" };
        private static readonly string[] Engineering = new string[] { "⚙\uFE0F", "🔧", "🔨", "🛠\uFE0F", "📦", "🔩", "⚖\uFE0F", "🔬", "🧮", "📡", "🗜\uFE0F", "🧲" };
        private static readonly string[] Mep = new string[] { "💧", "🚿", "🚰", "🔥", "💨", "🔌", "🌡\uFE0F", "☀\uFE0F", "❄\uFE0F", "☁\uFE0F", "🌊", "♻\uFE0F" };
        private static readonly string[] Status = new string[] { "✅", "❌", "⚠\uFE0F", "🚨", "🆕", "✏\uFE0F", "🖊\uFE0F", "🗑\uFE0F", "🧹", "🔄", "▶\uFE0F", "⏸\uFE0F" };
        private static readonly string[] Objects = new string[] { "🏷\uFE0F", "📌", "🗂\uFE0F", "📁", "📂", "🗃\uFE0F", "🎨", "🎭", "🔑", "💳", "💾", "📤" };
        /// <summary>
        /// Stays null unless a cell was clicked, so callers should read it only after ShowDialog
        /// returns true.
        /// </summary>
        internal string SelectedIcon { get; private set; }
        internal IconPickerDialog() {
            InitializeComponent();
            // Runs before the groups are built, so any resources it adds to this window are in
            // place when BuildGroup looks up the IconCell style.
            ThemeManager.TryHoldDialogLight(this.Resources);
            // Build a vector-path cell for each icon of every group.
            BuildGroup(CommonGroup, Common);
            BuildGroup(BuildingsGroup, Buildings);
            BuildGroup(EngineeringGroup, Engineering);
            BuildGroup(MepGroup, Mep);
            BuildGroup(StatusGroup, Status);
            BuildGroup(ObjectsGroup, Objects);
        }
        private void BuildGroup(WrapPanel host, string[] icons) {
            // A panel that is not present leaves its group empty instead of throwing.
            if (host == null) return;
            foreach (var emoji in icons) {
                // FindResource throws if no IconCell style is reachable from this window or the
                // application resources.
                var b = new Button {
                    Tag = emoji,
                    Style = (Style)FindResource("IconCell"),
                    ToolTip = emoji,
                    Content = BuildIconVisual(emoji),
                };
                b.Click += IconCell_Click;
                host.Children.Add(b);
            }
        }
        /// <summary>
        ///  Builds a vector Path element for the given emoji key from the
        ///  icon registry. Fill binds to the parent Button's Foreground so
        ///  theming drives the colour.
        /// </summary>
        private static UIElement BuildIconVisual(string emoji) {
            // The fixed 22 by 22 size with Uniform stretch scales any geometry to the same cell
            // size and keeps its aspect ratio.
            var geom = VelmetixIconRegistry.GetGeometryOrDefault(emoji);
            var path = new System.Windows.Shapes.Path {
                Data = geom,
                Width = 22,
                Height = 22,
                Stretch = Stretch.Uniform,
            };
            // Bind Fill to the parent Button's Foreground so the icon
            // recolours with the cell's hover/pressed states and theme.
            path.SetBinding(Shape.FillProperty, new Binding("Foreground") {
                RelativeSource = new RelativeSource(
                    RelativeSourceMode.FindAncestor,
                    typeof(Button), 1),
            });
            // The Fill binding resolves only once the path sits inside the Button's visual tree,
            // and it picks the nearest enclosing Button.
            return path;
        }
        private void IconCell_Click(object sender, RoutedEventArgs e) {
            // Guards the pattern match so the handler ignores any sender that is not a Button.
            if (!(sender is Button b)) return;
            SelectedIcon = b.Tag as string;
            // Makes ShowDialog return true, and the caller then reads SelectedIcon.
            DialogResult = true;
            Close();
        }
        // ---- Chrome (title bar drag + cancel) -------------------------------
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left) {
                // DragMove throws when the left button is no longer down, and that exception is
                // swallowed here.
                try { DragMove(); } catch { }
            }
        }
        private void CancelBtn_Click(object sender, RoutedEventArgs e) {
            // SelectedIcon stays as it was, so a cancelled picker returns no key.
            DialogResult = false;
            Close();
        }
    }
}
