namespace PelveRio.AcadConnector.Core
{
    /// <summary>Dynamo for AutoCAD / Civil 3D, as far as this plug-in starts it.</summary>
    internal static class DynamoBridge
    {
        /// <summary>Closes Dynamo at quit when this plug-in started it. This build starts no Dynamo
        /// session (the Dynamo tools are left out, see README), so there is nothing to close.</summary>
        public static void ShutdownIfWeStartedIt() { }
    }
}
