namespace PelveRio.TabTinter.Persistence
{
    /// How a document tab is tinted. Saved by number in settings.json.
    internal enum TintMode
    {
        Fill,
        Border,
        Underline,
        AccentBar,
    }
}
