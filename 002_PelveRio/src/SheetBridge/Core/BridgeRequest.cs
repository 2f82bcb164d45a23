/*
 * Describes one operation queued against bridge links: Type selects the operation, TargetLink,
 * TargetLinkId or TargetLinkIds name what it acts on, and the callback properties carry the
 * outcome back to the code that queued it. That outcome can be a committed link, a deleted id, an
 * error, status text, refreshed statuses or a list of schedules.
 */
using System;
using System.Collections.Generic;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Core
{
    public enum BridgeRequestType
    {
        None, CreateLink, UpdateLink, UpdateMany, DeleteLink, DeleteMany, RefreshStatuses,
        PersistLink, ActivateView, ListSchedules, ExportSchedule
    }

    public sealed class BridgeRequest
    {
        public BridgeRequestType Type { get; set; }

        public BridgeLink TargetLink { get; set; }

        public string TargetLinkId { get; set; }

        public List<string> TargetLinkIds { get; set; } = new List<string>();

        public Action<BridgeLink> OnLinkCommitted { get; set; }

        public Action<string> OnLinkDeleted { get; set; }

        public Action<string, string> OnError { get; set; }

        public Action<string> OnStatus { get; set; }

        public Action<List<BridgeLink>> OnStatusesRefreshed { get; set; }

        public Action<List<ScheduleRef>> OnSchedulesListed { get; set; }
    }

    public sealed class ScheduleRef
    {
        public string Name { get; set; }
        public long ScheduleId { get; set; }

        /// <summary>
        /// ToString returns only Name, so ScheduleId never appears in the display text.
        /// </summary>
        public override string ToString() => Name;
    }
}
