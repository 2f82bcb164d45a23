namespace PelveRio.Commands.Formwork.FaceArea
{
    internal enum HostWriteStatus { Pending, Written, Skipped }
}
