using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.ModelDoctor.Details
{
    /// <summary>
    /// What a provider gets to look at. Everything comes from this one object instead of being
    /// resolved inside the provider, so a provider makes no assumptions about which Revit API is
    /// current or whether a model is even open.
    /// </summary>
    public sealed class DetailContext
    {
        public Document Doc;
        public UIDocument UiDoc;
        public View ActiveView;
        public CancellationToken Token;
        /// <summary>(done, total). Providers report at native-scan scale, never per element.</summary>
        public System.Action<int, int> Progress;

        /// <summary>
        /// An exception thrown by the progress callback is swallowed, so a faulty UI hook can never
        /// abort a scan.
        /// </summary>
        public void Beat(int done, int total)
        {
            if (Progress == null) return;
            try { Progress(done, total); } catch { }
        }
    }
}
