namespace PelveRio.Compass.Search
{
    /// Result bucket chosen with the palette's chip bar.
    internal enum CompassFilter
    {
        All,
        Commands,
        Addins,
        Velmetix,
        Views,
        Sheets,
        Schedules,
    }
}
