namespace PelveRio.TabTinter.Core
{
    /// Status dot drawn on a document tab by TabBadgeAdorner.
    internal enum TabBadge
    {
        None,
        RecentlySaved,
        ReadOnly,
        WorkshareUnsynced,
        WorkshareConflict,
    }
}
