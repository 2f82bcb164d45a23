/*
 * Keeps a running area total and pick count for each host, keyed by ElementId, plus a stack of
 * individual picks so the most recent one can be undone. Each host also carries a write status and
 * an optional note. AddPick and UndoLast change totals and reset the host to Pending, while
 * MarkWritten and MarkSkipped record the outcome of a write. Status lookups fall back to Pending
 * for hosts that have no entry.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace PelveRio.Commands.Formwork.FaceArea
{
    /// <summary>
    /// Totals, undo stack and per-host write status, kept free of Revit API objects beyond ElementId.
    ///
    /// The host itself is never stored here — only ElementIds — so a model edit between picks cannot
    /// leave this state holding a dead element reference.
    /// </summary>
    internal class FaceAreaState
    {
        /// <summary>
        /// Area is the sum of the areaInternal values passed in; Count is the number of picks
        /// contributing to it.
        /// </summary>
        internal Dictionary<ElementId, (double Area, int Count)> HostTotals = new Dictionary<ElementId, (double, int)>();
        internal Dictionary<ElementId, HostWriteStatus> HostStatus = new Dictionary<ElementId, HostWriteStatus>();
        /// <summary>
        /// Holds a note only for skipped hosts that were given one; every pick, undo or successful
        /// write clears it.
        /// </summary>
        internal Dictionary<ElementId, string> HostStatusNote = new Dictionary<ElementId, string>();
        /// <summary>
        /// Last in, first out, so UndoLast reverses the latest pick whichever host it belongs to.
        /// </summary>
        internal Stack<PickRecord> Picks = new Stack<PickRecord>();

        internal void Clear()
        {
            HostTotals.Clear();
            Picks.Clear();
            HostStatus.Clear();
            HostStatusNote.Clear();
        }

        internal void AddPick(ElementId hostId, double areaInternal)
        {
            (double Area, int Count) totals = HostTotals.TryGetValue(hostId, out var existing)
                ? existing : (0.0, 0);

            Picks.Push(new PickRecord { HostId = hostId, AreaInternal = areaInternal });
            HostTotals[hostId] = (totals.Area + areaInternal, totals.Count + 1);
            // The total has just changed, so any earlier written or skipped result no longer
            // applies.
            HostStatus[hostId] = HostWriteStatus.Pending;
            HostStatusNote.Remove(hostId);
        }

        internal void UndoLast()
        {
            if (Picks.Count == 0) return;

            var record = Picks.Pop();
            // A pick whose host has no total is popped and dropped without further change.
            if (!HostTotals.TryGetValue(record.HostId, out var totals)) return;

            double newArea = totals.Area - record.AreaInternal;
            int newCount = totals.Count - 1;

            // Picks of 2.0 then 3.0 give (5.0, 2); one undo leaves (2.0, 1); a second undo reaches
            // count 0, so the host is removed entirely.
            if (newCount <= 0 || newArea <= 0.0)
            {
                HostTotals.Remove(record.HostId);
                HostStatus.Remove(record.HostId);
                HostStatusNote.Remove(record.HostId);
                return;
            }

            HostTotals[record.HostId] = (newArea, newCount);
            HostStatus[record.HostId] = HostWriteStatus.Pending;
            HostStatusNote.Remove(record.HostId);
        }

        internal void MarkWritten(ElementId hostId)
        {
            HostStatus[hostId] = HostWriteStatus.Written;
            HostStatusNote.Remove(hostId);
        }

        internal void MarkSkipped(ElementId hostId, string note = null)
        {
            HostStatus[hostId] = HostWriteStatus.Skipped;
            if (!string.IsNullOrWhiteSpace(note)) HostStatusNote[hostId] = note;
            else HostStatusNote.Remove(hostId);
        }

        internal HostWriteStatus GetStatus(ElementId hostId)
        {
            // Returns early because a null key would make the dictionary lookup throw.
            if (hostId == null) return HostWriteStatus.Pending;
            return HostStatus.TryGetValue(hostId, out var s) ? s : HostWriteStatus.Pending;
        }

        internal string GetStatusNote(ElementId hostId)
        {
            if (hostId == null) return null;
            return HostStatusNote.TryGetValue(hostId, out var n) ? n : null;
        }
    }
}
