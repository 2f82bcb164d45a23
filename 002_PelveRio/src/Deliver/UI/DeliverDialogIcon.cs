namespace PelveRio.Deliver.UI
{
    public enum DeliverDialogIcon { Info, Warning, Error, Success, Question }

    public enum ViewSheetSetOp { Create, Delete, Rename }
}
