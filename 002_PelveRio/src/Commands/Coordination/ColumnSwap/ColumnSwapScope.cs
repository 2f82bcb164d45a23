namespace PelveRio.Commands.Coordination.ColumnSwap
{
    public enum ColumnSwapScope { Selection, ActiveView }
}
