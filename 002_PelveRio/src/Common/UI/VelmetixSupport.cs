using System;
using System.Diagnostics;

namespace PelveRio.Common.UI
{
    /// <summary>Opens a mail to the support address, naming the tool the user writes about.</summary>
    public static class VelmetixSupport
    {
        public const string SupportEmail = "info@pelverio.example";

        public static void OpenFeedback(string toolName)
        {
            var subject = string.IsNullOrEmpty(toolName) ? "VELMETIX Tools Support" : "VELMETIX Tools - " + toolName;
            try
            {
                Process.Start(new ProcessStartInfo("mailto:" + SupportEmail + "?subject=" + Uri.EscapeDataString(subject))
                { UseShellExecute = true });
            }
            catch { /* no mail client */ }
        }
    }
}
