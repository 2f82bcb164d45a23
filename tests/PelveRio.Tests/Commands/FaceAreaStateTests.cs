/*
 * Exercises FaceAreaState, which keeps a running area sum and pick count per host, an undo order
 * across all picks, and a write status with an optional note per host.
 */
using Autodesk.Revit.DB;
using PelveRio.Commands.Formwork.FaceArea;
using Xunit;

namespace PelveRio.Tests.Commands
{
    /// <summary>Surface Area: the per-host totals the window writes to the hosts.</summary>
    public class FaceAreaStateTests
    {
        [Fact]
        public void Picks_SumPerHost_UndoRemovesTheLastPick_AndNewPicksResetStatus()
        {
            var host = new ElementId(10L);
            var other = new ElementId(11L);
            var s = new FaceAreaState();

            s.AddPick(host, 2.0);
            s.AddPick(host, 3.0);
            s.AddPick(other, 1.0);
            s.MarkWritten(host);
            // Picks of 2.0 and 3.0 on host give (5.0, 2); the pick on other is summed separately.
            Assert.Equal((5.0, 2), s.HostTotals[host]);
            Assert.Equal(HostWriteStatus.Written, s.GetStatus(host));

            // Undo goes newest first: the first call removes other's only pick and its entry, the
            // second removes host's 3.0 pick, leaving (2.0, 1) with status back to Pending.
            s.UndoLast();
            Assert.False(s.HostTotals.ContainsKey(other));
            s.UndoLast();
            Assert.Equal((2.0, 1), s.HostTotals[host]);
            Assert.Equal(HostWriteStatus.Pending, s.GetStatus(host));

            s.MarkSkipped(host, "Read-only");
            Assert.Equal("Read-only", s.GetStatusNote(host));
            // A new pick on a skipped host clears its note.
            s.AddPick(host, 1.0);
            Assert.Null(s.GetStatusNote(host));
        }
    }
}
