/*
 * Saves and reloads a per-link JSON snapshot of a grid of cell text. ToGrid flattens PreviewData
 * into a rectangular ContentGrid stamped with a capture time. Save writes that grid with
 * Newtonsoft.Json to content.json in the link's cache directory, and TryLoad reads it back.
 * Failures are logged and swallowed, so a failed save does nothing visible and a failed load
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PelveRio.SheetBridge.Persistence;
using PelveRio.SheetBridge.Sources;

namespace PelveRio.SheetBridge.Core
{
    public static class ContentSnapshotService
    {
        public sealed class ContentGrid
        {
            public int Rows { get; set; }
            public int Cols { get; set; }
            public List<List<string>> Cells { get; set; } = new List<List<string>>();
            public DateTime CapturedUtc { get; set; }
        }

        public static void Save(string linkId, PreviewData data)
        {
            // An empty id or null data writes nothing and logs nothing.
            if (string.IsNullOrEmpty(linkId) || data == null) return;
            try
            {
                var json = JsonConvert.SerializeObject(ToGrid(data));
                File.WriteAllText(SheetBridgePaths.ContentSnapshotJson(linkId), json);
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("ContentSnapshot.Save", ex);
            }
        }

        public static ContentGrid TryLoad(string linkId)
        {
            if (string.IsNullOrEmpty(linkId)) return null;
            try
            {
                var path = SheetBridgePaths.ContentSnapshotJson(linkId);
                if (!File.Exists(path)) return null;
                return JsonConvert.DeserializeObject<ContentGrid>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("ContentSnapshot.Load", ex);
                return null;
            }
        }

        public static bool Exists(string linkId)
        {
            // Any exception while building the path or checking the file counts as no snapshot.
            try { return File.Exists(SheetBridgePaths.ContentSnapshotJson(linkId)); }
            catch { return false; }
        }

        public static ContentGrid ToGrid(PreviewData data)
        {
            var grid = new ContentGrid
            {
                Rows = data.RowCount,
                Cols = data.ColumnCount,
                CapturedUtc = DateTime.UtcNow,
                Cells = new List<List<string>>(data.RowCount)
            };
            for (int r = 0; r < data.RowCount; r++)
            {
                var row = data.Cells[r];
                var list = new List<string>(data.ColumnCount);
                // Short rows are padded: a row holding 2 cells in a 4-column grid yields its two
                // texts plus two empty strings, and a null Text also becomes empty, so every row
                // ends up with exactly Cols entries.
                for (int c = 0; c < data.ColumnCount; c++)
                    list.Add(c < row.Count ? (row[c].Text ?? string.Empty) : string.Empty);
                grid.Cells.Add(list);
            }
            return grid;
        }
    }
}
