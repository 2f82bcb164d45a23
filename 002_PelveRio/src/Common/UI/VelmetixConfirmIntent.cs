namespace PelveRio.Common.UI
{
    /// <summary>Tone of a VelmetixConfirmDialog: icon and accent colour; Caution looks like Warning.</summary>
    public enum VelmetixConfirmIntent
    {
        Info,
        Warning,
        Caution = Warning,
        Danger
    }
}
