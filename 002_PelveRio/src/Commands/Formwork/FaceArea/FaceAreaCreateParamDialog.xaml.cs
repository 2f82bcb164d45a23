/*
 * Modal prompt for the name of a new Area parameter. Show fills in the labels, runs the dialog,
 * and returns the trimmed name on Create or null on Cancel or close. On each Create click, the
 * caller's validate callback checks the name. A non-empty message it returns, or the innermost
 * message of an exception it throws, is shown inline and keeps the dialog open. Editing the name
 * hides that message again.
 */
namespace PelveRio.Commands.Formwork.FaceArea
{
    public partial class FaceAreaCreateParamDialog
    {
        /// <summary>
        /// Returns an error message for a candidate name, or null or empty when it is acceptable;
        /// when the callback itself is null, every name is accepted.
        /// </summary>
        private System.Func<string, string> _validate;

        public string ResultName { get; private set; }

        private FaceAreaCreateParamDialog()
        {
            InitializeComponent();
        }

        public static string Show(System.Windows.Window owner,
                                  string defaultName,
                                  bool isFamilyDoc,
                                  string scopeValue,
                                  string unitsValue,
                                  System.Func<string, string> validate,
                                  string leadText = null)
        {
            var dlg = new FaceAreaCreateParamDialog();
            dlg._validate = validate;

            dlg.TxtName.Text = defaultName ?? string.Empty;

            // Family documents get family-specific wording; a non-blank leadText below then
            // overrides the lead line either way.
            if (isFamilyDoc)
            {
                dlg.TxtLead.Text = "Surface Area needs a writable Area parameter to write totals into. This family has none.";
                dlg.TxtKindValue.Text = "Area — family parameter, per type";
                dlg.TxtScopeKey.Text = "Scope";
            }

            if (!string.IsNullOrWhiteSpace(leadText))
                dlg.TxtLead.Text = leadText;

            dlg.TxtScopeValue.Text = scopeValue ?? string.Empty;
            dlg.TxtUnitsValue.Text = unitsValue ?? string.Empty;

            // Without an owner, the dialog is centred on the screen instead.
            if (owner != null)
                dlg.Owner = owner;
            else
                dlg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

            // Focus and select the default name once loaded, so typing replaces it.
            dlg.Loaded += (s, e) =>
            {
                dlg.TxtName.Focus();
                dlg.TxtName.SelectAll();
            };

            // ShowDialog returns false or null when the dialog is cancelled or closed another way,
            // so only true yields a name.
            var ok = dlg.ShowDialog() == true;
            return ok ? dlg.ResultName : null;
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void TxtName_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Clear a prior validation error as soon as the user edits again.
            if (TxtValidation != null && TxtValidation.Visibility == System.Windows.Visibility.Visible)
                TxtValidation.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void BtnCreate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The trimmed name is both validated and returned, so " Area " becomes "Area".
            string name = (TxtName.Text ?? string.Empty).Trim();

            string err = null;
            if (_validate != null)
            {
                try { err = _validate(name); }
                catch (System.Exception ex) { err = Innermost(ex).Message; }
            }

            if (!string.IsNullOrEmpty(err))
            {
                TxtValidation.Text = err;
                TxtValidation.Visibility = System.Windows.Visibility.Visible;
                TxtName.Focus();
                TxtName.SelectAll();
                return;
            }

            ResultName = name;
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Walks to the deepest InnerException; for a wrapper around an ArgumentException, the
        /// ArgumentException's message is shown.
        /// </summary>
        private static System.Exception Innermost(System.Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            return ex;
        }
    }
}
