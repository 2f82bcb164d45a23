namespace PelveRio.Deliver.Export
{
    public enum DeliverFormatState { Active, Completed, Warning, Failed }
}
