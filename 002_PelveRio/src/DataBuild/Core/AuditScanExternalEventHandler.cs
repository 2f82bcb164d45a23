using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PelveRio.DataBuild.Models;

namespace PelveRio.DataBuild.Core
{
    /// <summary>What the audit handler runs when raised.</summary>
    public enum AuditRequestType { Scan, LoadElementValues }

    /// <summary>
    /// External event handler that runs the parameter audit work on the Revit API thread.
    /// Results and progress are reported back through the callback fields.
    /// </summary>
    public class AuditScanExternalEventHandler : IExternalEventHandler
    {
        public System.Action<ParameterAuditService.ScanProgress>? OnProgress;
        public System.Action<System.Collections.Generic.List<ParameterUsageStat>?, string?>? OnComplete;
        /// <summary>
        /// Read by the scan only; DoLoadElementValues does not check it.
        /// </summary>
        public CancellationToken CancelToken;

        /// <summary>Which work to do when Execute fires.</summary>
        public AuditRequestType RequestType = AuditRequestType.Scan;
        /// <summary>For <see cref="AuditRequestType.LoadElementValues"/>: the parameter whose elements to load.</summary>
        public ParameterUsageStat? ElementsForStat;
        /// <summary>Fires when LoadElementValues completes. Args: requested stat, rows (nullable), error.</summary>
        public Action<ParameterUsageStat, List<ElementValueRow>?, string?>? OnElementsLoaded;

        public string GetName() => "DataBuild Audit Scan Handler";

        public void Execute(UIApplication app)
        {
            var doc = app?.ActiveUIDocument?.Document;
            // Unknown request types fall through to a full scan.
            switch (RequestType)
            {
                case AuditRequestType.LoadElementValues:
                    DoLoadElementValues(doc);
                    break;
                case AuditRequestType.Scan:
                default:
                    DoScan(doc);
                    break;
            }
        }

        private void DoScan(Document? doc)
        {
            List<ParameterUsageStat>? result = null;
            string? error = null;
            try
            {
                if (doc == null)
                {
                    error = "No active document.";
                }
                else
                {
                    result = ParameterAuditService.ScanProject(doc, OnProgress, CancelToken, false);
                    // A cancelled scan still passes along whatever result was returned, together
                    // with the cancellation message.
                    if (CancelToken.IsCancellationRequested) error = "Scan cancelled.";
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // The callback is invoked outside the first try, so its own exceptions are swallowed
            // here instead of being reported as a scan error.
            try { OnComplete?.Invoke(result, error); } catch { /* never crash the Revit thread */ }
        }

        private void DoLoadElementValues(Document? doc)
        {
            // Read once into a local, so later changes to the field during this call do not affect
            // which stat is reported back.
            var stat = ElementsForStat;
            List<ElementValueRow>? rows = null;
            string? error = null;
            try
            {
                if (doc == null)        error = "No active document.";
                else if (stat == null)  error = "No parameter selected.";
                else rows = ParameterAuditService.LoadElementValues(doc, stat);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // stat may still be null when the "No parameter selected." error is reported, despite
            // the null-forgiving operator.
            try { OnElementsLoaded?.Invoke(stat!, rows, error); } catch { /* never crash the Revit thread */ }
        }
    }
}
