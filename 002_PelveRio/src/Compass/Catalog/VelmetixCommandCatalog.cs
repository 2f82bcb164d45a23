/*
 * Static list of descriptors for the add-in's own ribbon buttons, kept in ribbon order. Each entry
 * holds the label, command class, icon key, panel, availability class name and hidden search
 * keywords. VelmetixCommandProvider turns these entries into palette rows, but only when the live
 * ribbon map is null or empty. CompassDocContext.IsAvailable matches the availability name by its
 * ending; entries with a null name are always available. Panel and ButtonName together build
 * AddinCommandId. Renaming either one therefore changes the CommandId carried by that row, and the
 * row no longer matches its ribbon id.
 */
using System.Collections.Generic;

namespace PelveRio.Compass.Catalog
{
    /// VELMETIX ribbon button definitions. Text holds the ribbon label.
    internal static class VelmetixCommandCatalog
    {
        /// <summary>
        /// Matched by the "AnyDocumentAvailability" ending, so the command needs an open document
        /// of either kind, project or family.
        /// </summary>
        private const string Any = "PelveRio.Core.Infrastructure.AnyDocumentAvailability";
        /// <summary>
        /// Matched by the "ProjectDocumentAvailability" ending, so it needs an open document that
        /// is not a family. For example, with a family open, SheetBridge is unavailable, while
        /// ParaFlow, which uses Any, stays available.
        /// </summary>
        private const string Project = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";

        /// In ribbon-definition order, with the availability class name of each command.
        public static readonly IReadOnlyList<VelmetixCommandDescriptor> All = new List<VelmetixCommandDescriptor>
        {
            // Tools
            new VelmetixCommandDescriptor("InfoButton", "About", "PelveRio.Commands.General.InfoCommand", "velmetix_logo", "pelverio.com", null, "version license activate contact"),
            new VelmetixCommandDescriptor("CheckForUpdates", "Check For Updates", "PelveRio.Commands.General.CheckForUpdatesCommand", "velmetix_logo", "pelverio.com", null, "update upgrade version"),
            new VelmetixCommandDescriptor("NeedSupport", "Need Help? Contact Us", "PelveRio.Commands.General.NeedSupportCommand", "velmetix_logo", "pelverio.com", null, "support help email contact"),

            // Data
            new VelmetixCommandDescriptor("ParaFlow", "ParaFlow", "PelveRio.ParaFlow.ParamSyncCommand", "paramsync", "Data", Any, "parameter excel sync export import bulk edit"),
            new VelmetixCommandDescriptor("DataBuild", "DataBuild", "PelveRio.DataBuild.DataBuildCommand", "data", "Data", Any, "shared project parameter create bind"),
            new VelmetixCommandDescriptor("SheetBridge", "SheetBridge", "PelveRio.SheetBridge.SheetBridgeCommand", "sheetbridge", "Data", Project, "excel csv table legend schedule import"),
            new VelmetixCommandDescriptor("BtnSequencer", "Sequencer", "PelveRio.Sequencer.UI.SequencerCommand", "sequencer", "Data", Any, "renumber rename batch sequence prefix sort"),
            new VelmetixCommandDescriptor("IdStamperBtn", "ID Assigner", "PelveRio.Commands.Parameters.WriteIdsCommand", "comments", "Data", Project, "element id stamp write parameter"),

            // Modeling
            new VelmetixCommandDescriptor("JoinManager", "Batch Join", "PelveRio.Commands.Join.BulkJoinByCategoryCommand", "join", "Modeling", Project, "join geometry category bulk unjoin"),
            new VelmetixCommandDescriptor("CutManager", "Batch Cut", "PelveRio.Commands.Cut.BulkCutByCategoryCommand", "cut", "Modeling", Project, "cut void solid category bulk uncut"),
            new VelmetixCommandDescriptor("PlaceFamAtXYZ", "Smart Place", "PelveRio.Commands.Families.PlaceFamilyAtXYZCommand", "place", "Modeling", Project, "family place coordinate xyz instance"),
            new VelmetixCommandDescriptor("BtnInstantClash", "Instant Clash", "PelveRio.InstantClash.InstantClashCommand", "clash", "Modeling", Project, "interference clash detect link"),
            new VelmetixCommandDescriptor("CreateRegionsFromSelection", "Region Builder", "PelveRio.Commands.Geometry.CreateRegionsFromSelectionCommand", "region", "Modeling", Project, "filled region boundary selection"),
            new VelmetixCommandDescriptor("ColumnSwap", "Column Swap", "PelveRio.Commands.Coordination.ColumnSwap.Cmd_ColumnSwap", "column_swap", "Modeling", Project, "structural architectural column replace swap"),
            new VelmetixCommandDescriptor("WallCutter", "Wall Cutter", "PelveRio.Commands.Coordination.WallProfileCutter.Cmd_WallProfileCutter", "wallcut", "Modeling", Project, "wall opening cut beam generic"),

            // Structural
            new VelmetixCommandDescriptor("VELMETIX_FormworkRules", "Formwork", "PelveRio.Commands.Formwork.Cmd_FormworkByRules", "formwork", "Structural", Project, "formwork area rule concrete calculate"),
            new VelmetixCommandDescriptor("VELMETIX_FormworkResults", "Calculation Results", "PelveRio.Commands.Formwork.Cmd_FormworkResults", "formworkhistory", "Structural", Project, "formwork results history"),
            new VelmetixCommandDescriptor("FaceArea", "Surface Area", "PelveRio.Commands.Formwork.FaceArea.Cmd_FaceArea", "facearea", "Structural", Any, "face surface area measure pick"),

            // Reinforcement
            new VelmetixCommandDescriptor("VELMETIX_RebarNumbering", "Rebar Numbering", "PelveRio.RebarNumbering.RebarNumberingCommand", "rebar_numbering", "Reinforcement", Project, "rebar position mark number group"),
            new VelmetixCommandDescriptor("IsolateByMark", "Isolate by Mark", "PelveRio.Commands.Reinforcement.IsolateRebar.Cmd_IsolateRebarByMark", "isolate", "Reinforcement", Project, "rebar isolate mark view"),
            new VelmetixCommandDescriptor("RebarOverlapAlign", "Align Rebars", "PelveRio.Commands.Reinforcement.AlignRebarsWithOverlapCommand", "rebar", "Reinforcement", Project, "rebar align overlap lap"),
            new VelmetixCommandDescriptor("RebarUnobscured", "Rebar Unobscured", "PelveRio.Commands.Reinforcement.RebarVisibility.Cmd_RebarUnobscured", "rebar_front", "Reinforcement", Project, "rebar visibility unobscured front forward show"),
            new VelmetixCommandDescriptor("RebarObscured", "Rebar Obscured", "PelveRio.Commands.Reinforcement.RebarVisibility.Cmd_RebarObscured", "rebar_back", "Reinforcement", Project, "rebar visibility obscured back hide behind"),

            // Workspace
            new VelmetixCommandDescriptor("BtnFilterStudio", "Filter Studio", "PelveRio.FilterStudio.Cmd_FilterStudio", "filter", "Workspace", Any, "filter color override selection"),
            new VelmetixCommandDescriptor("LinkHub", "LinkHub", "PelveRio.LinkHub.LinkHubCommand", "link_hub", "Workspace", Project, "link revit ifc cad point cloud forma acc batch reload repair"),
            new VelmetixCommandDescriptor("TabTinter", "Tab Tinter", "PelveRio.TabTinter.Cmd_TabTinter", "tabtinter", "Workspace", Any, "tab color document workspace"),
            new VelmetixCommandDescriptor("Compass", "Compass", "PelveRio.Compass.Commands.CompassCommand", "compass", "Workspace", Any, "command palette launcher find run search"),

            // Publish
            new VelmetixCommandDescriptor("Deliver", "Deliver", "PelveRio.Deliver.DeliverCommand", "deliver", "Publish", Project, "export pdf dwg ifc nwc batch sheet"),
            new VelmetixCommandDescriptor("MultiModelExport", "Multi-Model Export", "PelveRio.Deliver.Batch.DeliverBatchCommand", "multimodel", "Publish", Any, "batch export ifc nwc closed models forma acc"),

            // Quality
            new VelmetixCommandDescriptor("ModelDoctor", "Model Doctor", "PelveRio.ModelDoctor.Commands.ModelDoctorCommand", "model_doctor", "Quality", Project, "health scan audit warnings purge duplicate score fix"),

            // Pilot AI
            new VelmetixCommandDescriptor("PilotConnector", "Connector", "PelveRio.AIConnector.Commands.PilotConnectorCommand", "pilot_connector", "Pilot AI", null, "mcp connect claude desktop server"),
            new VelmetixCommandDescriptor("PilotOpenSettings", "Pilot Settings", "PelveRio.AIConnector.Commands.PilotSettingsCommand", "pilot_settings", "Pilot AI", null, "pilot ai settings configure"),
            new VelmetixCommandDescriptor("PilotStatus", "Pilot Status", "PelveRio.AIConnector.Commands.PilotStatusCommand", "pilot_status_stopped", "Pilot AI", null, "pilot ai status connection"),
            new VelmetixCommandDescriptor("PilotChat", "Pilot Chat", "PelveRio.PilotChat.Commands.PilotChatCommand", "pilot_chat", "Pilot AI", Any, "ai chat assistant gemini analyze"),
        };
    }
}
