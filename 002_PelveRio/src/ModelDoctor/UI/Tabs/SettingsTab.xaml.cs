/*
 * Shows one on/off toggle per catalog check and saves, exports or imports the toggles as a
 * settings profile. Toggles are rebuilt from CheckCatalog against a settings object, so a check
 * absent from a profile takes whatever IsEnabled returns for it. Save, export and import all go
 * through BuildFromToggles, which starts from a fresh ModelDoctorSettings and copies over only the
 * toggle states.
 */
using PelveRio.ModelDoctor.Config;
using PelveRio.ModelDoctor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelveRio.ModelDoctor.UI.Tabs;

public sealed class CheckToggleVm
{
    public string Id { get; set; }
    public string Title { get; set; }
    public bool IsEnabled { get; set; }
}

public partial class SettingsTab : UserControl
{
    private List<CheckToggleVm> _toggles = new List<CheckToggleVm>();

    /// <summary>
    /// Raised only after Save returns without throwing; import and export do not raise it.
    /// </summary>
    public event Action SettingsSaved;

    public SettingsTab()
    {
        this.InitializeComponent();
        this.LoadToggles(ModelDoctorSettings.Load());
    }

    private void LoadToggles(ModelDoctorSettings settings)
    {
        this._toggles = CheckCatalog.AllInfos()
            .Select(i => new CheckToggleVm { Id = i.Id, Title = i.Title, IsEnabled = settings.IsEnabled(i.Id) })
            .ToList();
        // Resetting to null before assigning makes the list drop its old items and bind to the new
        // list.
        this.TogglesList.ItemsSource = null;
        this.TogglesList.ItemsSource = this._toggles;
    }

    private ModelDoctorSettings BuildFromToggles()
    {
        // Any setting that no toggle represents keeps the default of a new ModelDoctorSettings
        // rather than the loaded value.
        ModelDoctorSettings s = new ModelDoctorSettings();
        if (this._toggles != null)
        {
            foreach (CheckToggleVm t in this._toggles)
                s.SetEnabled(t.Id, t.IsEnabled);
        }
        return s;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        this.BuildFromToggles().Save();
        if (this.TxtSaved != null)
        {
            this.TxtSaved.Text = "Settings saved.";
            this.TxtSaved.Visibility = Visibility.Visible;
        }
        Action handler = this.SettingsSaved;
        if (handler != null) handler();
    }

    private void BtnExport_Click(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Model Doctor Profile (*.json)|*.json",
            FileName = "ModelDoctor-Profile.json"
        };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        try { File.WriteAllText(dlg.FileName, this.BuildFromToggles().ToJson()); }
        catch { }
    }

    private void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Model Doctor Profile (*.json)|*.json"
        };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        try
        {
            ModelDoctorSettings imported = ModelDoctorSettings.FromJson(File.ReadAllText(dlg.FileName));
            // Import only refreshes the toggles and saves nothing until Save is clicked; read and
            // parse errors are silently ignored.
            if (imported != null) this.LoadToggles(imported);
        }
        catch { }
    }
}
