using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Sources
{
    public enum CellHAlign { General, Left, Center, Right }

    /// <summary>
    /// Reads one kind of source file: its sheet list and a capped grid of cells.
    /// Both reads return null for a path the reader cannot open.
    /// </summary>
    public interface ISourceReader
    {
        SourceType SourceType { get; }
        bool CanRead(string path);
        SourceMeta ReadMeta(string path);
        PreviewData ReadPreview(string path, string worksheet,
            RegionType region, string regionName,
            int maxRows = 50, int maxCols = 20);
    }
}
