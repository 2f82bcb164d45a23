using System;
using System.Linq;

namespace PelveRio.AcadConnector.Core
{
    /// <summary>Whether this AutoCAD is Civil 3D: its Civil assembly is loaded in the process.</summary>
    internal static class CivilHost
    {
        public static bool IsCivilAvailable =>
            AppDomain.CurrentDomain.GetAssemblies().Any(a => string.Equals(a.GetName().Name, "AeccDbMgd", StringComparison.OrdinalIgnoreCase));
    }
}
