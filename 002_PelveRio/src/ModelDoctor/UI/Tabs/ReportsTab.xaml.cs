/*
 * Previews the current scan as Markdown and exports it as HTML, clipboard Markdown or CSV. SetMeta
 * should come before Load, because Load renders the preview with whatever _meta holds at that
 * moment. The export buttons read _vm and _meta when clicked. Each action first calls HasScan,
 * which posts a status message instead of acting when no scan is loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace PelveRio.ModelDoctor.UI.Tabs;

public partial class ReportsTab : UserControl
{
    private ModelDoctorViewModel _vm;
    private ReportMeta _meta;

    public ReportsTab()
    {
        this.InitializeComponent();
    }

    internal void SetMeta(ReportMeta meta)
    {
        this._meta = meta;
    }

    public void Load(ModelDoctorViewModel vm)
    {
        this._vm = vm;
        this.TxtPreview.Text = ((vm != null) && vm.HasScan)
            ? vm.ToMarkdown(this._meta)
            : "Run a scan on the Overview tab to generate a report.";
    }

    private void BtnOpenHtml_Click(object sender, RoutedEventArgs e)
    {
        if (!this.HasScan()) return;
        try
        {
            string html = ReportBuilder.ToHtml(this._vm.Raw, this._meta);
            // The name includes the process id, so repeated opens in one session overwrite the
            // same temp file.
            string path = Path.Combine(Path.GetTempPath(), "ModelDoctor-Report-" + Process.GetCurrentProcess().Id + ".html");
            File.WriteAllText(path, html, Encoding.UTF8);
            // UseShellExecute hands the .html path to the program associated with that file type.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            this.ShowStatus("Report opened in your browser.");
        }
        catch (Exception ex) { this.ShowStatus("Failed: " + ex.Message); }
    }

    private void BtnCopyMd_Click(object sender, RoutedEventArgs e)
    {
        if (!this.HasScan()) return;
        try
        {
            // Clipboard failures are swallowed without any status message.
            Clipboard.SetText(this._vm.ToMarkdown(this._meta));
            this.ShowStatus("Report copied to clipboard.");
        }
        catch { }
    }

    private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (!this.HasScan()) return;
        try
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Export Model Doctor findings",
                Filter = "CSV file (*.csv)|*.csv",
                DefaultExt = ".csv",
                FileName = this.SuggestedFileName()
            };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            string csv = ReportBuilder.ToCsv(this._vm.Raw, this._meta);
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(dlg.FileName, csv, new UTF8Encoding(true));
            this.ShowStatus("Exported to " + Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex) { this.ShowStatus("Export failed: " + ex.Message); }
    }

    private string SuggestedFileName()
    {
        // Every character that is invalid in a file name becomes an underscore, so a title "A/B"
        // yields ModelDoctor-A_B-<yyyyMMdd-HHmm>.csv. Without a view model or title, the name uses
        // Model, and without Raw it uses the current time.
        string title = (this._vm != null && this._vm.ProjectTitle != null) ? this._vm.ProjectTitle : "Model";
        char[] invalid = Path.GetInvalidFileNameChars();
        foreach (char c in invalid)
            title = title.Replace(c, '_');
        DateTime stamp = (this._vm != null && this._vm.Raw != null) ? this._vm.Raw.ScannedAt : DateTime.Now;
        return "ModelDoctor-" + title + "-" + stamp.ToString("yyyyMMdd-HHmm") + ".csv";
    }

    private bool HasScan()
    {
        // Raw is required as well as HasScan because the HTML and CSV builders read _vm.Raw.
        if (this._vm != null && this._vm.HasScan && this._vm.Raw != null) return true;
        this.ShowStatus("Run a scan first.");
        return false;
    }

    private void ShowStatus(string t)
    {
        if (this.TxtStatus == null) return;
        this.TxtStatus.Text = t;
        this.TxtStatus.Visibility = Visibility.Visible;
    }
}
