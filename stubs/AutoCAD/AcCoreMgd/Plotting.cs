// Stand-in for AutoCAD's plotting services (AcCoreMgd.dll): plot state, plot info and an engine that checks its call order.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1 }
    public enum MatchingPolicy { MatchEnabledCustom = 2 }

    public sealed class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public bool IsValidated { get; internal set; }
    }

    public sealed class PlotPageInfo { }

    public sealed class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }
        public void Validate(PlotInfo info)
        {
            if (info.Layout.IsNull) throw new InvalidOperationException("eInvalidInput: no layout to plot");
            var ps = info.OverrideSettings ?? info.Layout.Obj as PlotSettings;
            if (ps == null || string.Equals(ps.PlotConfigurationName, "None", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("eInvalidPlotInfo: no plot device");
            info.IsValidated = true;
        }
    }

    public sealed class PlotProgressDialog : IDisposable
    {
        /// <summary>
        /// This shows nothing, while AutoCAD displays a progress window.
        /// </summary>
        public PlotProgressDialog(bool isPreview, int sheets, bool showCancelSheet) { }
        public void Dispose() { }
    }

    public sealed class PlotEngine : IDisposable
    {
        internal PlotEngine() { PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting; }
        /// <summary>
        /// All engine calls but BeginDocument are empty here and no output is made, while AutoCAD's
        /// engine sends each page to the device.
        /// </summary>
        public void BeginPlot(PlotProgressDialog dialog, object parameters) { }
        public void BeginDocument(PlotInfo info, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            if (!info.IsValidated) throw new InvalidOperationException("eInvalidPlotInfo: validate the plot info first");
        }
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo info, bool lastPage, object parameters) { }
        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }
        public void EndDocument(object parameters) { }
        public void EndPlot(object parameters) { }
        public void Dispose() => PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
    }

    public static class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState { get; internal set; }
        public static PlotEngine CreatePublishEngine() => new PlotEngine();
    }
}
