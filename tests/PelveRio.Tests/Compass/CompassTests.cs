/*
 * Checks the shared recent-launch store behind Compass, covering recents, pins, launch counts and
 * the ranking boost that repeated launches earn.
 */
using System.Linq;
using PelveRio.Compass.Persistence;
using Xunit;

namespace PelveRio.Tests.Compass
{
    /// <summary>
    /// Compass's recent store. (The palette rows, search and executor carry WPF
    /// image types, which do not run under Mono.)
    /// </summary>
    public class CompassTests
    {
        [Fact]
        public void Launches_feed_recents_pins_and_the_ranking_boost()
        {
            // The store is a process-wide singleton, so it is cleared first to keep earlier
            // launches out of the counts.
            var store = CompassRecentStore.Instance;
            store.Clear();
            store.RecordLaunch("cmd:ID_OBJECTS_WALL", "Wall");
            store.RecordLaunch("View:101", "Level 1");
            store.RecordLaunch("cmd:ID_OBJECTS_WALL", "Wall");
            store.TogglePin("velmetix:ParaFlow", "ParaFlow");

            // Recents list the most recent launch first and merge repeats, so the wall command
            // (launched again last) comes before the view.
            Assert.Equal("cmd:ID_OBJECTS_WALL View:101", string.Join(" ", store.GetRecent(5).Select(r => r.Id)));
            Assert.Equal("ParaFlow", store.GetPinned().Single().Name);
            // The total counts every launch, repeats included: two for the wall command plus one
            // for the view.
            Assert.Equal(3, store.TotalLaunches());
            Assert.True(store.BoostFor("cmd:ID_OBJECTS_WALL") > store.BoostFor("View:101"));
            // Pinning records no launch, so a pinned but never-launched entry has no boost.
            Assert.Equal(0, store.BoostFor("velmetix:ParaFlow"));

            // Toggling the same ID a second time unpins it.
            store.TogglePin("velmetix:ParaFlow", "ParaFlow");
            Assert.Empty(store.GetPinned());
        }
    }
}
