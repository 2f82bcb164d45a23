using System;
using System.IO;
using Autodesk.Revit.DB;

namespace PelveRio.Deliver.Batch
{
    /// <summary>
    /// Reads a model file's header (Revit version, worksharing) without opening it, so the queue
    /// can show up front which models will upgrade and which can't be opened here.
    /// </summary>
    public static class BatchModelScanner
    {
        public static BatchModelInfo Scan(string path)
        {
            var m = new BatchModelInfo { Path = path, Readiness = BatchModelReadiness.Ready };
            try
            {
                var fi = new FileInfo(path);
                m.SizeText = (fi.Length / 1048576.0).ToString("0.0") + " MB";
                m.ModifiedText = fi.LastWriteTime.ToString("yyyy-MM-dd");

                BasicFileInfo info = BasicFileInfo.Extract(path);
                m.IsWorkshared = info.IsWorkshared;
                m.IsCentral = info.IsCentral;
                if (info.IsSavedInLaterVersion)
                {
                    m.Readiness = BatchModelReadiness.NewerBlocked;
                    m.Detail = "Saved in Revit " + info.Format + " — newer than this Revit.";
                }
                else if (!info.IsSavedInCurrentVersion)
                {
                    m.Readiness = BatchModelReadiness.WillUpgrade;
                    m.Detail = "Revit " + info.Format + " — upgrades on open.";
                }
                else
                    m.Detail = "Revit " + info.Format;
            }
            catch (Exception ex)
            {
                m.Readiness = BatchModelReadiness.Unreadable;
                m.Detail = "Can't read file: " + ex.Message;
            }
            if (!m.CanInclude) m.Include = false;
            return m;
        }
    }
}
