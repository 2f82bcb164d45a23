namespace PelveRio.AcadConnector.Core
{
    /// <summary>Checks at start-up that the stdio bridge the AI clients launch can be found.</summary>
    internal static class BridgeInstaller
    {
        public static string? Ensure()
        {
            try
            {
                var path = DrareRa.Clients.BridgeExecutable.ResolveForConfig();
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                    PocLog.Warn("Bridge executable not found (" + DrareRa.Clients.BridgeExecutable.FileName + "); client setup will point at its expected place.");
                return path;
            }
            catch (System.Exception ex) { PocLog.Warn("BridgeInstaller.Ensure failed: " + ex.Message); return null; }
        }
    }
}
