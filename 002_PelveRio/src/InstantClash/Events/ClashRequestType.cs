/*
 * Request kinds for Instant Clash's handler, and the scope choices for one-to-many checks.
 */
namespace PelveRio.InstantClash.Events
{
    public enum ClashRequestType
    {
        PickHostA, PickLinkB, PickLinkElementsForSelection, CheckPair, CheckOneToMany,
        ZoomToHit, ClearFocus, ClearMarkers, SweepOrphans
    }

    public enum OneToManyScope { ActiveView, Selection, WholeModel }
}
