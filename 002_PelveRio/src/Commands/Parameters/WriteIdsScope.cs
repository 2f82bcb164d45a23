namespace PelveRio.Commands.Parameters
{
    public enum WriteIdsScope { Selected, ActiveView, EntireModel }
}
