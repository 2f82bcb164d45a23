// ConnectorProfile.cs - the one description of a host the bridge can connect to.
//
// A host is added by writing a profile. Nothing in the bridge names a host.
using System.Collections.Generic;
using System.IO;

namespace DrareRa.Profiles
{
    /// <summary>
    /// Objects come only from the static fields below and from WithServerName, because the
    /// constructor and every setter are private, so a profile cannot be changed from outside the
    /// class once built. A profile bundles one host's names, port, environment variable names,
    /// folder and user-facing text. Its methods and derived properties compute from these values
    /// alone and keep no other state.
    /// </summary>
    public sealed class ConnectorProfile
    {
        // -------- Identity -------------------------------------------------

        // A stable id, e.g. "pilot" or "cad".
        public string Id { get; private set; }

        // The MCP server name the client is configured with and the pool
        // entries extend, e.g. "velmetix-pilot" (Revit) or "velmetix-cad" (AutoCAD).
        public string ServerName { get; private set; }

        /// <summary>
        /// For Revit this differs from ServerName ("velmetix-pilot-bridge" against "velmetix-pilot").
        /// For the single-host profiles the two values are the same string.
        /// </summary>
        public string BridgeServerName { get; private set; }

        /// <summary>
        /// These three are plain text. In Revit and Navis, HostName and HostShortName are equal,
        /// while Cad and Inventor give a longer HostName and a shorter HostShortName.
        /// </summary>
        public string ProductName { get; private set; }   // "VELMETIX Pilot AI" / "VELMETIX CAD Pilot"
        public string HostName { get; private set; }      // "Revit" / "AutoCAD / Civil 3D"
        public string HostShortName { get; private set; } // "Revit" / "AutoCAD"

        // -------- Ports ----------------------------------------------------

        public int DefaultPort { get; private set; }

        // Per-client environment variables. Each host has its own pair.
        public string UrlVariable { get; private set; }
        /// <summary>
        /// Like UrlVariable, this holds the name of an environment variable, not its value. The
        /// four profiles give four different pairs of names, so no two profiles share a variable
        /// name.
        /// </summary>
        public string SelectorVariable { get; private set; }

        // -------- Filesystem under LOCALAPPDATA ----------------------------

        // "Pilot" / "CadPilot"
        public string ConfigFolderName { get; private set; }

        // -------- User-visible words ---------------------------------------

        public string DocumentWord { get; private set; }      // "model" / "drawing"
        /// <summary>
        /// Each profile sets both words itself. Inventor uses "document" and "documents", while
        /// Navis shares Revit's "model" and "models".
        /// </summary>
        public string DocumentWordPlural { get; private set; }// "models" / "drawings"
        /// <summary>
        /// Held verbatim, one text per profile. Each text names its own host, so a copy made by
        /// WithServerName keeps the source host's wording.
        /// </summary>
        public string Instructions { get; private set; }      // initialize.instructions
        /// <summary>
        /// Each of the four profiles gives a different tool name, and each pairs it with its own
        /// description in InstancesToolDescription.
        /// </summary>
        public string InstancesToolName { get; private set; } // "list_revit_instances"
        public string InstancesToolDescription { get; private set; }
        /// <summary>
        /// These are full sentences ending in a period, unlike StartConnectorHint below, whose
        /// values start in lowercase ("open one ...") with no final period.
        /// </summary>
        public string OfflineHint { get; private set; }       // shown when the connector is not reachable
        public string StartConnectorHint { get; private set; }// what `instance set` says when nothing is running
        /// <summary>
        /// Every PoolHint names the a/b/c entries, which are the results of PoolServerName for
        /// those slots, and OwnsServerKey accepts each of them.
        /// </summary>
        public string PoolHint { get; private set; }
        /// <summary>
        /// Each profile's text sends the user to an Activate action inside that host, so it varies
        /// with the host and not with the server name.
        /// </summary>
        public string NotActivatedHint { get; private set; }

        // What a tool handler returns when no document is open. Every marker
        // in the list means the same thing: nothing is open.
        public IList<string> NoDocumentMarkers { get; private set; }

        // The wording of the instance census.
        public CensusText Census { get; private set; }

        /// <summary>
        /// The constructor is private and empty. Every property is filled by an object initializer
        /// inside this class, and a property that an initializer leaves out stays null, or 0 for
        /// DefaultPort.
        /// </summary>
        private ConnectorProfile()
        {
        }

        // -------- Pure decisions -------------------------------------------

        // Is this the server name or one of its pool entries? ("velmetix-pilot",
        // "velmetix-pilot-a" / "velmetix-cad", "velmetix-cad-b")
        public bool OwnsServerKey(string key)
        {
            // Null or empty keys are rejected before the prefix test. Because string equality and
            // null + "-" do not throw, the method never throws, even if ServerName were null.
            if (string.IsNullOrEmpty(key)) return false;
            // The match is ordinal, so it is case-sensitive, and the "-" must follow the name. For
            // Revit, "velmetix-pilot-a" matches, and so does "velmetix-pilot-bridge" (its own
            // BridgeServerName). "velmetix-pilotx" and "Velmetix-Pilot" do not match.
            return key == ServerName
                || key.StartsWith(ServerName + "-", System.StringComparison.Ordinal);
        }

        // A copy of this profile under a different MCP server name.
        public ConnectorProfile WithServerName(string serverName)
        {
            // For a null or empty name, or the unchanged name, this returns the same instance
            // rather than a copy, so Cad.WithServerName(Cad.ServerName) is Cad itself.
            if (string.IsNullOrEmpty(serverName) || serverName == ServerName) return this;
            // Every other property is copied by reference, so the copy shares NoDocumentMarkers
            // and Census with its source. BridgeServerName is kept as it was. A Cad copy named
            // Cad.ServerName + "-a" therefore no longer has equal names, and its OwnsServerKey
            // accepts that new name and its own "-" entries but rejects Cad's original ServerName.
            // A property added to the class must also be added here, or the copy leaves it null.
            return new ConnectorProfile
            {
                Id = Id, ServerName = serverName, BridgeServerName = BridgeServerName,
                ProductName = ProductName, HostName = HostName, HostShortName = HostShortName,
                DefaultPort = DefaultPort, UrlVariable = UrlVariable,
                SelectorVariable = SelectorVariable, ConfigFolderName = ConfigFolderName,
                DocumentWord = DocumentWord, DocumentWordPlural = DocumentWordPlural,
                Instructions = Instructions, InstancesToolName = InstancesToolName,
                InstancesToolDescription = InstancesToolDescription, OfflineHint = OfflineHint,
                StartConnectorHint = StartConnectorHint, PoolHint = PoolHint,
                NotActivatedHint = NotActivatedHint,
                NoDocumentMarkers = NoDocumentMarkers, Census = Census,
            };
        }

        // ==================================================================
        // The profiles that exist.
        // ==================================================================

        public static readonly ConnectorProfile Revit = new ConnectorProfile
        {
            Id = "pilot",
            ServerName = "velmetix-pilot",
            BridgeServerName = "velmetix-pilot-bridge",
            ProductName = "VELMETIX Pilot AI",
            HostName = "Revit",
            HostShortName = "Revit",
            DefaultPort = 7823,
            UrlVariable = "VELMETIX_PILOT_URL",
            SelectorVariable = "VELMETIX_PILOT_SELECTOR",
            ConfigFolderName = "Pilot",
            DocumentWord = "model",
            DocumentWordPlural = "models",
            Instructions =
                "VELMETIX Pilot AI bridge is connected. If Revit is closed, tool calls will return a hint to launch it. " +
                "The bridge will auto-reconnect once Revit is open and the Connector is started.",
            NoDocumentMarkers = new[] { "NO_ACTIVE_DOCUMENT" },
            Census = new CensusText
            {
                NothingRunning =
                    "No Revit window is currently running an VELMETIX Pilot connector. Ask the user to open " +
                    "Revit and start the Connector from the PelveRio ribbon; the bridge picks it up " +
                    "automatically within a few seconds.",
                Heading = "Revit windows with an VELMETIX Pilot connector:",
                IncludeVersionInLine = true,
                NoDocumentOpen = "no project open",
                CannotReport = "(older connector — cannot report its document)",
                TailAmbiguous =
                    "Your calls are going to a window with nothing open, and more than one other window " +
                    "has a project — the bridge will not guess between them. Ask the user which model they mean.",
                TailFollows =
                    "The bridge follows the model automatically: it uses the configured port when that " +
                    "window has a project open, and otherwise switches to the single window that does. " +
                    "It never guesses when two or more windows have projects open.",
            },
            InstancesToolName = "list_revit_instances",
            InstancesToolDescription =
                "Lists every running Revit window that has an VELMETIX Pilot connector, what project each has " +
                "open, and which one your tool calls are currently going to. Call this when a tool reports " +
                "no active document, when the user mentions having several Revit windows open, or before a " +
                "destructive change if you want to be certain which model you are about to modify. " +
                "Read-only and instant — it does not touch the model.",
            OfflineHint =
                "VELMETIX Pilot AI is not reachable. Please open Revit and start the Connector from the " +
                "PelveRio ribbon, then simply retry this call — the bridge reconnects automatically within " +
                "a few seconds. If Revit is already open with the Connector running, do NOT disconnect/" +
                "reconnect it; just wait a moment and retry.",
            StartConnectorHint = "open one and start the Connector from the PelveRio ribbon",
            PoolHint = "VELMETIX Pilot Settings -> Setup Guide (adds velmetix-pilot-a/b/c so each window is addressable)",
            NotActivatedHint =
                "VELMETIX Tools is not activated on this machine. In Revit, open the PelveRio ribbon and click " +
                "Activate (or About) to enter your license key.",
        };

        /// <summary>
        /// Census leaves IncludeVersionInLine unset, where Revit sets it to true, so this profile
        /// takes CensusText's default. ServerName and BridgeServerName are the same string here, so
        /// OwnsServerKey accepts BridgeServerName through the equality test rather than as a "-"
        /// entry.
        /// </summary>
        public static readonly ConnectorProfile Cad = new ConnectorProfile
        {
            Id = "cad",
            ServerName = "velmetix-cad",
            // AutoCAD has exactly one host, so the two names coincide.
            BridgeServerName = "velmetix-cad",
            ProductName = "VELMETIX CAD Pilot",
            HostName = "AutoCAD / Civil 3D",
            HostShortName = "AutoCAD",
            DefaultPort = 7900,
            UrlVariable = "VELMETIX_CAD_URL",
            SelectorVariable = "VELMETIX_CAD_SELECTOR",
            ConfigFolderName = "CadPilot",
            DocumentWord = "drawing",
            DocumentWordPlural = "drawings",
            Instructions =
                "VELMETIX CAD Pilot bridge is connected. If AutoCAD / Civil 3D is closed, tool calls return a hint " +
                "to open it; the bridge auto-reconnects once it is running (no Claude restart needed).",
            NoDocumentMarkers = new[] { "NO_ACTIVE_DOCUMENT" },
            Census = new CensusText
            {
                NothingRunning =
                    "No AutoCAD or Civil 3D window is currently running an VELMETIX CAD Pilot connector. Ask " +
                    "the user to open one and start the Connector (VELMETIX_CADCONNECT or the Pilot ribbon); " +
                    "the bridge picks it up automatically within a few seconds.",
                Heading = "AutoCAD / Civil 3D windows with an VELMETIX CAD Pilot connector:",
                NoDocumentOpen = "no drawing open",
                CannotReport = "(older connector — cannot report its drawing)",
                TailAmbiguous =
                    "Your calls are going to a window with nothing open, and more than one other window " +
                    "has a drawing — the bridge will not guess between them. Ask the user which drawing they mean.",
                TailFollows =
                    "The bridge follows the drawing automatically: it uses the configured port when that " +
                    "window has a drawing open, and otherwise switches to the single window that does. " +
                    "It never guesses when two or more windows have drawings open.",
            },
            InstancesToolName = "list_autocad_instances",
            InstancesToolDescription =
                "Lists every running AutoCAD / Civil 3D window that has an VELMETIX CAD Pilot connector, what " +
                "drawing each has open, and which one your tool calls are currently going to. Call this " +
                "when a tool reports no active document, when the user mentions having several drawings or " +
                "windows open, or before a destructive change if you want to be certain which drawing you " +
                "are about to modify. Read-only and instant — it does not touch the drawing.",
            OfflineHint =
                "VELMETIX CAD Pilot is not reachable. Open AutoCAD 2023+ / Civil 3D, make sure VELMETIX CAD Pilot is " +
                "running (VELMETIX_CADSTATUS), then simply retry — the bridge reconnects automatically within a " +
                "few seconds, no Claude restart needed. If the host is already open with the connector " +
                "running, do NOT toggle it off and on; just wait a moment and retry.",
            StartConnectorHint = "open one and start the Connector (VELMETIX_CADCONNECT or the Pilot ribbon)",
            PoolHint = "VELMETIX CAD Pilot Settings > Setup Guide (adds velmetix-cad-a/b/c so each window is addressable)",
            NotActivatedHint =
                "VELMETIX Tools is not activated on this machine. In AutoCAD/Civil 3D, open the VELMETIX Tools ribbon " +
                "and click Activate (or run the VELMETIX_ABOUT command) to enter your license key.",
        };

        /// <summary>
        /// This is the only profile with two NoDocumentMarkers. Since either string means no model
        /// is open, a check against a tool reply must test every entry, not just the first.
        /// </summary>
        public static readonly ConnectorProfile Navis = new ConnectorProfile
        {
            Id = "navis",
            ServerName = "velmetix-navis",
            // One host, one name - as AutoCAD's "velmetix-cad".
            BridgeServerName = "velmetix-navis",
            ProductName = "VELMETIX Navis Pilot",
            HostName = "Navisworks",
            HostShortName = "Navisworks",
            DefaultPort = 7950,
            UrlVariable = "VELMETIX_NAVIS_URL",
            SelectorVariable = "VELMETIX_NAVIS_SELECTOR",
            ConfigFolderName = "NavisPilot",
            DocumentWord = "model",
            DocumentWordPlural = "models",
            Instructions =
                "VELMETIX Navis Pilot bridge is connected. If Navisworks is closed, tool calls return a hint to " +
                "open it; the bridge auto-reconnects once it is running (no Claude restart needed).",
            // Two markers; both mean "no model open".
            NoDocumentMarkers = new[] { "NO_ACTIVE_DOCUMENT", "NO_MODEL_OPEN" },
            Census = new CensusText
            {
                NothingRunning =
                    "No Navisworks window is currently running an VELMETIX Navis Pilot connector. Ask the user " +
                    "to open one and start the connector from the VELMETIX Tools ribbon tab (Connector); the " +
                    "bridge picks it up automatically within a few seconds.",
                Heading = "Navisworks windows with an VELMETIX Navis Pilot connector:",
                NoDocumentOpen = "no model open",
                CannotReport = "(older connector — cannot report its model)",
                TailAmbiguous =
                    "Your calls are going to a window with nothing open, and more than one other window " +
                    "has a model — the bridge will not guess between them. Ask the user which model they mean.",
                TailFollows =
                    "The bridge follows the model automatically: it uses the configured port when that " +
                    "window has a model open, and otherwise switches to the single window that does. " +
                    "It never guesses when two or more windows have models open.",
            },
            InstancesToolName = "list_navisworks_instances",
            InstancesToolDescription =
                "Lists every running Navisworks window that has an VELMETIX Navis Pilot connector, what model " +
                "each has open, and which one your tool calls are currently going to. Call this when a " +
                "tool reports no active document, when the user mentions having several models or windows " +
                "open, or before a destructive change if you want to be certain which model you are about " +
                "to modify. Read-only and instant — it does not touch the model.",
            OfflineHint =
                "VELMETIX Navis Pilot is not reachable. Open Navisworks (Manage or Simulate, 2023 or newer) and " +
                "make sure the connector is running, then simply retry — the bridge reconnects " +
                "automatically within a few seconds, no Claude restart needed. If Navisworks is already " +
                "open with the connector running, do NOT toggle it off and on; just wait a moment and retry.",
            StartConnectorHint = "open one and start the connector from the VELMETIX Tools ribbon",
            PoolHint = "VELMETIX Navis Pilot Settings > Setup Guide (adds velmetix-navis-a/b/c so each window is addressable)",
            NotActivatedHint =
                "VELMETIX Tools is not activated on this machine. In Navisworks, open the VELMETIX Tools ribbon and " +
                "click Activate (or About) to enter your license key.",
        };

        /// <summary>
        /// The four DefaultPort values (7823, 7900, 7950, 8000) are all different, and so are the
        /// ServerName, ConfigFolderName and variable names. A new profile needs values distinct
        /// from all four, and its ServerName must not start with another profile's ServerName plus
        /// "-". For example, Cad.ServerName + "-lt" would also be accepted by Cad.OwnsServerKey.
        /// </summary>
        public static readonly ConnectorProfile Inventor = new ConnectorProfile
        {
            Id = "inventor",
            ServerName = "velmetix-inventor",
            // One host, one name - the AutoCAD / Navisworks resolution.
            BridgeServerName = "velmetix-inventor",
            ProductName = "VELMETIX Inventor Pilot",
            HostName = "Autodesk Inventor",
            HostShortName = "Inventor",
            // Clear of Revit (7823), CAD (7900) and Navis (7950).
            DefaultPort = 8000,
            UrlVariable = "VELMETIX_INVENTOR_URL",
            SelectorVariable = "VELMETIX_INVENTOR_SELECTOR",
            ConfigFolderName = "InventorPilot",
            DocumentWord = "document",
            DocumentWordPlural = "documents",
            Instructions =
                "VELMETIX Inventor Pilot bridge is connected. If Inventor is closed, tool calls return a hint to open " +
                "it; the bridge auto-reconnects once it is running (no Claude restart needed).",
            NoDocumentMarkers = new[] { "NO_ACTIVE_DOCUMENT" },
            Census = new CensusText
            {
                NothingRunning =
                    "No Inventor window is currently running an VELMETIX Inventor Pilot connector. Ask the user " +
                    "to open one and start the connector from the VELMETIX Tools ribbon tab (Connector); the " +
                    "bridge picks it up automatically within a few seconds.",
                Heading = "Inventor windows with an VELMETIX Inventor Pilot connector:",
                NoDocumentOpen = "no document open",
                CannotReport = "(older connector — cannot report its model)",
                TailAmbiguous =
                    "Your calls are going to a window with nothing open, and more than one other window " +
                    "has a model — the bridge will not guess between them. Ask the user which document they mean.",
                TailFollows =
                    "The bridge follows the model automatically: it uses the configured port when that " +
                    "window has a model open, and otherwise switches to the single window that does. " +
                    "It never guesses when two or more windows have models open.",
            },
            InstancesToolName = "list_inventor_instances",
            InstancesToolDescription =
                "Lists every running Inventor window that has an VELMETIX Inventor Pilot connector, what model " +
                "each has open, and which one your tool calls are currently going to. Call this when a " +
                "tool reports no active document, when the user mentions having several models or windows " +
                "open, or before a destructive change if you want to be certain which document you are " +
                "about to modify. Read-only and instant — it does not touch the model.",
            OfflineHint =
                "VELMETIX Inventor Pilot is not reachable. Open Autodesk Inventor — the connector starts with it " +
                "— then simply retry; the bridge reconnects automatically within a few seconds, no Claude " +
                "restart needed. If Inventor is already open with the connector running, do NOT toggle it " +
                "off and on; just wait a moment and retry.",
            StartConnectorHint = "open one — the connector starts with Inventor",
            PoolHint = "VELMETIX Inventor Pilot Settings > Setup Guide (adds velmetix-inventor-a/b/c so each window is addressable)",
            NotActivatedHint =
                "VELMETIX Tools is not activated on this machine. In Inventor, open the VELMETIX Tools ribbon and click " +
                "Activate (or About) to enter your license key.",
        };

        // Every profile the bridge can serve.
        public static IEnumerable<ConnectorProfile> All
        {
            // A new array is built on every read, so callers cannot change the set. The order
            // Revit, Cad, Navis, Inventor is the order in which ById searches.
            get { return new[] { Revit, Cad, Navis, Inventor }; }
        }

        public static ConnectorProfile ById(string id)
        {
            // Null or empty gives null. A whitespace-only id passes this check but trims to "",
            // which matches no Id, so it also gives null.
            if (string.IsNullOrEmpty(id)) return null;
            // The argument is trimmed and case is ignored, so " Cad " and "CAD" both find Cad. The
            // stored Ids are compared as they are, and all four are lowercase with no spaces.
            foreach (var p in All)
                if (System.String.Equals(p.Id, id.Trim(), System.StringComparison.OrdinalIgnoreCase))
                    return p;
            // An unknown id returns null rather than throwing, so callers must check the result.
            return null;
        }

        // ==================================================================
        // Derived paths - one definition, computed from the folder name.
        // ==================================================================

        public string ConfigDir
        {
            // Every derived path below reads this property, so ToolsCachePath, InstancesDir and
            // BridgeLogPath also pick up environment changes on each read. Nothing here creates
            // the folder.
            get
            {
                // Read on every access, so a change to the environment is seen on the next read.
                // With LOCALAPPDATA set, Cad gives "<LOCALAPPDATA>\PelveRio\CadPilot".
                string appData = System.Environment.GetEnvironmentVariable("LOCALAPPDATA");
                // Without LOCALAPPDATA the folder is rebuilt from USERPROFILE. If both are unset,
                // Path.Combine drops the empty first part and the result is the relative path
                // "AppData\Local\PelveRio\<folder>".
                if (string.IsNullOrEmpty(appData))
                    appData = Path.Combine(
                        System.Environment.GetEnvironmentVariable("USERPROFILE") ?? "",
                        "AppData", "Local");
                // The shared PelveRio folder holds one subfolder per profile. The four
                // ConfigFolderName values differ, so no two profiles share a cache, log or
                // instances folder, but a copy from WithServerName keeps its source's folder.
                return Path.Combine(appData, "PelveRio", ConfigFolderName);
            }
        }

        /// <summary>
        /// Path.Combine only builds the string, so the file may not exist yet.
        /// </summary>
        public string ToolsCachePath { get { return Path.Combine(ConfigDir, "tools-cache.json"); } }
        /// <summary>
        /// This is a folder, not a file. For Cad it ends in CadPilot\instances.
        /// </summary>
        public string InstancesDir { get { return Path.Combine(ConfigDir, "instances"); } }
        public string BridgeLogPath { get { return Path.Combine(ConfigDir, "bridge.log"); } }

        /// <summary>
        /// The address is built from DefaultPort alone and ends in a slash. Inventor's 8000 gives
        /// port 8000 on localhost, and the other three profiles each get their own port the same
        /// way.
        /// </summary>
        public string DefaultUrl { get { return "http://localhost:" + DefaultPort + "/"; } }

        /// <summary>
        /// PoolServerName("a") on Revit gives "velmetix-pilot-a", which OwnsServerKey accepts. The
        /// slot is not checked, so an empty slot yields "velmetix-pilot-".
        /// </summary>
        public string PoolServerName(string slot) { return ServerName + "-" + slot; }
    }
}
