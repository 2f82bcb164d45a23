/*
 * Boots the add-in inside Revit and tears it down again. OnStartup installs an assembly resolver
 * before anything else, then prepares WPF and licensing and starts the Pilot and Compass
 * subsystems. It then builds a ribbon tab of panels whose buttons name command and availability
 * classes in this assembly; if the brand panel already holds items from another loaded copy, it
 * reports that and skips the ribbon build. While building, it records each button with a
 * theme-neutral icon name in a shared registry and keeps the About and Pilot status buttons in
 * static fields. Later events reuse that state: theme changes reload icons from the registry,
 * license and server changes relabel the two buttons through a dispatcher captured at startup,
 * document events keep the Pilot active-document state current, and OnShutdown detaches these
 * subscriptions and shuts the subsystems down.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Events;
using PelveRio.Core.Infrastructure;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Threading;
using PelveRio.Commands.Reinforcement;
using PelveRio.Common.UI;
using PelveRio.PilotChat;
using PelveRio.AIConnector.Core;
using PelveRio.TabTinter.Core;

namespace PelveRio
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// The handler and its ExternalEvent are created once in OnStartup and kept static, so
        /// commands and modeless windows elsewhere can raise the event. Revit then runs the handler
        /// on its API thread when it next services external events. Both stay null until OnStartup
        /// reaches the point where they are created.
        /// </summary>
        public static RebarPickHandler RebarPickHandler { get; private set; }
        public static ExternalEvent RebarPickEvent { get; private set; }
        /// <summary>
        /// Same pairing for the align handler. The two events are independent, so raising one never
        /// triggers the other handler.
        /// </summary>
        public static RebarAlignHandler RebarAlignHandler { get; private set; }
        public static ExternalEvent RebarAlignEvent { get; private set; }

        /// <summary>
        /// Steps run in a set order: the resolver and third-party setup first, then WPF and
        /// licensing, then the Pilot and Compass subsystems, and only then the ribbon. Most steps
        /// sit in their own try, so one failure leaves the rest running. Both the normal path and
        /// the stand-down path return Succeeded.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            // Hooked before anything else, so any dependency load that fails after this point,
            // including during the Syncfusion setup just below, falls back to
            // CurrentDomain_AssemblyResolve.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

            // Prepare the bundled Syncfusion assemblies before anything can
            // touch the WPF resources that reference them.
            try { SyncfusionBinder.EnsureEarly(); } catch { }

            // Register the Syncfusion runtime license as early as possible.
            try { PelveRio.ParaFlow.LiveEdit.SyncfusionLicenseRegistrar.RegisterEarly(); } catch { }

            // Each preparation call has its own empty catch. A failure in one still lets the next
            // one run, and startup carries on without it.
            try { SyncfusionBinder.Ensure(); } catch { }

            try { RevitWindowOwner.DisableWindowGhosting(); } catch { }

            // Make sure a WPF Application instance exists with the
            // right ShutdownMode.
            EnsurePersistentWpfApplication();

            // Kick off the activation check on a background thread so the
            // About button shows the right state from the very first ribbon
            // pass.
            LicenseGate.BeginInitialCheck();

            // Both handlers must exist before ExternalEvent.Create, which wraps the handler
            // instance. Creating the events here, in the startup API context, means commands later
            // only need to call Raise.
            RebarPickHandler = new RebarPickHandler();
            RebarPickEvent = ExternalEvent.Create(RebarPickHandler);
            RebarAlignHandler = new RebarAlignHandler();
            RebarAlignEvent = ExternalEvent.Create(RebarAlignHandler);

            // The tab caption is reused by CreateRibbonTab and by every GetOrCreatePanel call, so
            // changing this one string moves all panels to the new tab.
            string tab = "VELMETIX Tools";

            // Spin up Pilot early — before the ribbon is built.
            //
            // Pilot AI is non-essential. Everything below must still start
            // even if this block throws, so failures are contained here.
            try
            {
                // The Pilot calls run in sequence inside one try. A throw from any of them skips
                // the remaining Pilot steps, is logged below, and startup continues with the
                // ribbon.
                PelveRio.AIConnector.Core.RevitApiBridge.Initialize();
                // Cache the running Revit year for Pilot.
                try { PelveRio.AIConnector.Core.PilotAppHost.CachedRevitVersion = app?.ControlledApplication?.VersionNumber; } catch { }
                PilotAppHost.Initialize();
                PilotChatApp.Initialize();
                PilotChatApp.RegisterDockablePane(app);
            }
            catch (Exception ex)
            {
                try { PelveRio.AIConnector.Core.PilotLog.Error("Pilot AI bootstrap failed; continuing without it.", ex); } catch { }
            }

            // Each event hook sits in its own try, so losing the view hook does not stop the
            // document hooks. These handlers are attached before the stand-down check, so they are
            // live even in a copy that later gives up the ribbon.
            try { app.ViewActivated += OnPilotViewActivated; } catch { }
            try
            {
                app.ControlledApplication.DocumentOpened += OnPilotDocumentOpened;
                // DocumentClosing fires while the document still exists, so
                // the next active document can still be picked there.
                app.ControlledApplication.DocumentClosing += OnPilotDocumentClosing;
            }
            catch { }

            // Compass — a command finder. Wrapped so a Compass failure can
            // never stop the rest of the ribbon from loading.
            try { PelveRio.Compass.CompassApp.Initialize(app); }
            catch (Exception ex) { try { PelveRio.AIConnector.Core.PilotLog.Error("Compass bootstrap failed; continuing without it.", ex); } catch { } }

            // Create VELMETIX Tools Ribbon Tab
            try { app.CreateRibbonTab(tab); } catch { /* tab already exists */ }

            // Every PushButtonData below points Revit at this path. Revit resolves each class name
            // string from this file when the button is used, so each string must name a full type
            // that exists here.
            string location = Assembly.GetExecutingAssembly().Location;

            // If the brand panel already holds items, another copy of the
            // add-in built the ribbon first, so this copy stands down.
            var brandPanel = GetOrCreatePanel(app, tab, "pelverio.com");
            try
            {
                // Any failure while reading the panel's items falls into the empty catch, and the
                // normal ribbon build continues. On the stand-down path only the ribbon build is
                // skipped; the rebar events, Pilot, Compass and event hooks above have already
                // been set up in this copy.
                if (brandPanel != null && brandPanel.GetItems().Count > 0)
                {
                    ReportStandDown();
                    return Result.Succeeded;
                }
            }
            catch { }

            // Panels appear on the tab in creation order, so this sequence fixes their
            // left-to-right layout. Each name is also the exact key GetOrCreatePanel matches when
            // a panel of that name already exists.
            var dataPanel = GetOrCreatePanel(app, tab, "Data");
            var modelingPanel = GetOrCreatePanel(app, tab, "Modeling");
            var structPanel = GetOrCreatePanel(app, tab, "Structural");
            var rebarPanel = GetOrCreatePanel(app, tab, "Reinforcement");
            var workspacePanel = GetOrCreatePanel(app, tab, "Workspace");
            var qualityPanel = GetOrCreatePanel(app, tab, "Quality");
            var publishPanel = GetOrCreatePanel(app, tab, "Publish");
            var pilotPanel = GetOrCreatePanel(app, tab, "Pilot AI");

            // ------------- VELMETIX -------------
            var aboutData = new PushButtonData("InfoButton", "About", location,
                "PelveRio.Commands.General.InfoCommand");
            // The icon pair is chosen for the theme active at startup. RegisterThemedButton later
            // records the same base name so that a theme switch can reload the pair.
            TrySetIcons(aboutData, "velmetix_logo");
            // Whether the button is enabled is decided by the class named here, which is looked up
            // in the same assembly as the command. All three buttons in the About group use this
            // same class.
            aboutData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AlwaysAvailability";
            aboutData.ToolTip = "View version info, license status, and contact details for VELMETIX Tools.";

            var checkUpdatesData = new PushButtonData("CheckForUpdates", "Check For Updates", location,
                "PelveRio.Commands.General.CheckForUpdatesCommand");
            TrySetIcons(checkUpdatesData, "velmetix_logo");
            checkUpdatesData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AlwaysAvailability";
            checkUpdatesData.ToolTip = "Check if a newer version of VELMETIX Tools is available.";

            var supportData = new PushButtonData("NeedSupport", "Need Help? Contact Us", location,
                "PelveRio.Commands.General.NeedSupportCommand");
            TrySetIcons(supportData, "velmetix_logo");
            supportData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AlwaysAvailability";
            supportData.ToolTip = "Send us an email at info@pelverio.example for support, questions, or feedback.";

            // Pin every About-group button to the product site so F1 opens
            // the homepage instead of the generic help browser.
            SetHelpUrl(aboutData, "https://pelverio.example");
            SetHelpUrl(checkUpdatesData, "https://pelverio.example");
            SetHelpUrl(supportData, "https://pelverio.example/contact");

            // The created items come back in the order passed, so index 0 is the About button that
            // is stored below.
            var brandItems = brandPanel.AddStackedItems(aboutData, checkUpdatesData, supportData);

            // Every ribbon-panel button is registered for live icon swap
            // so it follows the active theme. The first stacked item
            // doubles as the ribbon-state tracker for the About button.
            foreach (var item in brandItems)
            {
                RegisterThemedButton(item, "velmetix_logo");
            }
            // Held so ApplyLicenseStateToRibbon can relabel the button between About and Activate.
            // It stays null if the stack came back empty or its first item is not a PushButton;
            // license changes then leave the ribbon untouched.
            _aboutRibbonItem = brandItems.Count > 0 ? brandItems[0] as PushButton : null;

            // ------------- Data -------------
            // ParaFlow — sync element parameters between Revit and Excel.
            var paraFlowData = new PushButtonData("ParaFlow", "ParaFlow", location,
                "PelveRio.ParaFlow.Lab.ColumnRailCommand");
            TrySetIcons(paraFlowData, "paramsync");
            // AnyDocumentAvailability and ProjectDocumentAvailability are separate classes, so a
            // button's enablement depends on which one it names. ParaFlow uses the former, while
            // SheetBridge and ID Assigner use the latter.
            paraFlowData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AnyDocumentAvailability";
            paraFlowData.ToolTip = "Sync element parameters between Revit and Excel — export, edit in bulk, and push changes back.";
            SetHelp(paraFlowData, "paraflow");
            RegisterThemedButton(dataPanel.AddItem(paraFlowData), "paramsync");
            dataPanel.AddSeparator();

            // DataBuild — hub for creating, editing and binding parameters.
            var dataBuildData = new PushButtonData("DataBuild", "DataBuild",
                location, "PelveRio.DataBuild.DataBuildCommand");
            TrySetIcons(dataBuildData, "data");
            dataBuildData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AnyDocumentAvailability";
            dataBuildData.ToolTip = "Create, edit and bind project and shared parameters in one place.";
            SetHelp(dataBuildData, "databuild");
            RegisterThemedButton(dataPanel.AddItem(dataBuildData), "data");
            dataPanel.AddSeparator();

            // SheetBridge — bring Excel / CSV tables into Revit views and
            // export schedules back.
            var sheetBridgeData = new PushButtonData("SheetBridge", "SheetBridge",
                location, "PelveRio.SheetBridge.SheetBridgeCommand");
            TrySetIcons(sheetBridgeData, "sheetbridge");
            sheetBridgeData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            sheetBridgeData.ToolTip = "Bridge Excel/CSV tables into Revit views — live preview, project-style mapping, and round-trip schedule export.";
            SetHelp(sheetBridgeData, "sheetbridge");
            RegisterThemedButton(dataPanel.AddItem(sheetBridgeData), "sheetbridge");
            dataPanel.AddSeparator();

            // Stacked pair: Sequencer (rename / renumber) on top of
            // WriteIds (ID stamping).
            var sequencerData = new PushButtonData("BtnSequencer", "Sequencer",
                location, "PelveRio.Sequencer.UI.SequencerCommand");
            TrySetIcons(sequencerData, "sequencer");
            sequencerData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AnyDocumentAvailability";
            sequencerData.ToolTip = "Renumber and rename elements in batch using custom sequences, prefixes, and sort rules.";

            var idStamperData = new PushButtonData("IdStamperBtn", "ID Assigner",
                location, "PelveRio.Commands.Parameters.WriteIdsCommand");
            TrySetIcons(idStamperData, "comments");
            idStamperData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            idStamperData.ToolTip = "Stamp element IDs into a text parameter across selection, active view, or entire model.";

            SetHelp(sequencerData, "sequencer");
            SetHelp(idStamperData, "id-assigner");

            // The Count checks make a short result list skip registry entries for missing items
            // instead of throwing an index error.
            var dataStack = dataPanel.AddStackedItems(sequencerData, idStamperData);
            if (dataStack.Count > 0) RegisterThemedButton(dataStack[0], "sequencer");
            if (dataStack.Count > 1) RegisterThemedButton(dataStack[1], "comments");

            // ------------- Modeling -------------
            var joinManagerData = new PushButtonData("JoinManager", "Batch\nJoin",
                location, "PelveRio.Commands.Join.BulkJoinByCategoryCommand");
            TrySetIcons(joinManagerData, "join");
            joinManagerData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            joinManagerData.ToolTip = "Bulk join or unjoin elements by category — clean up geometry intersections in seconds.";
            SetHelp(joinManagerData, "batch-join");
            // AddItem returns the created RibbonItem. That live button, not the data object, is
            // what the theme registry holds and later updates.
            RegisterThemedButton(modelingPanel.AddItem(joinManagerData), "join");

            var cutManagerData = new PushButtonData("CutManager", "Batch\nCut",
                location, "PelveRio.Commands.Cut.BulkCutByCategoryCommand");
            TrySetIcons(cutManagerData, "cut");
            cutManagerData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            cutManagerData.ToolTip = "Bulk cut or uncut elements by category — solid-solid cuts plus optional void family cuts.";
            SetHelp(cutManagerData, "batch-cut");
            RegisterThemedButton(modelingPanel.AddItem(cutManagerData), "cut");

            modelingPanel.AddSeparator();

            // Toolbox pulldown — groups the smaller modeling utilities into
            // one panel slot.
            var toolboxData = new PulldownButtonData("VelmetixToolbox", "Toolbox");
            TrySetIcons(toolboxData, "toolbox");
            toolboxData.ToolTip = "Modeling utilities — Smart Place, Instant Clash, Region Builder, Column Swap and Wall Cutter, all in one menu.";
            SetHelpUrl(toolboxData, "https://pelverio.example/toolbox");
            // The cast yields null if AddItem returns anything other than a PulldownButton. The
            // sub-buttons below are then skipped, and RegisterThemedButton ignores the null.
            var toolbox = modelingPanel.AddItem(toolboxData) as PulldownButton;
            RegisterThemedButton(toolbox, "toolbox");

            var placeFamData = new PushButtonData("PlaceFamAtXYZ", "Smart Place",
                location, "PelveRio.Commands.Families.PlaceFamilyAtXYZCommand");
            TrySetIcons(placeFamData, "place");
            placeFamData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            placeFamData.ToolTip = "Place family instances at exact XYZ coordinates with full control over positioning.";

            var clashData = new PushButtonData("BtnInstantClash", "Instant Clash",
                location, "PelveRio.InstantClash.InstantClashCommand");
            TrySetIcons(clashData, "clash");
            clashData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            clashData.ToolTip = "Spot interferences between host and linked elements in real time — no Interference Check setup, no clash report.";

            var boundaryData = new PushButtonData("CreateRegionsFromSelection", "Region Builder",
                location, "PelveRio.Commands.Geometry.CreateRegionsFromSelectionCommand");
            TrySetIcons(boundaryData, "region");
            boundaryData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            boundaryData.ToolTip = "Automatically generate filled regions from the boundary of selected model elements.";

            var colSwapData = new PushButtonData("ColumnSwap",
                "Column Swap", location,
                "PelveRio.Commands.Coordination.ColumnSwap.Cmd_ColumnSwap");
            TrySetIcons(colSwapData, "column_swap");
            colSwapData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            colSwapData.ToolTip = "Replace structural columns with architectural columns at the same location — size, level, rotation, and writable parameters are transferred.";

            var wallCutData = new PushButtonData("WallCutter",
                "Wall Cutter", location,
                "PelveRio.Commands.Coordination.WallProfileCutter.Cmd_WallProfileCutter");
            TrySetIcons(wallCutData, "wallcut");
            wallCutData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            wallCutData.ToolTip = "Cut walls around selected beams or generic models. Creates rectangular wall openings on every intersecting wall in one transaction.";

            // Help is attached to each data object before AddPushButton, which builds the live
            // sub-button from the data it receives.
            SetHelp(placeFamData, "smart-place");
            SetHelp(clashData,    "instant-clash");
            SetHelp(boundaryData, "region-builder");
            SetHelp(colSwapData,  "column-swap");
            SetHelp(wallCutData,  "wall-cutter");

            // Without a pulldown the five tools are not placed anywhere on the ribbon, but the
            // rest of the build continues.
            if (toolbox != null)
            {
                RegisterThemedButton(toolbox.AddPushButton(placeFamData), "place");
                RegisterThemedButton(toolbox.AddPushButton(clashData),    "clash");
                RegisterThemedButton(toolbox.AddPushButton(boundaryData), "region");
                RegisterThemedButton(toolbox.AddPushButton(colSwapData),  "column_swap");
                RegisterThemedButton(toolbox.AddPushButton(wallCutData),  "wallcut");
            }

            // Ribbon layout: the main button opens the Formwork tool; the
            // dropdown reveals a "Calculation Results" entry.
            var formworkData = new PushButtonData("VELMETIX_FormworkRules", "Formwork",
                location, "PelveRio.Commands.Formwork.Cmd_FormworkByRules");
            TrySetIcons(formworkData, "formwork");
            formworkData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            formworkData.ToolTip = "Calculate and assign formwork areas to structural elements using rule-based solid operations.";

            var formworkHistoryData = new PushButtonData("VELMETIX_FormworkResults", "Calculation Results",
                location, "PelveRio.Commands.Formwork.Cmd_FormworkResults");
            TrySetIcons(formworkHistoryData, "formworkhistory");
            formworkHistoryData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            formworkHistoryData.ToolTip = "View previous Formwork calculation results stored in this project.";

            SetHelp(formworkData, "formwork");
            SetHelp(formworkHistoryData, "formwork");

            // The split button's data names no command of its own; its body runs one of the
            // sub-buttons added next. Formwork is added first, so it is the first item in the
            // dropdown.
            var formworkSplitData = new SplitButtonData("VELMETIX_FormworkSplit", "Formwork");
            SetHelp(formworkSplitData, "formwork");
            var formworkSplit = structPanel.AddItem(formworkSplitData) as SplitButton;
            var formworkBtn   = formworkSplit.AddPushButton(formworkData);
            var formworkHistBtn = formworkSplit.AddPushButton(formworkHistoryData);
            // Split-button default action: clicking the body should run
            // Formwork, not replay the last-selected sub-button.
            formworkSplit.IsSynchronizedWithCurrentItem = false;

            // The split parent itself is not registered, so only the two sub-buttons follow theme
            // changes.
            RegisterThemedButton(formworkBtn, "formwork");
            RegisterThemedButton(formworkHistBtn, "formworkhistory");

            var faceCalcData = new PushButtonData("FaceArea", "Surface\nArea",
                location, "PelveRio.Commands.Formwork.FaceArea.Cmd_FaceArea");
            TrySetIcons(faceCalcData, "facearea");
            faceCalcData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AnyDocumentAvailability";
            faceCalcData.ToolTip = "Pick any face on a model element and instantly read its surface area.";
            SetHelp(faceCalcData, "surface-area");
            // The cast to PushButton is only for the call; RegisterThemedButton accepts any
            // RibbonItem and keeps only RibbonButton instances.
            RegisterThemedButton(structPanel.AddItem(faceCalcData) as PushButton, "facearea");

            // ------------- Reinforcement -------------
            var areaRebarData = new PushButtonData("VELMETIX_RebarNumbering", "Rebar\nNumbering",
                location, "PelveRio.RebarNumbering.RebarNumberingCommand");
            TrySetIcons(areaRebarData, "rebar_numbering");
            areaRebarData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            areaRebarData.ToolTip = "Automatically assign position marks to identical structural rebars — grouped by shape, diameter, bending geometry and material.";
            SetHelp(areaRebarData, "rebar-numbering");
            RegisterThemedButton(rebarPanel.AddItem(areaRebarData) as PushButton, "rebar_numbering");

            rebarPanel.AddSeparator();

            var isolateMarkData = new PushButtonData("IsolateByMark", "Isolate by Mark",
                location, "PelveRio.Commands.Reinforcement.IsolateRebar.Cmd_IsolateRebarByMark");
            TrySetIcons(isolateMarkData, "isolate");
            isolateMarkData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            isolateMarkData.ToolTip = "Isolate rebar elements in the active view by Mark value for focused review and editing.";

            var alignRebarData = new PushButtonData("RebarOverlapAlign", "Align Rebars",
                location, "PelveRio.Commands.Reinforcement.AlignRebarsWithOverlapCommand");
            TrySetIcons(alignRebarData, "rebar");
            alignRebarData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            alignRebarData.ToolTip = "Detect and align overlapping rebar segments to resolve placement conflicts automatically.";

            // Rebar Visibility — bring reinforcement forward (unobscured) or
            // send it back (obscured) in the active view. Explicit actions,
            // never an ambiguous toggle.
            var rebarVisData = new PulldownButtonData("RebarVisibilityMenu", "Rebar\nVisibility");
            TrySetIcons(rebarVisData, "rebar_front");
            rebarVisData.ToolTip = "Bring reinforcement fully forward (unobscured) or send it fully back (obscured) in the active view. Explicit actions — never an ambiguous toggle on mixed states. Scope: current selection, or all reinforcement in the view when nothing is selected.";
            SetHelp(isolateMarkData, "isolate-by-mark");
            SetHelp(alignRebarData, "align-rebars");
            SetHelp(rebarVisData, "rebar-visibility");

            // The stack mixes two push buttons with a pulldown, so index 2 is cast to
            // PulldownButton. A failed cast leaves the Unobscured and Obscured entries unadded and
            // _rebarVisPulldown null.
            var rebarStackItems = rebarPanel.AddStackedItems(isolateMarkData, alignRebarData, rebarVisData);
            if (rebarStackItems.Count > 0) RegisterThemedButton(rebarStackItems[0], "isolate");
            if (rebarStackItems.Count > 1) RegisterThemedButton(rebarStackItems[1], "rebar");

            var rebarVisMenu = rebarStackItems.Count > 2 ? rebarStackItems[2] as PulldownButton : null;
            if (rebarVisMenu != null)
            {
                // Remembered so SetRebarVisibilityIcon can swap this parent's icon. While the
                // field is null, that method returns without doing anything.
                _rebarVisPulldown = rebarVisMenu;
                RegisterThemedButton(rebarVisMenu, "rebar_front");

                var rebarUnobscData = new PushButtonData("RebarUnobscured", "Unobscured",
                    location, "PelveRio.Commands.Reinforcement.RebarVisibility.Cmd_RebarUnobscured");
                TrySetIcons(rebarUnobscData, "rebar_front");
                rebarUnobscData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
                rebarUnobscData.ToolTip = "Bring all target reinforcement fully forward — drawn on top of everything (unobscured) in the active view. Scope: current selection, or all reinforcement in the view when nothing is selected.";

                var rebarObscData = new PushButtonData("RebarObscured", "Obscured",
                    location, "PelveRio.Commands.Reinforcement.RebarVisibility.Cmd_RebarObscured");
                TrySetIcons(rebarObscData, "rebar_back");
                rebarObscData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
                rebarObscData.ToolTip = "Send all target reinforcement fully back — hidden inside the concrete host (obscured) in the active view. Scope: current selection, or all reinforcement in the view when nothing is selected.";

                SetHelp(rebarUnobscData, "rebar-visibility");
                SetHelp(rebarObscData, "rebar-visibility");

                // Unobscured is added first, so it is the top entry of the menu.
                var unobscBtn = rebarVisMenu.AddPushButton(rebarUnobscData);
                var obscBtn = rebarVisMenu.AddPushButton(rebarObscData);

                RegisterThemedButton(unobscBtn, "rebar_front");
                RegisterThemedButton(obscBtn, "rebar_back");
            }

            // ------------- Workspace -------------
            // TAB TINTER — colors document tabs by file.
            var tabTinterData = new PushButtonData(
                "TabTinter",
                "Tab Tinter",
                location,
                "PelveRio.TabTinter.Cmd_TabTinter");
            // The Tab Tinter data is built here but placed only later, in the stack with Compass,
            // after Filter Studio and LinkHub have been added.
            TrySetIcons(tabTinterData, "tabtinter");
            tabTinterData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AnyDocumentAvailability";
            tabTinterData.ToolTip = "Color document tabs by file — every project keeps its own hue, live.";
            SetHelp(tabTinterData, "tab-tinter");

            // Filter Studio — filters, color overrides and selection queries.
            var filterStudioData = new PushButtonData("BtnFilterStudio", "Filter\nStudio",
                location, "PelveRio.FilterStudio.Cmd_FilterStudio");
            TrySetIcons(filterStudioData, "filter");
            filterStudioData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AnyDocumentAvailability";
            filterStudioData.ToolTip = "Create and manage element filters, apply color overrides, and build custom selections — all in one place.";
            SetHelp(filterStudioData, "filter-studio");
            RegisterThemedButton(workspacePanel.AddItem(filterStudioData), "filter");

            workspacePanel.AddSeparator();

            // LinkHub — batch-link Revit models (local folders + Forma/ACC
            // cloud) with positioning, pinning and a workset per link.
            var linkHubData = new PushButtonData("LinkHub", "LinkHub",
                location, "PelveRio.LinkHub.LinkHubCommand");
            TrySetIcons(linkHubData, "link_hub");
            linkHubData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            linkHubData.ToolTip = "Batch-link Revit models from local folders and Forma / ACC cloud — with positioning, pinning and a workset per link.";
            linkHubData.LongDescription = "Add any number of local .rvt files or a whole folder, or browse your " +
                                       "Forma / ACC hubs straight from your Revit sign-in, then link them " +
                                       "all into the current project in one run. Choose origin-to-origin, " +
                                       "center-to-center or shared-coordinate positioning, pin every link, " +
                                       "and drop each link onto its own workset. A live progress window " +
                                       "shows each model as it loads.";

            SetHelp(linkHubData, "linkhub");

            RegisterThemedButton(workspacePanel.AddItem(linkHubData), "link_hub");

            workspacePanel.AddSeparator();

            // Stacked pair: Tab Tinter on top of Compass. Two rows in one
            // panel slot.
            var compassData = new PushButtonData("Compass", "Compass",
                location, "PelveRio.Compass.Commands.CompassCommand");
            TrySetIcons(compassData, "compass");
            // No AvailabilityClassName is set for Compass, so Revit's default availability rule
            // applies instead of one of the add-in's classes.
            compassData.ToolTip = "Find and run anything in Revit — press Shift Shift. Click to manage Compass.";
            SetHelp(compassData, "compass");

            // The first data object passed becomes the top row, so Tab Tinter sits above Compass,
            // matching the index-based registrations that follow.
            var viewStack = workspacePanel.AddStackedItems(tabTinterData, compassData);
            if (viewStack.Count > 0) RegisterThemedButton(viewStack[0], "tabtinter");
            if (viewStack.Count > 1) RegisterThemedButton(viewStack[1], "compass");

            // ------------- Publish (Deliver) -------------
            // Single ribbon button that opens the multi-step Deliver wizard.
            var deliverData = new PushButtonData("Deliver", "Deliver",
                location, "PelveRio.Deliver.DeliverCommand");
            TrySetIcons(deliverData, "deliver");
            deliverData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            deliverData.ToolTip = "Batch export sheets and views to PDF, DWG, IFC and NWC, plus an eTransmit-style RVT Package — saved setups, naming tokens, presets and a QA log in one wizard.";
            deliverData.LongDescription = "Step 1 picks sheets or views (Excel-style type filter, Revit set loader). " +
                                       "Step 2 builds filenames from tokens like {ProjectName}_{ViewType}_{Date}. " +
                                       "Step 3 toggles PDF / DWG / IFC / NWC / RVT Package, each with its settings " +
                                       "on the right — IFC reads your project's saved setups, NWC ships 3 built-in " +
                                       "profiles, and DWG can embed images and PDF underlays so the drawings stay " +
                                       "self-contained. " +
                                       "Step 4 sets the output folder, per-format subfolders and an optional " +
                                       "CSV log, with a live progress window during export. Save the whole " +
                                       "configuration as a Preset to re-run deliveries with one click.";

            SetHelp(deliverData, "deliver");

            RegisterThemedButton(publishPanel.AddItem(deliverData), "deliver");

            // Multi-Model Export — no project needs to be open.
            var multiModelData = new PushButtonData("MultiModelExport",
                "Multi-Model\nExport", location, "PelveRio.Deliver.Batch.DeliverBatchCommand");
            TrySetIcons(multiModelData, "multimodel");
            // Uses its own availability class from the batch namespace rather than the shared
            // document classes, in line with a tool that needs no open project.
            multiModelData.AvailabilityClassName = "PelveRio.Deliver.Batch.MultiModelExportAvailability";
            multiModelData.ToolTip = "Batch-export IFC and NWC from multiple Revit files without opening them.";
            multiModelData.LongDescription = "Pick any number of .rvt files or a whole folder — or add Forma / ACC cloud " +
                                         "models straight from your Revit-connected account. No project needs to be open. " +
                                         "Each model opens in the background read-only, its 3D views are exported to " +
                                         "IFC and NWC using your chosen setup and naming convention, and it closes " +
                                         "without saving. A pre-flight shows each file's Revit version and flags any " +
                                         "that this Revit can't open. Best run in the same Revit version the models " +
                                         "were saved in.";
            SetHelp(multiModelData, "multi-model-export");
            RegisterThemedButton(publishPanel.AddItem(multiModelData), "multimodel");

            // Model Doctor — Quality panel. Scans the active document for
            // health issues.
            var modelDoctorData = new PushButtonData("ModelDoctor", "Model\nDoctor",
                location, "PelveRio.ModelDoctor.Commands.ModelDoctorCommand");
            TrySetIcons(modelDoctorData, "model_doctor");
            modelDoctorData.AvailabilityClassName = "PelveRio.Core.Infrastructure.ProjectDocumentAvailability";
            modelDoctorData.ToolTip = "Scan the model for health issues - warnings, unused elements, duplicate types, untagged, parameter health, CAD imports and more - with a 0-100 Health Score, AI explanations and safe one-click fixes.";
            SetHelp(modelDoctorData, "model-doctor");
            RegisterThemedButton(qualityPanel.AddItem(modelDoctorData), "model_doctor");

            // ------------- Pilot AI -------------
            // Connector button, then a stacked Settings / Status pair, then
            // the Chat button.
            var pilotSettingsData = new PushButtonData("PilotConnector",
                "Connector", location, "PelveRio.AIConnector.Commands.PilotConnectorCommand");
            TrySetIcons(pilotSettingsData, "pilot_connector");
            pilotSettingsData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AlwaysAvailability";
            pilotSettingsData.ToolTip = "Turn the local Pilot AI server on or off. While it is on, an outside AI assistant — Claude, ChatGPT / Codex, Cursor, Antigravity and others — can read and edit this model through VELMETIX Tools. The server runs on this machine only; nothing is uploaded. Settings → Setup Guide lists every supported assistant.";
            SetHelp(pilotSettingsData, "pilot-ai-revit");

            RegisterThemedButton(pilotPanel.AddItem(pilotSettingsData), "pilot_connector");

            pilotPanel.AddSeparator();

            var pilotOpenSettingsData = new PushButtonData("PilotOpenSettings",
                "Settings", location, "PelveRio.AIConnector.Commands.PilotSettingsCommand");
            TrySetIcons(pilotOpenSettingsData, "pilot_settings");
            pilotOpenSettingsData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AlwaysAvailability";
            pilotOpenSettingsData.ToolTip = "Pilot AI settings — General, Tools, Security, Setup Guide and About.";
            // The status button starts with the Disconnected label and stopped icon.
            // ApplyPilotStatusToRibbon overwrites both as soon as a server state is known.
            var pilotStatusData = new PushButtonData("PilotStatus",
                "Disconnected", location, "PelveRio.AIConnector.Commands.PilotStatusCommand");
            TrySetIcons(pilotStatusData, "pilot_status_stopped");
            pilotStatusData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AlwaysAvailability";
            pilotStatusData.ToolTip = "Live connection status. Click for full status details.";

            SetHelp(pilotOpenSettingsData, "pilot-ai-revit");
            SetHelp(pilotStatusData, "pilot-ai-revit");

            var pilotStack = pilotPanel.AddStackedItems(pilotOpenSettingsData, pilotStatusData);
            if (pilotStack.Count > 0) RegisterThemedButton(pilotStack[0], "pilot_settings");
            if (pilotStack.Count > 1) RegisterThemedButton(pilotStack[1], "pilot_status_stopped");

            pilotPanel.AddSeparator();

            var chatData = new PushButtonData("PilotChat", "Chat",
                location, "PelveRio.PilotChat.Commands.PilotChatCommand");
            TrySetIcons(chatData, "pilot_chat");
            chatData.AvailabilityClassName = "PelveRio.Core.Infrastructure.AnyDocumentAvailability";
            chatData.ToolTip = "Chat with an AI assistant inside Revit — no external app needed, unlike Connector. Ask about the open model, automate repetitive edits, audit what is there. Bring your own API key (Claude, Gemini or DeepSeek).";
            SetHelp(chatData, "pilot-ai-revit");
            var chatBtn = pilotPanel.AddItem(chatData);
            RegisterThemedButton(chatBtn, "pilot_chat");

            // Index 1 of the Pilot stack is the status button. It must be stored before
            // TrySubscribeStatusUpdates, because that call applies the current state at once and
            // would return early with a null field.
            _pilotStatusRibbonItem = pilotStack.Count > 1 ? pilotStack[1] as PushButton : null;
            // Captured on the thread running OnStartup, so state handlers raised on other threads
            // can marshal ribbon writes back through it.
            _uiDispatcher = Dispatcher.CurrentDispatcher;
            TrySubscribeStatusUpdates();

            // Subscribe to license-state changes so the About button flips
            // between "About" and "Activate".
            TrySubscribeLicenseState();

            // Icon theme — listen for Revit's UI theme switch and swap every
            // registered button's large/small icons in place.
            TrySubscribeThemeChanged(app);

            // Wrapped so a failure here never blocks the rest of the
            // ribbon from loading.
            try
            {
                // IsDarkTheme is passed as a delegate, so the brander can query the theme whenever
                // it needs to rather than receiving one fixed value.
                RibbonTitleBrander.Initialize(app, IsDarkTheme);
            }
            catch (Exception rbEx)
            {
                try { PelveRio.AIConnector.Core.PilotLog.Warn("RibbonTitleBrander init failed: " + rbEx.Message); } catch { }
            }

            // Tab Tinter binding, once the application is fully initialized
            // and the main window exists.
            try
            {
                // The handler runs later, when Revit raises ApplicationInitialized. A sender that
                // is not the Revit Application object makes it return without binding.
                app.ControlledApplication.ApplicationInitialized += (s, e) =>
                {
                    try
                    {
                        var revitApp = s as Autodesk.Revit.ApplicationServices.Application;
                        if (revitApp == null) return;
                        // A UIApplication wrapped around the sender's Application gives access to
                        // the main window handle, which is needed to find the dispatcher below.
                        var uiApp = new Autodesk.Revit.UI.UIApplication(revitApp);
                        RevitWindowOwner.Remember(uiApp);
                        TabTinterService.Instance.Bind(uiApp);
                        // Defer the first refresh until the dispatcher is idle
                        // so Revit can paint its tabs first.
                        System.Windows.Threading.Dispatcher tabDisp = null;
                        try
                        {
                            // HwndSource.FromHwnd returns null when the handle is not hosted by
                            // WPF. The null-conditional then leaves tabDisp null, and the fallback
                            // uses the current thread's dispatcher.
                            tabDisp = (System.Windows.Interop.HwndSource
                                .FromHwnd(uiApp.MainWindowHandle) as System.Windows.Threading.DispatcherObject)
                                ?.Dispatcher;
                        }
                        catch { }
                        if (tabDisp == null) tabDisp = Dispatcher.CurrentDispatcher;
                        // ApplicationIdle queues the refresh behind input and rendering work, so
                        // it runs only once those have drained.
                        tabDisp.BeginInvoke(
                            new System.Action(() => TabTinterService.Instance.Refresh()),
                            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    }
                    catch (Exception tabEx)
                    {
                        try { PelveRio.TabTinter.Core.TabTinterLog.Error("TabTinter bind on init failed", tabEx); } catch { }
                    }
                };
            }
            catch { }

            return Result.Succeeded;
        }

        // -----------------------
        // License state ribbon wiring
        // -----------------------
        // Keeps the About button label in sync with activation: when
        // activated it reads "About"; when not, the same button becomes
        // the activation entry point.
        private static void TrySubscribeLicenseState()
        {
            // The flag makes repeated calls no-ops, so the handler is never attached twice to
            // LicenseGate.StateChanged.
            if (_licenseStateSubscribed) return;
            try
            {
                // Replaces the dispatcher captured in OnStartup with the calling thread's. When
                // called from OnStartup, both are the same dispatcher.
                _uiDispatcher = Dispatcher.CurrentDispatcher;
                LicenseGate.StateChanged += OnLicenseStateChanged;
                // Set only after the += succeeded. A throw before this point leaves the flag
                // false, so a later call can try again.
                _licenseStateSubscribed = true;

                // If the activation check has already landed, apply the
                // current state immediately.
                if (LicenseGate.IsChecked)
                {
                    // Covers the case where the background check started by BeginInitialCheck
                    // finished before this subscription existed. That StateChanged has already
                    // passed, so the current result is applied directly.
                    ApplyLicenseStateToRibbon(LicenseGate.IsActivated);
                }
            }
            catch (Exception ex)
            {
                try { PilotLog.Warn("Could not subscribe to license state: " + ex.Message); } catch { }
            }
        }

        private static void TryUnsubscribeLicenseState()
        {
            // The flag is reset in finally, so a later TrySubscribeLicenseState can attach again
            // even if removing the handler threw.
            if (!_licenseStateSubscribed) return;
            try
            {
                LicenseGate.StateChanged -= OnLicenseStateChanged;
            }
            catch { }
            finally
            {
                _licenseStateSubscribed = false;
            }
        }

        private static void OnLicenseStateChanged(bool activated)
        {
            try
            {
                var disp = _uiDispatcher;
                // With no captured dispatcher, or when already on the UI thread, the change is
                // applied directly. Otherwise it is queued asynchronously, and this method returns
                // before the ribbon changes.
                if (disp != null && !disp.CheckAccess())
                {
                    disp.BeginInvoke(new System.Action(() => ApplyLicenseStateToRibbon(activated)));
                    return;
                }
                ApplyLicenseStateToRibbon(activated);
            }
            catch (Exception ex)
            {
                try { PilotLog.Warn("License state ribbon update failed: " + ex.Message); } catch { }
            }
        }

        private static void ApplyLicenseStateToRibbon(bool activated)
        {
            // The field is read once into a local so the whole update targets one button. A null
            // field makes license changes a no-op.
            var btn = _aboutRibbonItem;
            if (btn == null) return;
            try
            {
                if (activated)
                {
                    btn.ItemText = "About";
                    btn.ToolTip = "View version info, license status, and contact details for VELMETIX Tools.";
                }
                else
                {
                    // Not activated: surface the call to action right where
                    // the user is already looking.
                    btn.ItemText = "Activate";
                    btn.ToolTip = "VELMETIX Tools is not activated. Click to enter your license key.";
                }
            }
            catch (Exception ex)
            {
                try { PilotLog.Debug("About button update failed: " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Detaches roughly in reverse order of OnStartup: Revit events first, then the theme,
        /// title, status and license subscriptions, then Tab Tinter, chat, Compass and the Pilot
        /// host. The API bridge, which OnStartup initialized first, is shut down last.
        /// </summary>
        public Result OnShutdown(UIControlledApplication app)
        {
            // Every cleanup below is wrapped so a problem can never turn a
            // normal Revit close into an alert.
            try { app.ViewActivated -= OnPilotViewActivated; } catch { }
            try
            {
                app.ControlledApplication.DocumentOpened -= OnPilotDocumentOpened;
                app.ControlledApplication.DocumentClosing -= OnPilotDocumentClosing;
            }
            catch { }
            try { TryUnsubscribeThemeChanged(app); } catch { }
            try { RibbonTitleBrander.Shutdown(app); } catch { }
            try { TryUnsubscribeStatusUpdates(); } catch { }
            try { TryUnsubscribeLicenseState(); } catch { }
            try { PelveRio.TabTinter.Core.TabTinterService.Instance.Unbind(); } catch { }
            try { PilotChatApp.Shutdown(); } catch { }
            try { PelveRio.Compass.CompassApp.Shutdown(); } catch { }
            try { PilotAppHost.Shutdown(); } catch { }
            try { RevitApiBridge.Shutdown(); } catch { }
            return Result.Succeeded;
        }

        // Keeps the Pilot AI bridge pointed at the document whose view was
        // just activated.
        private static void OnPilotViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
        {
            try
            {
                // Tell the DocumentGuard about the active document while the
                // server is running.
                if (PelveRio.AIConnector.Core.PilotAppHost.ServerHost?.CurrentState?.IsRunning == true)
                {
                    // The guard is told only while the server reports IsRunning. The
                    // null-conditional chain makes a missing host or state count as not running.
                    PelveRio.AIConnector.Core.DocumentGuard.NotifyActiveDocument(e?.Document);
                }
                if (e?.Document != null)
                {
                    // PilotDocState is updated on each activation that carries a document, whether
                    // or not the server runs, using the document's title as the key.
                    PelveRio.AIConnector.Core.PilotDocState.SetActive(SafeDocTitle(e.Document));
                }
            }
            catch { /* never break Revit's post-doc dispatch */ }
        }

        // ---- Pilot active-document tracking ------------------------------
        // Keeps PilotDocState in sync with the open documents.
        private static void OnPilotDocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            try
            {
                var doc = e?.Document;
                // Linked models also raise DocumentOpened. Skipping IsLinked keeps a link from
                // becoming the active document when a host project loads it.
                if (doc != null && !doc.IsLinked)
                {
                    PelveRio.AIConnector.Core.PilotDocState.SetActive(SafeDocTitle(doc));
                }
            }
            catch { }
        }

        // On close, activate the next still-open main document, or clear
        // the state when none remains.
        private static void OnPilotDocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            try
            {
                var closing = e?.Document;
                // A linked document closing leaves the active-document state untouched.
                if (closing == null || closing.IsLinked) return;

                // Try to find the next still-open main document to activate.
                string nextActiveTitle = null;
                try
                {
                    // The closing document is still listed in Documents at this point, so it is
                    // skipped explicitly, and the first remaining non-linked document in the
                    // collection's order wins. Example: with projects A and B open, closing A
                    // makes B active; with only A open, nothing is found and the state is cleared.
                    foreach (Autodesk.Revit.DB.Document candidate in closing.Application.Documents)
                    {
                        if (candidate == null || candidate.IsLinked) continue;
                        if (IsSameDocument(candidate, closing)) continue;
                        nextActiveTitle = SafeDocTitle(candidate);
                        break;
                    }
                }
                catch { }

                // A candidate whose title cannot be read also leaves nextActiveTitle null, so the
                // state is cleared in that case too.
                if (nextActiveTitle != null)
                {
                    PelveRio.AIConnector.Core.PilotDocState.SetActive(nextActiveTitle);
                }
                else
                {
                    PelveRio.AIConnector.Core.PilotDocState.Clear();
                }
                try { PelveRio.AIConnector.Core.PilotLog.Info($"DocumentClosing '{SafeDocTitle(closing)}' -> hasActiveDocument={(nextActiveTitle != null ? "true (\"" + nextActiveTitle + "\")" : "false")}"); } catch { }
            }
            catch { /* never break Revit's close flow */ }
        }

        /// <summary>
        /// Any exception from reading Title, or a null document, gives null, so the event handlers
        /// calling this never throw from here.
        /// </summary>
        private static string SafeDocTitle(Autodesk.Revit.DB.Document d)
        {
            try { return d?.Title; } catch { return null; }
        }

        // Compare two Document references as the same main model, falling
        // back to PathName / Title when the references differ.
        private static bool IsSameDocument(Autodesk.Revit.DB.Document a, Autodesk.Revit.DB.Document b)
        {
            // Checks run from cheapest to broadest: the same reference, then Equals, then file
            // path, then title.
            if (ReferenceEquals(a, b)) return true;
            if (a is null || b is null) return false;
            try { if (a.Equals(b)) return true; } catch { }
            try
            {
                var pathA = a.PathName ?? "";
                var pathB = b.PathName ?? "";
                // File paths decide whenever either side has one, compared ignoring case, so a
                // saved model never matches an unsaved one even with equal titles. Example:
                // Model.rvt and MODEL.RVT at the same location match, while two unsaved documents
                // with empty paths fall through to an exact, case-sensitive title comparison.
                if (pathA.Length > 0 || pathB.Length > 0)
                    return string.Equals(pathA, pathB, StringComparison.OrdinalIgnoreCase);
                return string.Equals(a.Title ?? "", b.Title ?? "", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        // -------- Pilot AI status wiring --------
        // These helpers keep the ribbon's Pilot AI status button synced with the
        // local server host. Best-effort throughout: if the host is not ready
        // yet, the button just stays at its initial state.

        private static void TrySubscribeStatusUpdates()
        {
            // The flag is set only after a host was found and the handler attached. A call made
            // while ServerHost is still null returns with the flag false, so it can be repeated
            // later.
            if (_pilotStatusSubscribed) return;
            try
            {
                var host = PilotAppHost.ServerHost; if (host == null) return;
                host.StateChanged += OnPilotStateChanged;
                _pilotStatusSubscribed = true;

                // Apply the current state right away.
                ApplyPilotStatusToRibbon(host.CurrentState);
            }
            catch (Exception ex)
            {
                try { PilotLog.Warn("Could not subscribe to Pilot status updates: " + ex.Message); } catch { }
            }
        }

        private static void TryUnsubscribeStatusUpdates()
        {
            if (!_pilotStatusSubscribed) return;
            try
            {
                // The host is read again at unsubscribe time. If it is gone, nothing is detached,
                // but the flag is still reset in finally.
                var host = PilotAppHost.ServerHost;
                if (host != null)
                    host.StateChanged -= OnPilotStateChanged;
            }
            catch { }
            finally
            {
                _pilotStatusSubscribed = false;
            }
        }

        /// <summary>
        /// Marshals like OnLicenseStateChanged. The state object captured in the lambda is applied
        /// later on the UI thread, not re-read from the host.
        /// </summary>
        private static void OnPilotStateChanged(McpServerState newState)
        {
            try
            {
                var disp = _uiDispatcher;
                if (disp != null && !disp.CheckAccess())
                {
                    disp.BeginInvoke(new System.Action(() => ApplyPilotStatusToRibbon(newState)));
                    return;
                }
                ApplyPilotStatusToRibbon(newState);
            }
            catch (Exception ex)
            {
                try { PilotLog.Warn("Status update failed: " + ex.Message); } catch { }
            }
        }

        private static void ApplyPilotStatusToRibbon(McpServerState state)
        {
            var btn = _pilotStatusRibbonItem;
            // Returns early when no status button was stored or no state was passed, leaving the
            // ribbon as it is.
            if (btn == null || state == null) return;

            string itemText, iconBase, tooltip;

            // Maps each server status to a label, an icon base and a tooltip. Starting and
            // Stopping reuse the stopped icon with progress labels, and any status not listed
            // falls to the Disconnected default. Example: Running on port 5100 shows Connected,
            // loads the pilot_status_running pair and puts 5100 in the tooltip.
            switch (state.Status)
            {
                case McpServerStatus.Running:
                    itemText = "Connected";
                    iconBase = "pilot_status_running";
                    tooltip = $"Connected on http://localhost:{state.Port}. A connected AI assistant can use Revit tools. Click for details.";
                    break;
                case McpServerStatus.Starting:
                    itemText = "Connecting…";
                    iconBase = "pilot_status_stopped";
                    tooltip = "Establishing connection…";
                    break;
                case McpServerStatus.Stopping:
                    itemText = "Disconnecting…";
                    iconBase = "pilot_status_stopped";
                    tooltip = "Closing connection…";
                    break;
                case McpServerStatus.Error:
                    itemText = "Error";
                    iconBase = "pilot_status_error";
                    tooltip = "Connection error: " + state.ErrorMessage + ". Click for details.";
                    break;
                default:
                    itemText = "Disconnected";
                    iconBase = "pilot_status_stopped";
                    tooltip = "Not connected. Click the Connector button to connect.";
                    break;
            }

            try
            {
                btn.ItemText = itemText;
                btn.ToolTip = tooltip;
                // Keep theme-tracked button dictionary in sync so a theme
                // change re-applies the right status icon set.
                _themedButtons[btn] = iconBase;
                TrySetIconsOnButton(btn, iconBase);
            }
            catch (Exception ex)
            {
                try { PilotLog.Debug("Status ribbon update failed: " + ex.Message); } catch { }
            }
        }

        // Public entry point so the Rebar Visibility commands can swap the
        // parent button icon when a mode is committed. Keeps _themedButtons
        // in sync so a theme switch re-applies the new icon set.
        public static void SetRebarVisibilityIcon(bool unobscured)
        {
            // Only the parent pulldown changes; the two sub-buttons keep their own icons. Example:
            // unobscured false records rebar_back for the pulldown and loads its dark or light
            // pair, depending on the current theme.
            var btn = _rebarVisPulldown;
            if (btn == null) return;
            try
            {
                var baseName = unobscured ? "rebar_front" : "rebar_back";
                _themedButtons[btn] = baseName;
                TrySetIconsOnButton(btn, baseName);
            }
            catch (Exception ex)
            {
                try { PilotLog.Debug("Rebar visibility icon update failed: " + ex.Message); } catch { }
            }
        }

        // Icon-swap helper that targets a single ribbon button.
        private static void TrySetIconsOnButton(RibbonButton btn, string baseName)
        {
            try
            {
                // Builds the same resource names as TrySetIcons but assigns them to a live
                // RibbonButton. A missing PNG comes back null, and that size keeps its current
                // image.
                string suffix = IsDarkTheme() ? "_dark" : "_light";
                string largeResource = "PelveRio.Icons." + baseName + suffix + "32.png";
                string smallResource = "PelveRio.Icons." + baseName + suffix + "16.png";
                var big = PelveRio.Core.Infrastructure.IconLoader.LoadPngFromResource(largeResource);
                var small = PelveRio.Core.Infrastructure.IconLoader.LoadPngFromResource(smallResource);
                if (big != null) btn.LargeImage = big;
                if (small != null) btn.Image = small;
            }
            catch (Exception ex)
            {
                try { PilotLog.Debug("Icon swap failed for " + baseName + ": " + ex.Message); } catch { }
            }
        }

        // Called when another copy already owns the VELMETIX Tools ribbon. Logs
        // the situation and, when the ribbon owner is an older build than
        // this one, shows a dialog explaining it.
        private static void ReportStandDown()
        {
            // own is this assembly's path and is what the other candidates are compared against.
            // When no other copy is found, owner stays null and Describe reports it as unknown.
            var own = SafeLocation(Assembly.GetExecutingAssembly());
            string owner = null;
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Matches any loaded assembly with the simple name "PelveRio"
                    // (case-insensitive) whose file differs from this one. The first such location
                    // found is taken as the ribbon owner.
                    if (!string.Equals(asm.GetName().Name, "PelveRio", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var loc = SafeLocation(asm);
                    if (loc != null && !string.Equals(loc, own, StringComparison.OrdinalIgnoreCase))
                    { owner = loc; break; }
                }
            }
            catch { }

            // Build times are UTC file write times, so comparing them needs no time-zone handling.
            // Either value is null when its path is missing or unreadable.
            var ownBuilt   = BuildTime(own);
            var ownerBuilt = BuildTime(owner);

            var detail =
                "VELMETIX Tools is already loaded in this Revit session, so this copy stood down. " +
                "Two .addin manifests point at different builds; the ribbon belongs to whichever loaded first." +
                Environment.NewLine +
                "Ribbon owner: " + Describe(owner, ownerBuilt) + Environment.NewLine +
                "Stood down:   " + Describe(own, ownBuilt);

            // The detail is logged in every case, whether or not the dialog follows.
            PilotLog.Warn(detail);

            // Only warn when the ribbon owner is older than this build.
            if (!ownBuilt.HasValue || !ownerBuilt.HasValue || ownerBuilt.Value >= ownBuilt.Value)
                return;

            // The dialog is reached only when both times are known and the owner's file is
            // strictly older. Example: an owner written an hour before this copy shows the dialog,
            // while equal times, a newer owner or an unknown time only log.
            try
            {
                var dlg = new Autodesk.Revit.UI.TaskDialog("VELMETIX Tools")
                {
                    MainInstruction = "Revit loaded an older build of VELMETIX Tools",
                    MainContent = detail + Environment.NewLine + Environment.NewLine +
                        "Two copies are installed on this machine and Revit reached the older one first. " +
                        "Remove one of the two .addin manifests, or uninstall VELMETIX Tools, so that only the " +
                        "build you want to run is left.",
                    CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Close,
                };
                dlg.Show();
            }
            catch { }
        }

        private static string SafeLocation(Assembly assembly)
        {
            try
            {
                var location = assembly?.Location;
                // An assembly with no file behind it reports an empty Location. That case and any
                // exception are normalized to null, so callers test a single case.
                return string.IsNullOrEmpty(location) ? null : location;
            }
            catch { return null; }
        }

        private static DateTime? BuildTime(string path)
        {
            // A null or empty path, a missing file, or an I/O error all give null. ReportStandDown
            // treats null as an unknown build and does not show the dialog.
            try { return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : File.GetLastWriteTimeUtc(path); }
            catch { return null; }
        }

        private static string Describe(string path, DateTime? built)
        {
            if (string.IsNullOrEmpty(path))
                return "unknown - the assembly could not be located";
            // The UTC time is shown in local time, year-month-day with minutes. Without a time
            // only the path is printed.
            return built.HasValue ? path + "  (built " + built.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + ")" : path;
        }

        // Create the panel; if it already exists, CreateRibbonPanel throws
        // and we fall back to what is already there.
        private static RibbonPanel GetOrCreatePanel(UIControlledApplication app, string tab, string panelName)
        {
            try
            {
                return app.CreateRibbonPanel(tab, panelName);
            }
            catch
            {
                // The fallback matches Name with ==, an ordinal, case-sensitive comparison. If no
                // panel matches, creation is attempted again, and a second exception is not caught
                // here but reaches OnStartup.
                return app.GetRibbonPanels(tab).FirstOrDefault(p => p.Name == panelName)
                    ?? app.CreateRibbonPanel(tab, panelName);
            }
        }

        // Context-sensitive help URL that opens the tool's page when the
        // user hits F1 while the button is focused.
        private static void SetHelp(ButtonData data, string slug)
        {
            // The slug is appended to a fixed help base, so slug batch-join opens that tool's page
            // under it. The data may be null, and any exception is swallowed, leaving the button
            // without F1 help.
            try { data?.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, "https://pelverio.example/toolbox/" + slug)); } catch { }
        }

        private static void SetHelpUrl(ButtonData data, string url)
        {
            // Same as SetHelp but takes a complete URL, for buttons whose help page lies outside
            // the per-tool path.
            try { data?.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, url)); } catch { }
        }

        // Attach 16x16 + 32x32 PNGs from the embedded `Icons` resources.
        // The `baseName` passed in by callers is a theme-agnostic handle;
        // this method picks the theme-specific PNG pair for the current
        // Revit UI theme.
        private static void TrySetIcons(PushButtonData btn, string baseName)
        {
            try
            {
                // Example: base formwork under the light theme asks for
                // PelveRio.Icons.formwork_light32.png and PelveRio.Icons.formwork_light16.png. A
                // null from IconLoader leaves that size unset on the data object.
                string suffix = IsDarkTheme() ? "_dark" : "_light";
                string largeResource = "PelveRio.Icons." + baseName + suffix + "32.png";
                string smallResource = "PelveRio.Icons." + baseName + suffix + "16.png";

                var big = PelveRio.Core.Infrastructure.IconLoader.LoadPngFromResource(largeResource);
                var small = PelveRio.Core.Infrastructure.IconLoader.LoadPngFromResource(smallResource);

                if (big != null) btn.LargeImage = big;
                if (small != null) btn.Image = small;
            }
            catch { }
        }

        // Same pair-loader for pulldown parents (and split buttons, which
        // derive from PulldownButtonData).
        private static void TrySetIcons(PulldownButtonData btn, string baseName)
        {
            try
            {
                // Needed because the other overload takes PushButtonData only. The resource naming
                // and null handling are the same.
                string suffix = IsDarkTheme() ? "_dark" : "_light";
                var big = PelveRio.Core.Infrastructure.IconLoader.LoadPngFromResource("PelveRio.Icons." + baseName + suffix + "32.png");
                var small = PelveRio.Core.Infrastructure.IconLoader.LoadPngFromResource("PelveRio.Icons." + baseName + suffix + "16.png");
                if (big != null) btn.LargeImage = big;
                if (small != null) btn.Image = small;
            }
            catch { }
        }

        // ------------- Theme-aware icon machinery -------------
        // Every button is recorded with its theme-agnostic base name, and
        // the registry is walked whenever the theme changes, reassigning
        // fresh bitmaps from the matching PNG set.
        private static readonly Dictionary<RibbonButton, string> _themedButtons = new Dictionary<RibbonButton, string>();

        // Pilot AI status button, updated as the server state changes.
        private static PushButton _pilotStatusRibbonItem;
        // Parent pulldown of the Rebar Visibility stack; its icon follows
        // the mode chosen via App.SetRebarVisibilityIcon(bool).
        private static PulldownButton _rebarVisPulldown;
        /// <summary>
        /// Set only after a successful subscription to the server host's StateChanged and cleared
        /// on unsubscribe, so subscribe and unsubscribe stay paired.
        /// </summary>
        private static bool _pilotStatusSubscribed = false;

        // About button on the VELMETIX Tools ribbon — reads "Activate" while the
        // license is not activated, "About" once it is.
        private static PushButton _aboutRibbonItem;
        /// <summary>
        /// Same guard for LicenseGate.StateChanged. It is set right after the handler is attached.
        /// </summary>
        private static bool _licenseStateSubscribed = false;

        // Captured on Revit's UI thread so ribbon-item writes from
        // background threads can be marshalled back onto it.
        private static Dispatcher _uiDispatcher;

        // Theme-changed subscription, made via reflection so the build
        // keeps compiling on Revit versions without the event.
        private static System.Delegate _themeChangedHandler;
        /// <summary>
        /// The event metadata and the object the handler was added to are kept with the delegate,
        /// because removal through reflection needs all three.
        /// </summary>
        private static EventInfo _themeChangedEventInfo;
        private static object _themeChangedEventTarget;

        /// <summary>
        /// Only RibbonButton items are recorded; a null or another kind of RibbonItem fails the
        /// pattern and is ignored. Registering a button again replaces its base name, which is how
        /// the status and rebar icons change what a theme reload loads.
        /// </summary>
        private static void RegisterThemedButton(RibbonItem item, string baseName)
        {
            if (item is RibbonButton btn)
                _themedButtons[btn] = baseName;
        }

        private static void ReloadAllIconsForCurrentTheme()
        {
            // The theme is read once per pass, so every button in one reload uses the same suffix.
            string suffix = IsDarkTheme() ? "_dark" : "_light";
            foreach (var kvp in _themedButtons)
            {
                // A failing button is caught here and skipped, and the remaining buttons still
                // reload.
                try
                {
                    var btn = kvp.Key;
                    var baseName = kvp.Value;
                    // Example: base name "join" in the dark theme loads
                    // "PelveRio.Icons.join_dark32.png" and "PelveRio.Icons.join_dark16.png".
                    string largeResource = "PelveRio.Icons." + baseName + suffix + "32.png";
                    string smallResource = "PelveRio.Icons." + baseName + suffix + "16.png";
                    var big = PelveRio.Core.Infrastructure.IconLoader.LoadPngFromResource(largeResource);
                    var small = PelveRio.Core.Infrastructure.IconLoader.LoadPngFromResource(smallResource);
                    if (big != null) btn.LargeImage = big;
                    if (small != null) btn.Image = small;
                }
                catch { }
            }
        }

        // Returns true when Revit's UI theme is "Dark"; on any failure
        // returns false so the ribbon defaults to the light icon set.
        // The theme manager is looked up by reflection so the project
        // builds against RevitAPIUI versions that don't expose it.
        private static bool IsDarkTheme()
        {
            try
            {
                // The false argument makes Type.GetType return null instead of throwing when the
                // type is absent, which leads to the light default.
                var mgrType = System.Type.GetType("Autodesk.Revit.UI.UIThemeManager, RevitAPIUI", false);
                if (mgrType == null) return false;
                var curProp = mgrType.GetProperty("CurrentTheme", BindingFlags.Public | BindingFlags.Static);
                if (curProp == null) return false;
                var themeValue = curProp.GetValue(null);
                if (themeValue == null) return false;
                // The CurrentTheme value is compared by its string form, so a value named Dark in
                // any letter case counts as dark and every other value as light.
                return themeValue.ToString().Equals("Dark", System.StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        // Subscribes to UIControlledApplication.ThemeChanged via reflection.
        // Where the event isn't present the lookup returns null and we
        // silently skip.
        private static void TrySubscribeThemeChanged(UIControlledApplication app)
        {
            try
            {
                // GetEvent returns null where ThemeChanged does not exist, and the method then
                // returns before touching the stored fields.
                var evInfo = app.GetType().GetEvent("ThemeChanged", BindingFlags.Public | BindingFlags.Instance);
                if (evInfo == null) return;

                var handlerType = evInfo.EventHandlerType;
                var method = typeof(App).GetMethod(
                    nameof(OnThemeChangedReflective),
                    BindingFlags.Static | BindingFlags.NonPublic);
                // CreateDelegate binds the static handler to the event's own handler type.
                // OnThemeChangedReflective takes object and EventArgs, so it fits an event whose
                // args type derives from EventArgs.
                _themeChangedHandler = System.Delegate.CreateDelegate(handlerType, method);
                _themeChangedEventInfo = evInfo;
                _themeChangedEventTarget = app;
                // The app instance is the target because ThemeChanged was looked up as an instance
                // event. The same target is stored for later removal.
                evInfo.AddEventHandler(app, _themeChangedHandler);
            }
            catch { }
        }

        private static void TryUnsubscribeThemeChanged(UIControlledApplication app)
        {
            try
            {
                // Removes the handler only when all three pieces were stored. The finally clears
                // them regardless, so a second call does nothing.
                if (_themeChangedEventInfo != null && _themeChangedHandler != null && _themeChangedEventTarget != null)
                    _themeChangedEventInfo.RemoveEventHandler(_themeChangedEventTarget, _themeChangedHandler);
            }
            catch { }
            finally
            {
                _themeChangedHandler = null;
                _themeChangedEventInfo = null;
                _themeChangedEventTarget = null;
            }
        }

        // Only reacts to UI-theme changes; other theme kinds reported
        // through ThemeChangedType are ignored.
        private static void OnThemeChangedReflective(object sender, System.EventArgs e)
        {
            try
            {
                // Starts as true, so args without a ThemeChangedType property, or with a null
                // value, count as a UI theme change and reload icons.
                bool uiTheme = true;
                try
                {
                    var pi = e.GetType().GetProperty("ThemeChangedType");
                    if (pi != null)
                    {
                        var v = pi.GetValue(e);
                        if (v != null)
                            uiTheme = v.ToString().Equals("UITheme", System.StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch { }
                if (!uiTheme) return;

                // Icons are reloaded before the title brander reapplies. Each step contains its
                // own failures, so one cannot stop the other.
                ReloadAllIconsForCurrentTheme();
                try { RibbonTitleBrander.ForceReapply(); } catch { }
            }
            catch { }
        }

        private static void EnsurePersistentWpfApplication()
        {
            try
            {
                // Only create an Application when none exists yet, and keep
                // it alive until an explicit shutdown.
                if (System.Windows.Application.Current == null)
                {
                    // Constructing a WPF Application sets Application.Current for the AppDomain,
                    // which is how the instance is reached afterwards. OnExplicitShutdown stops it
                    // from shutting down when its last window closes.
                    var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
                }
                // The VELMETIX theme keys the tool windows look up (VelmetixPrimaryButton, VelmetixBorder, ...).
                System.Windows.Application.Current?.Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary
                { Source = new Uri("pack://application:,,,/PelveRio;component/src/Common/Theme/VelmetixTheme.xaml") });
            }
            catch { }
        }

        /// <summary>
        /// Called by the runtime for each assembly it cannot find on its own. Returning null lets
        /// that load fail just as it would without this handler.
        /// </summary>
        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Only the simple name and the version of the request are used; culture and public
                // key token are not checked.
                var name = new AssemblyName(args.Name);
                string requestedName = name.Name + ".dll";
                // Every probe path is relative to the folder holding this add-in's DLL. An empty
                // folder result stops resolution with null.
                string loadedDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrWhiteSpace(loadedDir)) return null;

                // Bundled Syncfusion runtime: only the pinned major version
                // is served, from the folder matching the running runtime.
                if (name.Name != null && name.Name.StartsWith("Syncfusion.", StringComparison.OrdinalIgnoreCase))
                {
                    // A Syncfusion request with no version, or with another major version, returns
                    // null at once and never reaches the plugin-folder probes.
                    if (name.Version == null || name.Version.Major != 33) return null;
                    // .NET Framework reports a major version of 4 and selects net462, while modern
                    // .NET reports 5 or more and selects modern. A request for Syncfusion.X
                    // therefore maps to SyncfusionRuntime, then that folder, then
                    // Syncfusion.X.dll.
                    string sfFolder = Environment.Version.Major >= 5 ? "modern" : "net462";
                    string sfDllPath = Path.Combine(loadedDir, "SyncfusionRuntime", sfFolder, requestedName);
                    // If the bundled file is absent, the request falls through to the plugin
                    // folder and lib probes below.
                    if (File.Exists(sfDllPath))
                        return Assembly.LoadFrom(sfDllPath);
                }

                // 1) Exact-named copy in plugin folder.
                string candidatePath = Path.Combine(loadedDir, requestedName);
                // The probes run plugin folder first, then lib. The first existing file is loaded
                // with LoadFrom, and an exception while loading ends the search with null.
                if (File.Exists(candidatePath))
                    return Assembly.LoadFrom(candidatePath);

                // 2) Exact-named copy in <root>\lib\.
                string libPath = Path.Combine(Path.Combine(loadedDir, "lib"), requestedName);
                if (File.Exists(libPath))
                    return Assembly.LoadFrom(libPath);
            }
            catch { }
            // Reached when no probe matched or one threw. Null hands the failure back to the
            // runtime.
            return null;
        }
    }
}
