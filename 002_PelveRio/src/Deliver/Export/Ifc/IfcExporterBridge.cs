/*
 * Finds Revit's IFC export configuration types at run time through reflection, then uses them to
 * list, read, edit, import, delete and persist named IFC export setups and to turn a setup into
 * IFCExportOptions. Type discovery runs lazily once and keeps the two resolved types and a
 * diagnostic log in static fields. Members that use those types check IsAvailable first, directly
 * or through GetMap. A configurations map is built for each Document from built-in setups, saved
 * setups and JSON found in DataStorage elements, and is cached against that Document instance.
 * Import, update and delete change only that cached map, and the Persist methods write it back to
 * the project inside transactions. Passing a different Document rebuilds the map and drops any
 * unsaved edits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace PelveRio.Deliver.Export.Ifc
{
    /// <summary>
    /// Late-bound access to Revit's IFC export configuration map. Used to discover the named
    /// setups saved in the project and to build IFCExportOptions from them.
    /// </summary>
    internal static class IfcExporterBridge
    {
        private const string AsmName = "IFCExporterUIOverride";
        private const string TypeMap = "BIM.IFC.Export.UI.IFCExportConfigurationsMap";
        private const string TypeCfg = "BIM.IFC.Export.UI.IFCExportConfiguration";

        /// <summary>
        /// True once a probe has run, whether or not it found the types. It stops later calls from
        /// probing again until Reprobe resets it.
        /// </summary>
        private static bool _probed;
        /// <summary>
        /// Result of the last probe. It is true only when both the map type and the configuration
        /// type were resolved.
        /// </summary>
        private static bool _available;
        /// <summary>
        /// The resolved configurations-map type. Every later reflection lookup of map members
        /// (AddOrReplace, HasName, Remove, UpdateSavedConfigurations and others) is made against
        /// it.
        /// </summary>
        private static Type _tMap;
        /// <summary>
        /// The resolved configuration type. It is instantiated for imports and DataStorage
        /// payloads, and searched for Clone, UpdateOptions and the serialisation methods.
        /// </summary>
        private static Type _tCfg;

        // Cached map per document, so it isn't rebuilt on every list refresh.
        private static object _cachedMap;
        /// <summary>
        /// The Document the cached map was built for. It is compared by reference, so the cache
        /// serves only that exact instance and only one Document at a time.
        /// </summary>
        private static Autodesk.Revit.DB.Document _cachedMapDoc;

        /// <summary>
        /// Reading the property triggers type discovery on first use, so the first caller pays for
        /// the assembly scan and any disk loads.
        /// </summary>
        public static bool IsAvailable
        {
            get { EnsureProbed(); return _available; }
        }

        /// <summary>
        /// Guards probing, Reprobe, the diagnostic join and map construction. Both probe entry
        /// points and GetMap take it before changing the shared static state.
        /// </summary>
        private static readonly object _gate = new();
        /// <summary>
        /// Running log of probe, load and persistence outcomes. Entries accumulate across calls and
        /// are cleared only by Reprobe.
        /// </summary>
        private static readonly List<string> _diag = new();

        /// <summary>
        /// Forces a probe first so the log always includes the discovery messages, then joins the
        /// entries one per line under the lock.
        /// </summary>
        public static string DiagnosticInfo
        {
            get
            {
                EnsureProbed();
                lock (_gate) return string.Join(Environment.NewLine, _diag);
            }
        }

        /// <summary>
        /// Re-walks the loaded assemblies for the IFC export types and clears the cached map.
        /// </summary>
        public static void Reprobe()
        {
            // Everything is reset under the same lock the probe uses, so a concurrent probe cannot
            // see half-cleared types. The cached map is dropped too, because it was built from the
            // previous types.
            lock (_gate)
            {
                _probed = false;
                _available = false;
                _tMap = null;
                _tCfg = null;
                _diag.Clear();
                _cachedMap = null;
                _cachedMapDoc = null;
                // Probes again at once rather than waiting for the next IsAvailable read, so the
                // log is repopulated by the time Reprobe returns.
                EnsureProbedNoLock();
            }
        }

        // ============================================================
        // Type discovery
        // ============================================================

        private static void EnsureProbed()
        {
            // Unlocked fast path for the common already-probed case. The locked call re-checks the
            // flag, so only one thread runs the probe.
            if (_probed) return;
            lock (_gate) EnsureProbedNoLock();
        }

        private static void EnsureProbedNoLock()
        {
            if (_probed) return;
            // Marked done before the work starts, so a probe that throws or finds nothing is not
            // retried on every access. Only Reprobe runs it again.
            _probed = true;

            // Four steps run in order: direct lookup, a scan of loaded IFC assemblies, loading
            // known dll files from disk, and a second scan to pick up types from the dlls just
            // loaded. Each later step runs only while a type is still missing.
            try
            {
                // 1) Direct lookup — works if IFCExporterUIOverride is already loaded.
                _tMap = Type.GetType("BIM.IFC.Export.UI.IFCExportConfigurationsMap, IFCExporterUIOverride", false);
                _tCfg = Type.GetType("BIM.IFC.Export.UI.IFCExportConfiguration, IFCExporterUIOverride", false);
                // The direct lookup counts only when both names resolve. If only one does, the
                // scans below keep it and search for the other.
                if (_tMap != null && _tCfg != null)
                {
                    _diag.Add("Resolved via Type.GetType in IFCExporterUIOverride.");
                }

                // 2) Walk loaded assemblies whose name contains "IFC".
                if (_tMap == null || _tCfg == null) ScanLoadedAssemblies();

                // 3) Pre-load from known install paths.
                if (_tMap == null || _tCfg == null) LoadFromKnownDiskPaths();

                // 4) Final scan after disk loads.
                if (_tMap == null || _tCfg == null) ScanLoadedAssemblies();

                // Availability needs both types. A map type without a configuration type, or the
                // reverse, leaves the bridge unavailable and logs which one is missing.
                _available = _tMap != null && _tCfg != null;
                if (!_available)
                {
                    if (_tMap == null) _diag.Add("IFCExportConfigurationsMap not found in any loaded IFC assembly (Revit ver may need File ▸ Export ▸ IFC opened once).");
                    if (_tCfg == null) _diag.Add("IFCExportConfiguration not found in any loaded IFC assembly.");
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception during the steps leaves IsAvailable false. Any types
                // already assigned stay in the fields but go unused while the bridge is
                // unavailable.
                _diag.Add("Probe threw: " + ex.Message);
                _available = false;
            }
        }

        private static void ScanLoadedAssemblies()
        {
            try
            {
                // Only assemblies whose simple name contains "IFC" in any letter case are
                // searched, e.g. Revit.IFC.Export or IFCExporterUIOverride. Others are never
                // opened.
                var ifcAsms = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => (a.GetName().Name ?? "").IndexOf("IFC", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                if (ifcAsms.Count > 0)
                    _diag.Add($"Scanning {ifcAsms.Count} IFC assembly/ies: " +
                              string.Join(", ", ifcAsms.Select(a => a.GetName().Name ?? "")));

                foreach (var asm in ifcAsms)
                {
                    Type[] types;
                    // A ReflectionTypeLoadException still carries the types that did load. Those
                    // are kept with the null slots removed, so a partly loadable assembly can
                    // still supply the classes. Any other failure skips the assembly.
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException rtle)
                    {
                        types = (rtle.Types ?? Array.Empty<Type>()).Where(t => t != null).ToArray()!;
                    }
                    catch { continue; }

                    // Matching uses the simple type name only. The first type named
                    // IFCExportConfigurationsMap in scan order wins regardless of namespace, and
                    // the two types may come from different assemblies.
                    if (_tMap == null)
                        _tMap = types.FirstOrDefault(t => t != null && t.Name == "IFCExportConfigurationsMap");
                    if (_tCfg == null)
                        _tCfg = types.FirstOrDefault(t => t != null && t.Name == "IFCExportConfiguration");

                    // Stops at the first assembly that completes the pair and logs that assembly's
                    // name.
                    if (_tMap != null && _tCfg != null)
                    {
                        _diag.Add("Configuration types resolved from " + asm.GetName().Name + ".");
                        return;
                    }
                }
            }
            catch (Exception ex) { _diag.Add("Scan threw: " + ex.Message); }
        }

        private static void LoadFromKnownDiskPaths()
        {
            // File names tried in each probe directory. Loading them only makes their types
            // visible to the follow-up scan; nothing is resolved here directly.
            var asmNames = new[] {
                "IFCExporterUIOverride.dll",
                "Revit.IFC.UI.dll",
                "Revit.IFC.Export.dll",
                "Revit.IFC.Common.dll",
            };

            int scanned = 0;
            // Directories are produced lazily, so a missing root costs only an existence check. A
            // dll present in several directories gets a LoadFrom attempt for every copy found.
            foreach (var dir in EnumerateProbeDirectories())
            {
                foreach (var name in asmNames)
                {
                    var path = Path.Combine(dir, name);
                    if (!File.Exists(path)) continue;
                    scanned++;
                    try
                    {
                        // A load failure is logged and the loop moves on, so one bad copy does not
                        // stop later files and directories from being tried.
                        Assembly.LoadFrom(path);
                        _diag.Add("Loaded " + name + " from " + path);
                    }
                    catch (Exception ex)
                    {
                        _diag.Add($"LoadFrom({name}) failed at {path}: {ex.Message}");
                    }
                }
            }
            // scanned counts files that existed, not successful loads. Zero means no candidate
            // file was found in any directory.
            if (scanned == 0) _diag.Add("No IFC dlls found on standard probe paths.");
        }

        private static IEnumerable<string> EnumerateProbeDirectories()
        {
            // Yields candidate directories in a fixed order: IFC plug-in bundles under
            // ProgramData, each Revit install's AddIns under Program Files, the per-machine and
            // per-user Addins year folders, then the folder RevitAPI was loaded from. Within each
            // Revit folder, the IFC-named subfolders come before the folder itself.
            string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string ad = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            // Autodesk Application Plugins bundles
            foreach (var d in SafeBundleSubdirs(Path.Combine(pd, "Autodesk", "ApplicationPlugins"), "*IFC*.bundle"))
                yield return d;

            // <ProgramFiles>\Autodesk\Revit YYYY\AddIns
            foreach (var rev in SafeDirs(Path.Combine(pf, "Autodesk"), "Revit *"))
            {
                // Revit install folders without an AddIns subfolder are skipped entirely.
                var addins = Path.Combine(rev, "AddIns");
                if (!Directory.Exists(addins)) continue;
                foreach (var d in SafeDirs(addins, "*IFC*")) yield return d;
                yield return addins;
            }

            // ProgramData\Autodesk\Revit\Addins\<year>\IFC* (per-machine installs)
            foreach (var rev in SafeDirs(Path.Combine(pd, "Autodesk", "Revit", "Addins"), "*"))
            {
                // Each child of the per-machine Addins root contributes its IFC-named subfolders
                // and then itself, so dlls sitting directly in a year folder are also found.
                foreach (var d in SafeDirs(rev, "*IFC*")) yield return d;
                yield return rev;
            }

            // AppData\Roaming\Autodesk\Revit\Addins (per-user installs)
            foreach (var rev in SafeDirs(Path.Combine(ad, "Autodesk", "Revit", "Addins"), "*"))
            {
                // Same pattern for the per-user Addins root under roaming application data.
                foreach (var d in SafeDirs(rev, "*IFC*")) yield return d;
                yield return rev;
            }

            // RevitAPI's own folder and its AddIns subfolder
            var revitDirPath = SafeGetRevitApiDir();
            // Covers the running Revit's own install even when it is not under the standard
            // Program Files path. Its AddIns folder contributes only its IFC-named subfolders, not
            // itself.
            if (!string.IsNullOrEmpty(revitDirPath))
            {
                yield return revitDirPath;
                var addins = Path.Combine(revitDirPath, "AddIns");
                if (Directory.Exists(addins))
                    foreach (var d in SafeDirs(addins, "*IFC*")) yield return d;
            }
        }

        private static IEnumerable<string> SafeBundleSubdirs(string root, string bundlePattern)
        {
            // For each bundle matching the pattern, yields its Contents folder and that folder's
            // direct subfolders, or the bundle root when there is no Contents folder. A missing or
            // unreadable root yields nothing.
            if (!Directory.Exists(root)) yield break;
            string[] bundles;
            try { bundles = Directory.GetDirectories(root, bundlePattern); } catch { yield break; }
            foreach (var bundle in bundles)
            {
                var contents = Path.Combine(bundle, "Contents");
                if (Directory.Exists(contents))
                {
                    yield return contents;
                    foreach (var sub in SafeDirs(contents, "*")) yield return sub;
                }
                else yield return bundle;
            }
        }

        /// <summary>
        /// Returns the immediate child directories of root that match pattern. A missing root or an
        /// enumeration error gives an empty sequence instead of throwing, so the probe walk never
        /// aborts on a bad path.
        /// </summary>
        private static IEnumerable<string> SafeDirs(string root, string pattern)
        {
            if (!Directory.Exists(root)) yield break;
            string[] subs;
            try { subs = Directory.GetDirectories(root, pattern); } catch { yield break; }
            foreach (var s in subs) yield return s;
        }

        /// <summary>
        /// Returns the directory of the loaded RevitAPI assembly. It returns null when that
        /// assembly is not loaded, has no file location, or the lookup throws.
        /// </summary>
        private static string? SafeGetRevitApiDir()
        {
            try
            {
                var revitApi = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "RevitAPI", StringComparison.OrdinalIgnoreCase));
                if (revitApi != null && !string.IsNullOrEmpty(revitApi.Location))
                    return Path.GetDirectoryName(revitApi.Location);
            }
            catch { }
            return null;
        }

        // ============================================================
        // Map handling
        // ============================================================

        /// <summary>Builds + caches an IFCExportConfigurationsMap. Returns null if unavailable.</summary>
        private static object? GetMap(Autodesk.Revit.DB.Document doc)
        {
            // Returns null when the types are unavailable. Otherwise it returns the map for doc,
            // built on first request and reused while the same Document instance is passed.
            if (!IsAvailable) return null;
            // Unlocked check for the cached case. The locked re-check below keeps two threads from
            // building two maps for the same document.
            if (_cachedMap != null && ReferenceEquals(_cachedMapDoc, doc)) return _cachedMap;

            lock (_gate)
            {
                if (_cachedMap != null && ReferenceEquals(_cachedMapDoc, doc)) return _cachedMap;

                try
                {
                    // Creates a fresh instance through the public parameterless constructor.
                    // Asking for a different document replaces the previously cached map, and any
                    // unsaved edits held in it are lost.
                    var map = Activator.CreateInstance(_tMap!);

                    // Built-in setups.
                    var add2024 = _tMap!.GetMethod("AddBuiltInConfigurations", BindingFlags.Instance | BindingFlags.Public);
                    // The built-in setups are added first, so saved setups loaded next are layered
                    // on top. When the method is not found, the map simply has no built-in
                    // entries.
                    add2024?.Invoke(map, null);

                    // Saved setups: public loader, per-schema private fallback, plus DataStorage scan.
                    LoadSavedConfigurations(doc, map);

                    // The map is cached only after loading succeeds, so a failed build leaves no
                    // half-filled map behind.
                    _cachedMap = map;
                    _cachedMapDoc = doc;
                    _diag.Add($"Map populated — {EnumerateConfigs(map).Count()} entries.");
                    return _cachedMap;
                }
                catch (Exception ex)
                {
                    // Reflection wraps errors thrown inside invoked members in
                    // TargetInvocationException, so the inner exception is logged when present.
                    // The cache is then cleared and callers receive null.
                    var inner = ex.InnerException ?? ex;
                    _diag.Add("GetMap failed: " + inner.GetType().Name + " — " + inner.Message);
                    _cachedMap = null;
                    _cachedMapDoc = null;
                    return null;
                }
            }
        }

        /// <summary>
        /// Layered saved-config loader: try the public AddSavedConfigurations, fall back to per-schema
        /// private enumeration, then always scan the project's DataStorage elements.
        /// </summary>
        private static void LoadSavedConfigurations(Autodesk.Revit.DB.Document doc, object map)
        {
            // A null document adds no saved setups.
            if (doc is null) return;

            // First: the public parameterless method, else the Document overload.
            bool layer1Ok = TryAddSavedConfigurationsPublic(map);
            int loaded = 0;
            // The private per-schema loader runs only when no public AddSavedConfigurations
            // overload could be called, so the two layers do not both add the same setups.
            if (!layer1Ok) loaded = LoadSavedConfigsViaPrivateMethod(map);

            // Always walk the ExtensibleStorage layer too, for setups the earlier loaders missed.
            int walked = LoadSavedConfigsFromDataStorages(doc, map);

            // One log line per build summarises the layers. layer1 is true or false; the other two
            // values are counts of AddOrReplace calls.
            _diag.Add($"Saved configs: layer1={layer1Ok}, viaSchemaPrivate={loaded}, viaDataStorage={walked}");
        }

        /// <summary>AddSavedConfigurations() public method — parameterless first, then the Document overload.</summary>
        private static bool TryAddSavedConfigurationsPublic(object map)
        {
            try
            {
                // Type.EmptyTypes forces an exact match on the zero-parameter overload, so the
                // Document overload is not picked up by accident. Whichever overload is found
                // first is invoked and reported as success.
                var zeroArg = _tMap!.GetMethod("AddSavedConfigurations",
                    BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (zeroArg != null)
                {
                    zeroArg.Invoke(map, null);
                    _diag.Add("AddSavedConfigurations() succeeded.");
                    return true;
                }

                var docArg = _tMap!.GetMethod("AddSavedConfigurations",
                    BindingFlags.Instance | BindingFlags.Public, null,
                    new[] { typeof(Autodesk.Revit.DB.Document) }, null);
                if (docArg != null)
                {
                    // The Document overload is called with null as its argument.
                    docArg.Invoke(map, new object?[] { null });
                    _diag.Add("AddSavedConfigurations(Document) succeeded.");
                    return true;
                }
            }
            catch (Exception e)
            {
                // A throw from either overload ends this layer with false, which lets the
                // per-schema fallback run.
                var inner = e.InnerException ?? e;
                _diag.Add($"AddSavedConfigurations threw {inner.GetType().Name} — falling back.");
            }
            return false;
        }

        /// <summary>Private Schema fields + per-schema GetSavedConfigurations + AddOrReplace.</summary>
        private static int LoadSavedConfigsViaPrivateMethod(object map)
        {
            int loaded = 0;
            try
            {
                // Reads every private instance field whose type is named Schema. Each one is
                // handed to the private GetSavedConfigurations, and whatever enumerable comes back
                // is fed through AddOrReplace.
                var schemaFields = _tMap!.GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(f => f.FieldType.Name == "Schema")
                    .ToList();

                // GetMethod by name alone throws AmbiguousMatchException when several overloads
                // exist. The outer handler catches it and the layer reports 0.
                var getSaved = _tMap.GetMethod("GetSavedConfigurations",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                var addOrReplace = _tMap.GetMethod("AddOrReplace", BindingFlags.Instance | BindingFlags.Public);

                // Both methods are required; without either one, the layer adds nothing.
                if (getSaved == null || addOrReplace == null) return 0;

                foreach (var sf in schemaFields)
                {
                    try
                    {
                        var schema = sf.GetValue(map);
                        if (schema is null) continue;
                        // A null schema field or a non-enumerable result skips that field. An
                        // exception from one field is logged, and the next field is still tried.
                        if (getSaved.Invoke(map, new object[] { schema }) is not IEnumerable saved) continue;

                        foreach (var cfg in saved)
                        {
                            if (cfg is null) continue;
                            // loaded counts every AddOrReplace call, including ones for a name
                            // already in the map. Null items are skipped.
                            addOrReplace.Invoke(map, new[] { cfg });
                            loaded++;
                        }
                    }
                    catch (Exception e)
                    {
                        var inner = e.InnerException ?? e;
                        _diag.Add($"GetSavedConfigurations({sf.Name}) skipped: {inner.GetType().Name} — {inner.Message}");
                    }
                }
            }
            catch (Exception ex) { _diag.Add("Per-schema fallback failed: " + ex.Message); }
            return loaded;
        }

        /// <summary>
        /// Walk every DataStorage element in the project and pick up any IFC config JSON payloads
        /// we know how to deserialise. Each time one is found, AddOrReplace puts it into the map
        /// (skipping if a same-named entry already exists — an earlier loader may have loaded
        /// it through a different path).
        /// </summary>
        private static int LoadSavedConfigsFromDataStorages(Autodesk.Revit.DB.Document doc, object map)
        {
            // Returns the number of configurations added from DataStorage. Exceptions for a single
            // field are logged and the scan continues. An exception outside the per-field handler
            // ends the scan and returns the count reached so far.
            int added = 0;
            if (doc is null) return 0;

            try
            {
                var addOrReplace = _tMap!.GetMethod("AddOrReplace", BindingFlags.Instance | BindingFlags.Public);
                if (addOrReplace == null) return 0;

                // HasName is optional. When it cannot be found, no name-based skipping happens and
                // every parsable payload goes through AddOrReplace.
                var hasName = _tMap.GetMethod("HasName", BindingFlags.Instance | BindingFlags.Public,
                    null, new[] { typeof(string) }, null);

                // Only schemas present in memory whose name contains IFCExportConfiguration in any
                // case are considered. With none, the document is not scanned at all.
                var schemas = Autodesk.Revit.DB.ExtensibleStorage.Schema.ListSchemas()
                    .Where(s => s != null && (s.SchemaName ?? "").IndexOf("IFCExportConfiguration", StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();

                if (schemas.Count == 0) return 0;

                // Every DataStorage element in the document is checked against every candidate
                // schema, so the cost grows with storages times schemas times string fields.
                var dataStorages = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                    .OfClass(typeof(Autodesk.Revit.DB.ExtensibleStorage.DataStorage))
                    .Cast<Autodesk.Revit.DB.ExtensibleStorage.DataStorage>()
                    .ToList();

                foreach (var ds in dataStorages)
                {
                    foreach (var schema in schemas)
                    {
                        Autodesk.Revit.DB.ExtensibleStorage.Entity entity;
                        // If GetEntity throws or returns an invalid entity, that storage holds
                        // nothing for this schema.
                        try { entity = ds.GetEntity(schema); } catch { continue; }
                        if (entity is null || !entity.IsValid()) continue;

                        foreach (var field in schema.ListFields())
                        {
                            // Only string fields can carry JSON payloads, so fields of other types
                            // are ignored.
                            if (field.ValueType != typeof(string)) continue;
                            string payload;
                            try { payload = entity.Get<string>(field); } catch { continue; }
                            if (string.IsNullOrWhiteSpace(payload)) continue;

                            // Leading whitespace is trimmed, and the text must then start with an
                            // opening brace. Any other string, such as a plain name, is not
                            // treated as a setup.
                            payload = payload.TrimStart();
                            if (!payload.StartsWith("{")) continue;

                            try
                            {
                                var json = Newtonsoft.Json.Linq.JObject.Parse(payload);
                                var name = json["Name"]?.ToString();
                                // When the payload's top-level Name is already in the map, the
                                // entry loaded by an earlier layer is kept. A payload without a
                                // Name skips this check and is judged after population below.
                                if (!string.IsNullOrWhiteSpace(name) && hasName != null && (bool)hasName.Invoke(map, new[] { (object)name })!)
                                    continue; // already loaded by an earlier path

                                // A fresh configuration is filled property by property from the
                                // JSON. Any property the JSON omits keeps the type's constructor
                                // default.
                                var cfg = Activator.CreateInstance(_tCfg!);
                                PopulateConfigFromJson(json, cfg!);

                                var cfgName = ReadString(cfg!, "Name");
                                // After population, the Name property must be non-blank. For
                                // example, an object with "Name": "" is skipped; otherwise the
                                // configuration goes through AddOrReplace.
                                if (string.IsNullOrWhiteSpace(cfgName)) continue;

                                addOrReplace.Invoke(map, new[] { cfg });
                                added++;
                                _diag.Add($"DataStorage scan: loaded '{cfgName}' from {schema.SchemaName}");
                            }
                            catch (Exception ex) { _diag.Add($"DataStorage {ds.Id} JSON parse failed: {ex.Message}"); }
                        }
                    }
                }
            }
            catch (Exception ex) { _diag.Add("DataStorage scan failed: " + ex.Message); }

            return added;
        }

        /// <summary>Walk JSON properties and set matching CLR properties on the cfg instance.</summary>
        private static void PopulateConfigFromJson(Newtonsoft.Json.Linq.JObject json, object cfg)
        {
            // Property names are matched case-sensitively against the configuration type's public
            // properties. Read-only properties, unknown names and values ConvertJsonToken cannot
            // produce are skipped, and a failure on one property does not stop the rest.
            if (json is null || cfg is null) return;
            foreach (var prop in json.Properties())
            {
                try
                {
                    // GetProperty by name throws on ambiguous matches. The per-property catch
                    // below absorbs that, and only this property is skipped.
                    var pi = _tCfg!.GetProperty(prop.Name);
                    if (pi is null || !pi.CanWrite) continue;
                    var converted = ConvertJsonToken(prop.Value, pi.PropertyType);
                    if (converted is null) continue;
                    pi.SetValue(cfg, converted);
                }
                catch { }
            }
        }

        /// <summary>
        /// Coerce a JToken into the CLR type a config property expects. Handles enums from
        /// booleans, numeric strings (the underlying value) and names (case-insensitive).
        /// </summary>
        private static object? ConvertJsonToken(Newtonsoft.Json.Linq.JToken token, Type targetType)
        {
            // A missing token or a JSON null yields null, which callers treat as "leave the
            // property unset".
            if (token is null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null) return null;

            // Nullable<T> targets are converted as their underlying T, so a bool? property follows
            // the same rules as bool.
            var nullable = Nullable.GetUnderlyingType(targetType) ?? targetType;

            if (nullable.IsEnum)
            {
                // Booleans map to 1 / 0
                if (token.Type == Newtonsoft.Json.Linq.JTokenType.Boolean)
                {
                    // For example, true becomes the enum value 1 and false the value 0.
                    // Enum.ToObject accepts the number even when no member has that value.
                    int n = token.Value<bool>() ? 1 : 0;
                    try { return Enum.ToObject(nullable, n); } catch { return null; }
                }

                // Numbers map to the int storage of the enum
                var s = token.ToString();
                // A JSON number or numeric string such as "2" is taken as the underlying value.
                // Anything not parsable as int falls through to a case-insensitive name parse, and
                // an unknown name yields null.
                if (int.TryParse(s, out var num))
                {
                    try { return Enum.ToObject(nullable, num); } catch { return null; }
                }

                // Strings parse to enum names (case-insensitive)
                try { return Enum.Parse(nullable, s, ignoreCase: true); }
                catch { return null; }
            }

            // A string target gets the token's text. The numeric and bool targets use the token's
            // own conversion, which throws on incompatible text; the caller's per-property catch
            // absorbs that. Any other target type returns null and stays unset.
            if (nullable == typeof(string))   return token.ToString();
            if (nullable == typeof(bool))     return token.Value<bool>();
            if (nullable == typeof(int))      return token.Value<int>();
            if (nullable == typeof(long))     return token.Value<long>();
            if (nullable == typeof(double))   return token.Value<double>();
            // float is read as double first and then narrowed.
            if (nullable == typeof(float))    return (float)token.Value<double>();

            return null;
        }

        /// <summary>
        /// True for reference types and Nullable&lt;T&gt;, which are the types that can hold null.
        /// </summary>
        private static bool IsNullableOrRef(Type t) => !t.IsValueType
            || Nullable.GetUnderlyingType(t) != null;

        /// <summary>
        /// Enumerates the map through its public Values property. A missing property, a getter that
        /// throws, or a non-enumerable value yields nothing, and null entries are skipped.
        /// </summary>
        private static IEnumerable<object> EnumerateConfigs(object? map)
        {
            if (map is null) yield break;

            object? valuesObj;
            try
            {
                valuesObj = map.GetType().GetProperty("Values")?.GetValue(map);
            }
            catch { valuesObj = null; }

            if (valuesObj is not IEnumerable values) yield break;

            foreach (var cfg in values)
                if (cfg != null) yield return cfg;
        }

        /// <summary>
        /// Fetches a setup by exact name through the map's string indexer, building the map if
        /// needed. A blank name, a missing indexer or an indexer that throws returns null.
        /// </summary>
        private static object? LookupByName(Autodesk.Revit.DB.Document doc, string name)
        {
            var map = GetMap(doc);
            if (map is null || string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                var indexer = map.GetType().GetProperty("Item", new[] { typeof(string) });
                if (indexer is null) return null;
                return indexer.GetValue(map, new object[] { name });
            }
            catch { return null; }
        }

        // ============================================================
        // Public API
        // ============================================================

        public static List<string> ListSetupNames(Autodesk.Revit.DB.Document doc)
        {
            // Names come back in the map's Values order, with blank names dropped. An unavailable
            // bridge or a failed map build gives an empty list rather than null.
            var names = new List<string>();
            var map = GetMap(doc);
            if (map is null) return names;
            foreach (var cfg in EnumerateConfigs(map))
            {
                var name = ReadString(cfg, "Name");
                if (!string.IsNullOrWhiteSpace(name)) names.Add(name!);
            }
            return names;
        }

        /// <summary>Read every documented config property off the matched setup.</summary>
        public static IfcSetupModel? ReadModel(Autodesk.Revit.DB.Document doc, string setupName)
        {
            // Copies the live setup into a fresh IfcSetupModel. Returns null when the bridge is
            // unavailable, the name is blank, or no setup matches.
            if (!IsAvailable || string.IsNullOrWhiteSpace(setupName)) return null;
            var cfg = LookupByName(doc, setupName);
            if (cfg is null) return null;

            try
            {
                // Name is the caller's lookup key, not a value read back from the configuration.
                var m = new IfcSetupModel { Name = setupName };
                m.IsInSession = ReadBool(cfg, "IsInSession");
                m.IsBuiltIn   = ReadBool(cfg, "IsBuiltIn");

                // Enum-valued settings are read as names through ToString. A missing or blank
                // value keeps the model's own default instead of an empty string.
                m.IfcVersion      = NonEmpty(ReadEnumName(cfg, "IFCVersion"),       m.IfcVersion);
                m.FileType        = NonEmpty(ReadEnumName(cfg, "IFCFileType"),      m.FileType);
                // The stored phase id is turned into a phase name. A missing id reads as -1 and
                // becomes the default-phase label.
                m.ActivePhaseName = ResolvePhaseName(doc, ReadLong(cfg, "ActivePhaseId"));
                m.SpaceBoundaries = ReadInt(cfg, "SpaceBoundaries");
                m.SitePlacement   = NonEmpty(ReadEnumName(cfg, "SitePlacement"),    m.SitePlacement);
                m.SplitWallsAndColumns = ReadBool(cfg, "SplitWallsAndColumns");
                // Missing or non-bool values default to true here, unlike the plain ReadBool
                // calls, which default to false.
                m.IncludeSteelElements = ReadBoolOrDefault(cfg, "IncludeSteelElements", true);
                m.ExchangeRequirement  = NonEmpty(ReadEnumName(cfg, "ExchangeRequirement"), m.ExchangeRequirement);

                // A missing or null tessellation value becomes 0.5.
                m.TessellationLevelOfDetail   = ReadDouble(cfg, "TessellationLevelOfDetail", 0.5);
                m.ExportInternalRevitPropertySets = ReadBool(cfg, "ExportInternalRevitPropertySets");
                m.ExportIFCCommonPropertySets     = ReadBoolOrDefault(cfg, "ExportIFCCommonPropertySets", true);
                m.ExportBaseQuantities            = ReadBool(cfg, "ExportBaseQuantities");
                m.ExportMaterialPsets             = ReadBool(cfg, "ExportMaterialPsets");
                m.ExportSchedulesAsPsets          = ReadBool(cfg, "ExportSchedulesAsPsets");
                // A null or absent value reads as false.
                m.ExportSpecificSchedules         = ReadNullableBool(cfg, "ExportSpecificSchedules") ?? false;
                m.ExportUserDefinedPsets          = ReadBool(cfg, "ExportUserDefinedPsets");
                m.ExportUserDefinedPsetsFileName  = ReadString(cfg, "ExportUserDefinedPsetsFileName") ?? "";
                m.ExportUserDefinedParameterMapping     = ReadBool(cfg, "ExportUserDefinedParameterMapping");
                m.ExportUserDefinedParameterMappingFileName = ReadString(cfg, "ExportUserDefinedParameterMappingFileName") ?? "";
                m.UseTypePropertiesInInstancePSets = ReadBool(cfg, "UseTypePropertiesInInstacePSets");

                m.ExportLinkedFiles          = NonEmpty(ReadEnumName(cfg, "ExportLinkedFiles"), m.ExportLinkedFiles);
                m.Export2DElements           = ReadBool(cfg, "Export2DElements");
                m.VisibleElementsOfCurrentView = ReadBoolOrDefault(cfg, "VisibleElementsOfCurrentView", true);
                m.ExportRoomsInView          = ReadBool(cfg, "ExportRoomsInView");
                m.ExportPartsAsBuildingElements = ReadBool(cfg, "ExportPartsAsBuildingElements");
                m.ExportSolidModelRep        = ReadBool(cfg, "ExportSolidModelRep");
                m.UseActiveViewGeometry      = ReadBool(cfg, "UseActiveViewGeometry");

                m.UseFamilyAndTypeNameForReference = ReadBool(cfg, "UseFamilyAndTypeNameForReference");
                m.Use2DRoomBoundaryForVolume = ReadBool(cfg, "Use2DRoomBoundaryForVolume");
                m.IncludeSiteElevation       = ReadBool(cfg, "IncludeSiteElevation");
                m.StoreIFCGUID               = ReadBool(cfg, "StoreIFCGUID");
                m.ExportBoundingBox          = ReadBool(cfg, "ExportBoundingBox");
                m.UseOnlyTriangulation       = ReadBool(cfg, "UseOnlyTriangulation");
                m.UseTypeNameOnlyForIfcType  = ReadBool(cfg, "UseTypeNameOnlyForIfcType");
                m.UseVisibleRevitNameAsEntityName = ReadBool(cfg, "UseVisibleRevitNameAsEntityName");
                m.ExportHostAsSingleEntity   = ReadBool(cfg, "ExportHostAsSingleEntity");
                m.OwnerHistoryLastModified   = ReadBool(cfg, "OwnerHistoryLastModified");

                return m;
            }
            catch (Exception ex)
            {
                // Each individual read already absorbs its own errors. This handler catches
                // failures outside them and turns them into null.
                _diag.Add("ReadModel(" + setupName + ") threw: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Clones the matched live setup, applies <paramref name="model"/> on top, then asks
        /// Revit to map the cfg into an IFCExportOptions. Falls back to a manual build on failure.
        /// </summary>
        public static Autodesk.Revit.DB.IFCExportOptions? BuildOptionsFromModel(Autodesk.Revit.DB.Document doc, IfcSetupModel? model)
        {
            // Preferred path: look up the live setup, work on a clone, overlay the model, then let
            // the configuration fill an IFCExportOptions through its own UpdateOptions. Any
            // missing step or failure drops to BuildOptionsManually, so a non-null options object
            // is always returned, including for a null model.
            if (model is not null && IsAvailable && doc is not null)
            {
                try
                {
                    // An unknown setup name skips straight to the manual build.
                    var src = LookupByName(doc, model.Name);
                    if (src is not null)
                    {
                        // Clone so we don't mutate the user's actual saved setup. If Clone is
                        // missing or throws, fall back to the live object.
                        object workCfg = src;
                        try
                        {
                            var cloneMi = _tCfg!.GetMethod("Clone", BindingFlags.Instance | BindingFlags.Public);
                            if (cloneMi != null)
                            {
                                var cloned = cloneMi.Invoke(src, null);
                                // If Clone is absent, returns null or throws, workCfg stays the
                                // live map entry. The overlay below then changes that entry in the
                                // map itself.
                                if (cloned != null) workCfg = cloned;
                            }
                        }
                        catch (Exception cloneEx)
                        {
                            var inner = cloneEx.InnerException ?? cloneEx;
                            _diag.Add("Clone failed (using src directly): " + inner.GetType().Name + " — " + inner.Message);
                        }

                        // Passing doc lets the model's phase name be resolved to an id before it
                        // is written.
                        ApplyModelToConfig(workCfg, model, doc);

                        var updateMi = _tCfg!.GetMethod("UpdateOptions", BindingFlags.Instance | BindingFlags.Public);
                        if (updateMi != null)
                        {
                            var pi = updateMi.GetParameters();
                            var args = new IFCExportOptions();

                            object?[]? callArgs = null;
                            // Two parameter shapes are supported: (IFCExportOptions, ElementId),
                            // and any three-parameter form, called as (options, document,
                            // ElementId). Both get InvalidElementId. Any other shape leaves
                            // callArgs null and ends in the manual build.
                            if (pi.Length == 2 && pi[0].ParameterType == typeof(Autodesk.Revit.DB.IFCExportOptions))
                                callArgs = new object?[] { args, ElementId.InvalidElementId };
                            else if (pi.Length == 3)
                                callArgs = new object?[] { args, doc, ElementId.InvalidElementId };

                            if (callArgs != null)
                            {
                                try
                                {
                                    updateMi.Invoke(workCfg, callArgs);
                                    // args is returned only when UpdateOptions completes. After a
                                    // throw, the partly filled object is discarded and the manual
                                    // build starts from a fresh one.
                                    return args;
                                }
                                catch (Exception updEx)
                                {
                                    var inner = updEx.InnerException ?? updEx;
                                    _diag.Add("UpdateOptions failed (using manual fallback): " + inner.GetType().Name + " — " + inner.Message);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) { _diag.Add("BuildOptionsFromModel threw: " + ex.Message); }
            }

            // Reached after any failure or missing member, and for an unknown name, a null model
            // or an unavailable bridge.
            return BuildOptionsManually(doc, model);
        }

        /// <summary>
        /// Stock IFCExportOptions defaults, overlaid with the model's values when a model is given.
        /// </summary>
        private static Autodesk.Revit.DB.IFCExportOptions BuildOptionsManually(Autodesk.Revit.DB.Document? doc, IfcSetupModel? m)
        {
            // Baseline: default IFC version, no space boundaries, no base quantities and no wall
            // and column splitting. With no model, these stock values are returned as they are.
            var opts = new Autodesk.Revit.DB.IFCExportOptions
            {
                FileVersion = Autodesk.Revit.DB.IFCVersion.Default,
                SpaceBoundaryLevel = 0,
                ExportBaseQuantities = false,
                WallAndColumnSplitting = false,
            };

            if (m is null) return opts;

            try
            {
                // An IfcVersion that does not parse as an IFCVersion name leaves the default in
                // place.
                if (Enum.TryParse<Autodesk.Revit.DB.IFCVersion>(m.IfcVersion, ignoreCase: true, out var ifcVer))
                    opts.FileVersion = ifcVer;

                opts.SpaceBoundaryLevel = m.SpaceBoundaries;
                opts.ExportBaseQuantities = m.ExportBaseQuantities;
                opts.WallAndColumnSplitting = m.SplitWallsAndColumns;

                // Each setting is also written as a string option besides the typed properties.
                // The version is written as the numeric value of FileVersion and booleans as
                // "True"/"False". Unset enum-like names fall back to Ifc, NotDefined, Shared and
                // DontExport.
                AddOpt(opts, "IFCVersion", ((int)opts.FileVersion).ToString());
                AddOpt(opts, "FileType", m.FileType ?? "Ifc");
                AddOpt(opts, "ExchangeRequirement", m.ExchangeRequirement ?? "NotDefined");
                // The phase name goes through ResolvePhaseId, so the default-phase label or an
                // unknown name becomes "-1".
                AddOpt(opts, "ActivePhase", ResolvePhaseId(doc, m.ActivePhaseName).ToString());
                AddOpt(opts, "SpaceBoundaries", m.SpaceBoundaries.ToString());
                AddOpt(opts, "SitePlacement", m.SitePlacement ?? "Shared");
                AddOpt(opts, "SplitWallsAndColumns", B(m.SplitWallsAndColumns));
                AddOpt(opts, "IncludeSteelElements", B(m.IncludeSteelElements));
                // Two decimals in invariant culture, e.g. 0.5 becomes "0.50" regardless of the
                // machine's decimal separator.
                AddOpt(opts, "TessellationLevelOfDetail", m.TessellationLevelOfDetail.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                AddOpt(opts, "ExportInternalRevitPropertySets", B(m.ExportInternalRevitPropertySets));
                AddOpt(opts, "ExportIFCCommonPropertySets", B(m.ExportIFCCommonPropertySets));
                AddOpt(opts, "ExportBaseQuantities", B(m.ExportBaseQuantities));
                AddOpt(opts, "ExportMaterialPsets", B(m.ExportMaterialPsets));
                AddOpt(opts, "ExportSchedulesAsPsets", B(m.ExportSchedulesAsPsets));
                AddOpt(opts, "ExportSpecificSchedules", B(m.ExportSpecificSchedules));
                AddOpt(opts, "ExportUserDefinedPsets", B(m.ExportUserDefinedPsets));
                AddOpt(opts, "ExportUserDefinedPsetsFileName", m.ExportUserDefinedPsetsFileName ?? "");
                AddOpt(opts, "ExportUserDefinedParameterMapping", B(m.ExportUserDefinedParameterMapping));
                AddOpt(opts, "ExportUserDefinedParameterMappingFileName", m.ExportUserDefinedParameterMappingFileName ?? "");
                AddOpt(opts, "UseTypePropertiesInInstacePSets", B(m.UseTypePropertiesInInstancePSets));
                AddOpt(opts, "ExportLinkedFiles", m.ExportLinkedFiles ?? "DontExport");
                AddOpt(opts, "Export2DElements", B(m.Export2DElements));
                AddOpt(opts, "VisibleElementsOfCurrentView", B(m.VisibleElementsOfCurrentView));
                AddOpt(opts, "ExportRoomsInView", B(m.ExportRoomsInView));
                AddOpt(opts, "ExportPartsAsBuildingElements", B(m.ExportPartsAsBuildingElements));
                AddOpt(opts, "ExportSolidModelRep", B(m.ExportSolidModelRep));
                AddOpt(opts, "UseActiveViewGeometry", B(m.UseActiveViewGeometry));
                AddOpt(opts, "UseFamilyAndTypeNameForReference", B(m.UseFamilyAndTypeNameForReference));
                AddOpt(opts, "Use2DRoomBoundaryForVolume", B(m.Use2DRoomBoundaryForVolume));
                AddOpt(opts, "IncludeSiteElevation", B(m.IncludeSiteElevation));
                AddOpt(opts, "StoreIFCGUID", B(m.StoreIFCGUID));
                AddOpt(opts, "ExportBoundingBox", B(m.ExportBoundingBox));
                AddOpt(opts, "UseOnlyTriangulation", B(m.UseOnlyTriangulation));
                AddOpt(opts, "UseTypeNameOnlyForIfcType", B(m.UseTypeNameOnlyForIfcType));
                AddOpt(opts, "UseVisibleRevitNameAsEntityName", B(m.UseVisibleRevitNameAsEntityName));
                AddOpt(opts, "ExportHostAsSingleEntity", B(m.ExportHostAsSingleEntity));
                AddOpt(opts, "OwnerHistoryLastModified", B(m.OwnerHistoryLastModified));
            }
            catch (Exception ex) { _diag.Add("BuildOptionsManually threw: " + ex.Message); }

            // Returned even after a logged exception, carrying whatever was set before it.
            return opts;
        }

        /// <summary>
        /// Writes one string option, turning null into an empty string. Failures are swallowed so
        /// one rejected key does not stop the remaining ones.
        /// </summary>
        private static void AddOpt(Autodesk.Revit.DB.IFCExportOptions opts, string key, string value)
        {
            try { opts.AddOption(key, value ?? ""); }
            catch { }
        }

        /// <summary>
        /// Capitalised True/False text used for every boolean string option.
        /// </summary>
        private static string B(bool v) => v ? "True" : "False";

        // ============================================================
        // JSON import / save / update / delete
        // ============================================================

        /// <summary>
        /// Imports a JSON IFC setup file into the in-memory configuration map. The setup name is
        /// taken from the deserialised config's Name if present, otherwise from the file name on
        /// disk. Returns the imported setup name, or null on failure.
        /// </summary>
        public static string? ImportSetupFromJson(Autodesk.Revit.DB.Document doc, string jsonPath)
        {
            // Returns null when the bridge is unavailable, the path is blank, or the file does not
            // exist.
            if (!IsAvailable || string.IsNullOrWhiteSpace(jsonPath)) return null;
            if (!File.Exists(jsonPath)) { _diag.Add("Import: file not found"); return null; }

            try
            {
                // The map is built before the file is read, so the imported setup joins the map
                // cached for doc. It stays in memory only until PersistSaveToProject writes the
                // map.
                var map = GetMap(doc);
                if (map is null) return null;

                var raw = File.ReadAllText(jsonPath);
                var json = Newtonsoft.Json.Linq.JObject.Parse(raw);

                // Deserialisation targets a fresh configuration created with the public
                // parameterless constructor.
                var cfg = Activator.CreateInstance(_tCfg!);
                bool deserialized = false;

                // Preferred path: IFCExportConfiguration.DeserializeFromJson(JObject, JsonSerializer)
                try
                {
                    // Requires the exact (JObject, JsonSerializer) signature. When it is absent,
                    // deserialized stays false and the manual property walk fills the instance
                    // instead. If it throws partway, the manual walk runs over whatever it already
                    // set.
                    var deserializeMi = _tCfg!.GetMethod("DeserializeFromJson",
                        BindingFlags.Instance | BindingFlags.Public,
                        null,
                        new[] { typeof(Newtonsoft.Json.Linq.JObject), typeof(Newtonsoft.Json.JsonSerializer) },
                        null);

                    if (deserializeMi != null)
                    {
                        var serializer = Newtonsoft.Json.JsonSerializer.CreateDefault();
                        deserializeMi.Invoke(cfg, new object[] { json, serializer });
                        deserialized = true;
                    }
                }
                catch (Exception dsEx)
                {
                    var inner = dsEx.InnerException ?? dsEx;
                    _diag.Add("Import: DeserializeFromJson threw " + inner.GetType().Name + " — falling back to manual JSON parse.");
                }

                // Manual fallback: walk JSON properties and set matching CLR properties.
                if (!deserialized) PopulateConfigFromJson(json, cfg!);

                // Name fallback: a file Office.json with no usable Name imports as Office. That
                // name is also written into the configuration when its Name property is settable.
                var importedName = ReadString(cfg!, "Name");
                if (string.IsNullOrWhiteSpace(importedName))
                {
                    importedName = Path.GetFileNameWithoutExtension(jsonPath);
                    try
                    {
                        var pi = _tCfg!.GetProperty("Name");
                        if (pi != null && pi.CanWrite) pi.SetValue(cfg, importedName);
                    }
                    catch { }
                }

                // AddOrReplace is looked up with the resolved configuration type as its exact
                // parameter type.
                var addOrReplace = _tMap!.GetMethod("AddOrReplace", BindingFlags.Instance | BindingFlags.Public, null, new[] { _tCfg! }, null);
                if (addOrReplace == null) { _diag.Add("Import: AddOrReplace not found."); return null; }
                addOrReplace.Invoke(map, new[] { cfg });

                _diag.Add($"Imported '{importedName}' from {jsonPath}.");
                return importedName;
            }
            catch (Exception ex)
            {
                var inner = ex.InnerException ?? ex;
                _diag.Add("Import threw: " + inner.GetType().Name + " — " + inner.Message);
                return null;
            }
        }

        /// <summary>Updates an existing project-saved setup in the in-memory map with edits from the model.</summary>
        public static bool UpdateNamedSetupFromModel(Autodesk.Revit.DB.Document doc, string setupName, IfcSetupModel model)
        {
            // Returns false when the bridge is unavailable, the model is null, the name is blank,
            // or the setup is unknown or read-only. True means the map entry changed, not that the
            // project was saved.
            if (!IsAvailable || model is null || string.IsNullOrWhiteSpace(setupName)) return false;
            try
            {
                var cfg = LookupByName(doc, setupName);
                if (cfg is null) { _diag.Add($"Update: '{setupName}' not in map."); return false; }
                // Built-in and in-session setups are treated as read-only and are never edited
                // here.
                if (ReadBool(cfg, "IsBuiltIn") || ReadBool(cfg, "IsInSession"))
                {
                    _diag.Add($"Update: '{setupName}' is built-in/in-session — read-only."); return false;
                }
                // The live map entry is edited in place, so later lookups of this name see the
                // edits even before they are persisted.
                ApplyModelToConfig(cfg, model, doc);
                _diag.Add($"Update: applied edits to '{setupName}'.");
                return true;
            }
            catch (Exception ex) { _diag.Add("UpdateNamedSetupFromModel threw: " + ex.Message); return false; }
        }

        /// <summary>Removes a non-built-in setup from the in-memory map.</summary>
        public static bool DeleteSetup(Autodesk.Revit.DB.Document doc, string setupName)
        {
            // Same read-only rule as updates. Removal affects only the cached map until
            // PersistDeleteToProject runs.
            if (!IsAvailable || string.IsNullOrWhiteSpace(setupName)) return false;
            try
            {
                var cfg = LookupByName(doc, setupName);
                if (cfg is null) return false;
                if (ReadBool(cfg, "IsBuiltIn") || ReadBool(cfg, "IsInSession")) return false;
                // LookupByName has just built or reused the cached map for doc, so this returns
                // that same instance.
                var map = GetMap(doc);
                var removeMi = _tMap!.GetMethod("Remove", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
                if (removeMi == null) return false;
                // Remove(string) must exist with that exact signature. If it does not, nothing is
                // removed and false is returned.
                removeMi.Invoke(map, new[] { (object)setupName });
                _diag.Add($"Deleted setup '{setupName}' from in-memory map.");
                return true;
            }
            catch (Exception ex) { _diag.Add("DeleteSetup threw: " + ex.Message); return false; }
        }

        /// <summary>
        /// Pushes the edited map back to the project as a proper transaction. Always tries Revit's
        /// own UpdateSavedConfigurations first, and only falls back to direct DataStorage
        /// manipulation when that method isn't reachable or fails.
        /// </summary>
        public static bool PersistDeleteToProject(Autodesk.Revit.DB.Document doc, string removedName)
        {
            // removedName is needed only by the DataStorage fallback; Revit's own path writes the
            // whole current map. True means the persist path ran. The diagnostic log tells which
            // route was taken and whether the fallback matched a storage.
            if (doc is null || string.IsNullOrWhiteSpace(removedName)) return false;
            if (!IsAvailable) return false;
            var map = GetMap(doc);
            if (map is null) return false;
            try
            {
                PersistMapToProject(doc, map, removedName);
                return true;
            }
            catch (Exception ex) { _diag.Add("PersistDeleteToProject threw: " + ex.Message); return false; }
        }

        private static void PersistMapToProject(Autodesk.Revit.DB.Document doc, object map, string? removedName)
        {
            // When Revit's own writer succeeds, nothing else runs. Otherwise only the storage
            // holding removedName is deleted, and the fallback writes no other pending map edits.
            if (TryUpdateSavedConfigurations(doc, map, "VELMETIX Deliver — IFC delete setup")) return;

            // Fallback: delete directly from DataStorage.
            try { ManualDeleteSetupFromStorages(doc, removedName); }
            catch (Exception ex) { _diag.Add("Manual delete fallback failed: " + ex.Message); }
        }

        /// <summary>
        /// Try UpdateSavedConfigurations(Document) first, then the parameterless
        /// UpdateSavedConfigurations(). Returns true if invoked successfully.
        /// </summary>
        private static bool TryUpdateSavedConfigurations(Autodesk.Revit.DB.Document doc, object map, string txName)
        {
            try
            {
                // The Document overload is preferred here, unlike the loader, which tries the
                // parameterless overload first. Whichever is found is called inside its own
                // transaction named txName.
                var docM = _tMap!.GetMethod("UpdateSavedConfigurations",
                    BindingFlags.Instance | BindingFlags.Public, null,
                    new[] { typeof(Autodesk.Revit.DB.Document) }, null);
                if (docM != null)
                {
                    // If Invoke throws, the transaction is disposed without Commit and Revit rolls
                    // it back; the catch below then returns false. Start also throws when the
                    // document cannot open a new transaction, for example while another
                    // transaction is active, and that returns false as well.
                    using (var t = new Autodesk.Revit.DB.Transaction(doc, txName))
                    {
                        t.Start();
                        docM.Invoke(map, new object[] { doc });
                        t.Commit();
                    }
                    _diag.Add("Persisted via UpdateSavedConfigurations(doc).");
                    return true;
                }

                var zeroM = _tMap!.GetMethod("UpdateSavedConfigurations",
                    BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (zeroM != null)
                {
                    using (var t = new Autodesk.Revit.DB.Transaction(doc, txName))
                    {
                        t.Start();
                        zeroM.Invoke(map, null);
                        t.Commit();
                    }
                    _diag.Add("Persisted via UpdateSavedConfigurations().");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure returns false, so the caller can try its DataStorage fallback.
                var inner = ex.InnerException ?? ex;
                _diag.Add($"UpdateSavedConfigurations failed ({inner.GetType().Name}).");
            }
            return false;
        }

        /// <summary>
        /// Saves the named setup to the project: Revit's UpdateSavedConfigurations first, then a
        /// direct DataStorage write of the setup's serialised JSON.
        /// </summary>
        public static bool PersistSaveToProject(Autodesk.Revit.DB.Document doc, string setupName)
        {
            // setupName is used only by the manual fallback. Revit's writer saves the whole map,
            // including other pending edits.
            if (doc is null || !IsAvailable) return false;
            var map = GetMap(doc);
            if (map is null) return false;
            try
            {
                if (TryUpdateSavedConfigurations(doc, map, "VELMETIX Deliver — IFC save setup")) return true;
                return ManualSaveSetupToStorage(doc, setupName);
            }
            catch (Exception ex) { _diag.Add("PersistSaveToProject threw: " + ex.Message); return false; }
        }

        /// <summary>
        /// Direct ExtensibleStorage write. Serialises the named setup to JSON, removes any
        /// DataStorage already holding a setup of that name, and stores the JSON in a new one
        /// under the first public-writable IFCExportConfiguration schema.
        /// </summary>
        private static bool ManualSaveSetupToStorage(Autodesk.Revit.DB.Document doc, string setupName)
        {
            if (doc is null || string.IsNullOrWhiteSpace(setupName)) return false;

            // Picks the first in-memory schema whose name contains IFCExportConfiguration, has
            // public write access and has at least one string field. Without such a schema,
            // nothing is written.
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.ListSchemas()
                .FirstOrDefault(s => s != null
                    && (s.SchemaName ?? "").IndexOf("IFCExportConfiguration", StringComparison.OrdinalIgnoreCase) >= 0
                    && s.WriteAccessLevel == Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public
                    && s.ListFields().Any(f => f.ValueType == typeof(string)));
            if (schema is null)
            {
                _diag.Add("Manual save: no writable IFC schema in this project (save one setup via Revit's IFC dialog first to seed it).");
                return false;
            }

            // The first string field of that schema holds the payload; the duplicate scan below
            // reads the same field.
            var field = schema.ListFields().First(f => f.ValueType == typeof(string));

            var cfg = LookupByName(doc, setupName);
            if (cfg is null) { _diag.Add($"Manual save: '{setupName}' not in map."); return false; }

            string? payload = null;
            try
            {
                // Only the public parameterless SerializeConfigToJson is used. Without it, payload
                // stays null and the save stops with false.
                var serializeMi = _tCfg!.GetMethod("SerializeConfigToJson",
                    BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                if (serializeMi != null) payload = serializeMi.Invoke(cfg, null) as string;
            }
            catch (Exception ex)
            {
                _diag.Add("Manual save: SerializeConfigToJson threw: " + (ex.InnerException ?? ex).Message);
            }

            // After leading whitespace, the payload must be JSON object text. Anything else aborts
            // before a transaction is opened.
            if (string.IsNullOrWhiteSpace(payload) || !payload.TrimStart().StartsWith("{"))
            {
                _diag.Add($"Manual save: no serialisable JSON for '{setupName}'.");
                return false;
            }

            try
            {
                using (var t = new Autodesk.Revit.DB.Transaction(doc, "VELMETIX Deliver — IFC save setup (manual)"))
                {
                    t.Start();

                    // Duplicate detection is textual. A storage counts only if its payload
                    // contains "Name":"<setupName>" with no whitespace around the colon, e.g.
                    // "Name":"Office" for setup Office.
                    var needle = "\"Name\":\"" + setupName + "\"";
                    var dataStorages = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.ExtensibleStorage.DataStorage))
                        .Cast<Autodesk.Revit.DB.ExtensibleStorage.DataStorage>()
                        .ToList();

                    foreach (var ds in dataStorages)
                    {
                        Autodesk.Revit.DB.ExtensibleStorage.Entity existing;
                        try { existing = ds.GetEntity(schema); } catch { continue; }
                        if (existing is null || !existing.IsValid()) continue;

                        string stored;
                        try { stored = existing.Get<string>(field); } catch { continue; }
                        // Every matching storage under this schema is deleted, not just the first,
                        // so an older copy and the new one do not coexist.
                        if (!string.IsNullOrEmpty(stored) && stored.IndexOf(needle, StringComparison.Ordinal) >= 0)
                            doc.Delete(ds.Id);
                    }

                    // The new storage and its entity are created in the same transaction as the
                    // deletions, so an exception before Commit discards both.
                    var storage = Autodesk.Revit.DB.ExtensibleStorage.DataStorage.Create(doc);
                    var entity = new Autodesk.Revit.DB.ExtensibleStorage.Entity(schema);
                    entity.Set<string>(field, payload);
                    storage.SetEntity(entity);

                    t.Commit();
                }
                _diag.Add($"Manual save: wrote '{setupName}' to DataStorage (schema {schema.SchemaName}).");
                return true;
            }
            catch (Exception ex)
            {
                _diag.Add("Manual save: write failed: " + (ex.InnerException ?? ex).Message);
                return false;
            }
        }

        /// <summary>
        /// Direct ExtensibleStorage DataStorage delete. Finds the schema entity holding a serialized
        /// setup whose JSON includes "Name":"&lt;removedName&gt;" and removes that DataStorage element.
        /// </summary>
        private static void ManualDeleteSetupFromStorages(Autodesk.Revit.DB.Document doc, string? removedName)
        {
            // Searches every candidate schema and string field for the Name text. The first
            // DataStorage that matches is deleted in its own transaction and the method returns,
            // so at most one storage is removed per call.
            if (doc is null || string.IsNullOrWhiteSpace(removedName)) return;

            var schemaList = Autodesk.Revit.DB.ExtensibleStorage.Schema.ListSchemas()
                .Where(s => s != null && (s.SchemaName ?? "").IndexOf("IFCExportConfiguration", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            if (schemaList.Count == 0) { _diag.Add("Manual delete: no IFCExportConfiguration schemas in project."); return; }

            var dataStorages = new Autodesk.Revit.DB.FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.ExtensibleStorage.DataStorage))
                .Cast<Autodesk.Revit.DB.ExtensibleStorage.DataStorage>()
                .ToList();

            // Same exact textual Name pattern as the manual save uses.
            var needle = "\"Name\":\"" + removedName + "\"";

            foreach (var ds in dataStorages)
            {
                foreach (var schema in schemaList)
                {
                    Autodesk.Revit.DB.ExtensibleStorage.Entity entity;
                    try { entity = ds.GetEntity(schema); } catch { continue; }
                    if (entity is null || !entity.IsValid()) continue;

                    bool containsName = false;
                    foreach (var field in schema.ListFields())
                    {
                        if (field.ValueType != typeof(string)) continue;
                        string payload;
                        try { payload = entity.Get<string>(field); } catch { continue; }
                        if (string.IsNullOrWhiteSpace(payload)) continue;
                        // One matching string field is enough to mark the whole storage for
                        // deletion.
                        if (payload.IndexOf(needle, StringComparison.Ordinal) >= 0) { containsName = true; break; }
                    }

                    if (!containsName) continue;

                    try
                    {
                        // A failed delete is logged and ends the search; later storages are not
                        // tried.
                        using (var t = new Autodesk.Revit.DB.Transaction(doc, "VELMETIX Deliver — IFC delete setup (manual)"))
                        {
                            t.Start();
                            doc.Delete(ds.Id);
                            t.Commit();
                        }
                        _diag.Add($"Manual delete: removed DataStorage holding '{removedName}' (schema {schema.SchemaName}).");
                        return;
                    }
                    catch (Exception ex) { _diag.Add("Manual delete: doc.Delete failed: " + ex.Message); return; }
                }
            }

            _diag.Add($"Manual delete: no DataStorage matched setup '{removedName}'.");
        }

        // ============================================================
        // Apply / read helpers
        // ============================================================

        private static void ApplyModelToConfig(object cfg, IfcSetupModel? m, Autodesk.Revit.DB.Document? doc = null)
        {
            // Writes every model setting onto the configuration by property name. Each setter
            // skips properties that are missing, read-only or unable to take the value, so one
            // mismatch never blocks the rest. Blank enum names leave the existing value.
            if (cfg is null || m is null) return;
            TrySetEnumByName(cfg, "IFCVersion", m.IfcVersion);
            TrySetEnumByName(cfg, "IFCFileType", m.FileType);
            TrySet(cfg, "SpaceBoundaries", m.SpaceBoundaries);
            TrySetEnumByName(cfg, "SitePlacement", m.SitePlacement);
            TrySet(cfg, "SplitWallsAndColumns", m.SplitWallsAndColumns);
            TrySet(cfg, "IncludeSteelElements", m.IncludeSteelElements);
            TrySetEnumByName(cfg, "ExchangeRequirement", m.ExchangeRequirement);
            // With no document, or with the default-phase label, the id written is -1.
            TrySet(cfg, "ActivePhaseId", ResolvePhaseId(doc, m.ActivePhaseName));
            TrySet(cfg, "TessellationLevelOfDetail", m.TessellationLevelOfDetail);
            TrySet(cfg, "ExportInternalRevitPropertySets", m.ExportInternalRevitPropertySets);
            TrySet(cfg, "ExportIFCCommonPropertySets", m.ExportIFCCommonPropertySets);
            TrySet(cfg, "ExportBaseQuantities", m.ExportBaseQuantities);
            TrySet(cfg, "ExportMaterialPsets", m.ExportMaterialPsets);
            TrySet(cfg, "ExportSchedulesAsPsets", m.ExportSchedulesAsPsets);
            TrySetNullableBool(cfg, "ExportSpecificSchedules", m.ExportSpecificSchedules);
            TrySet(cfg, "ExportUserDefinedPsets", m.ExportUserDefinedPsets);
            TrySet(cfg, "ExportUserDefinedPsetsFileName", m.ExportUserDefinedPsetsFileName);
            TrySet(cfg, "ExportUserDefinedParameterMapping", m.ExportUserDefinedParameterMapping);
            TrySet(cfg, "ExportUserDefinedParameterMappingFileName", m.ExportUserDefinedParameterMappingFileName);
            TrySet(cfg, "UseTypePropertiesInInstacePSets", m.UseTypePropertiesInInstancePSets);
            TrySetEnumByName(cfg, "ExportLinkedFiles", m.ExportLinkedFiles);
            TrySet(cfg, "Export2DElements", m.Export2DElements);
            TrySet(cfg, "VisibleElementsOfCurrentView", m.VisibleElementsOfCurrentView);
            TrySet(cfg, "ExportRoomsInView", m.ExportRoomsInView);
            TrySet(cfg, "ExportPartsAsBuildingElements", m.ExportPartsAsBuildingElements);
            TrySet(cfg, "ExportSolidModelRep", m.ExportSolidModelRep);
            TrySet(cfg, "UseActiveViewGeometry", m.UseActiveViewGeometry);
            TrySet(cfg, "UseFamilyAndTypeNameForReference", m.UseFamilyAndTypeNameForReference);
            TrySet(cfg, "Use2DRoomBoundaryForVolume", m.Use2DRoomBoundaryForVolume);
            TrySet(cfg, "IncludeSiteElevation", m.IncludeSiteElevation);
            TrySet(cfg, "StoreIFCGUID", m.StoreIFCGUID);
            TrySet(cfg, "ExportBoundingBox", m.ExportBoundingBox);
            TrySet(cfg, "UseOnlyTriangulation", m.UseOnlyTriangulation);
            TrySet(cfg, "UseTypeNameOnlyForIfcType", m.UseTypeNameOnlyForIfcType);
            TrySet(cfg, "UseVisibleRevitNameAsEntityName", m.UseVisibleRevitNameAsEntityName);
            TrySet(cfg, "ExportHostAsSingleEntity", m.ExportHostAsSingleEntity);
            TrySet(cfg, "OwnerHistoryLastModified", m.OwnerHistoryLastModified);
        }

        /// <summary>
        /// Sets a property by name, converting with Convert.ChangeType when the value's type
        /// differs, e.g. a long -1 into an int property. When conversion fails, the property keeps
        /// its value and nothing is reported.
        /// </summary>
        private static void TrySet(object target, string propertyName, object? value)
        {
            try
            {
                var pi = target.GetType().GetProperty(propertyName);
                if (pi is null || !pi.CanWrite) return;
                // IsInstanceOfType skips conversion for values already assignable, including boxed
                // values for a matching nullable property.
                if (value is not null && !pi.PropertyType.IsInstanceOfType(value))
                {
                    try { value = Convert.ChangeType(value, pi.PropertyType); }
                    catch { return; }
                }
                pi.SetValue(target, value);
            }
            catch { }
        }

        /// <summary>
        /// Writes the bool to a property typed bool? or bool. Properties of any other type are left
        /// alone.
        /// </summary>
        private static void TrySetNullableBool(object target, string propertyName, bool value)
        {
            try
            {
                var pi = target.GetType().GetProperty(propertyName);
                if (pi is null || !pi.CanWrite) return;
                if (pi.PropertyType == typeof(bool?) || pi.PropertyType == typeof(bool?))
                    pi.SetValue(target, value);
                else if (pi.PropertyType == typeof(bool))
                    pi.SetValue(target, value);
            }
            catch { }
        }

        /// <summary>
        /// Sets an enum property by parsing the supplied name (case-insensitive), e.g. "IFC4".
        /// </summary>
        private static void TrySetEnumByName(object target, string propertyName, string? enumValueName)
        {
            // A blank name leaves the property unchanged.
            if (string.IsNullOrWhiteSpace(enumValueName)) return;
            try
            {
                var pi = target.GetType().GetProperty(propertyName);
                // Only properties whose declared type is an enum are set; a nullable enum property
                // is skipped because Nullable<T> is not itself an enum. Enum.Parse also accepts
                // numeric text, so "1" sets the value 1.
                if (pi is null || !pi.CanWrite || !pi.PropertyType.IsEnum) return;

                var pickedEnum = Enum.Parse(pi.PropertyType, enumValueName, ignoreCase: true);
                pi.SetValue(target, pickedEnum);
            }
            catch { /* leave existing value alone if parsing fails */ }
        }

        private static bool ReadBool(object cfg, string prop) => ReadBoolOrDefault(cfg, prop, false);

        /// <summary>
        /// Returns the property's value only when it is a boxed bool. A missing property, a null, a
        /// value of another type or a throwing getter yields defaultValue.
        /// </summary>
        private static bool ReadBoolOrDefault(object cfg, string prop, bool defaultValue)
        {
            try
            {
                var pi = cfg.GetType().GetProperty(prop);
                if (pi is null) return defaultValue;
                var v = pi.GetValue(cfg);
                if (v is bool b) return b;
                if (v is null) return defaultValue;

                var t = v.GetType();
                if (t == typeof(bool)) return (bool)v;

                return defaultValue;
            }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Keeps "not set" apart from false: a missing property, a null, a non-bool value or an
        /// error all give null.
        /// </summary>
        private static bool? ReadNullableBool(object cfg, string prop)
        {
            try
            {
                var pi = cfg.GetType().GetProperty(prop);
                if (pi is null) return null;
                var v = pi.GetValue(cfg);
                if (v is null) return null;
                if (v is bool b) return b;
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Convert.ToInt32 turns an enum or other numeric value into its number. Missing, null or
        /// unconvertible values read as 0.
        /// </summary>
        private static int ReadInt(object cfg, string prop)
        {
            try
            {
                var pi = cfg.GetType().GetProperty(prop);
                if (pi is null) return 0;
                var v = pi.GetValue(cfg);
                return v is null ? 0 : Convert.ToInt32(v);
            }
            catch { return 0; }
        }

        /// <summary>
        /// -1 marks a missing or unreadable value, which ResolvePhaseName treats like any other
        /// non-positive id.
        /// </summary>
        private static long ReadLong(object cfg, string prop)
        {
            try
            {
                var pi = cfg.GetType().GetProperty(prop);
                if (pi is null) return -1L;
                var v = pi.GetValue(cfg);
                return v is null ? -1L : Convert.ToInt64(v);
            }
            catch { return -1L; }
        }

        /// <summary>
        /// Missing, null or unconvertible values give defaultValue.
        /// </summary>
        private static double ReadDouble(object cfg, string prop, double defaultValue)
        {
            try
            {
                var pi = cfg.GetType().GetProperty(prop);
                if (pi is null) return defaultValue;
                var v = pi.GetValue(cfg);
                return v is null ? defaultValue : Convert.ToDouble(v);
            }
            catch { return defaultValue; }
        }

        /// <summary>
        /// Shown instead of a phase name when no specific phase is set. ResolvePhaseId maps it back
        /// to -1, so the label round-trips between ReadModel and the option builders.
        /// </summary>
        private const string DefaultPhaseLabel = "Default phase to export";

        /// <summary>
        /// The saved setup stores a Phase ElementId, so we look the name back up via the doc's Phases.
        /// Falls back to the "Default phase to export" label when the id is not positive, no phase
        /// matches, or doc is unavailable.
        /// </summary>
        private static string ResolvePhaseName(Autodesk.Revit.DB.Document? doc, long phaseId)
        {
            // Ids of zero or below, including the -1 sentinel, mean no specific phase.
            if (doc is null || phaseId <= 0) return DefaultPhaseLabel;

            try
            {
                foreach (Phase p in doc.Phases)
                {
                    // Phase ids are compared as longs through IdUtil.ToLong. The first phase with
                    // an equal id supplies the name, and no match falls back to the label.
                    if (PelveRio.Core.Utils.IdUtil.ToLong(p.Id) != phaseId) continue;
                    return p.Name;
                }
            }
            catch { }

            return DefaultPhaseLabel;
        }

        /// <summary>
        /// Inverse of ResolvePhaseName: a null document, a blank name or the default label
        /// (compared ignoring case) gives -1.
        /// </summary>
        private static long ResolvePhaseId(Autodesk.Revit.DB.Document? doc, string? phaseName)
        {
            if (doc is null || string.IsNullOrWhiteSpace(phaseName) ||
                string.Equals(phaseName, DefaultPhaseLabel, StringComparison.OrdinalIgnoreCase))
                return -1L;

            try
            {
                foreach (Phase p in doc.Phases)
                {
                    // Phase names must match exactly, including case. An unknown name gives -1.
                    if (!string.Equals(p.Name, phaseName, StringComparison.Ordinal)) continue;
                    return PelveRio.Core.Utils.IdUtil.ToLong(p.Id);
                }
            }
            catch { }

            return -1L;
        }

        /// <summary>
        /// Returns the property's ToString text, so an enum property yields its member name. A
        /// missing property, a null value or a throwing getter yields null.
        /// </summary>
        private static string? ReadString(object cfg, string prop)
        {
            try
            {
                var pi = cfg.GetType().GetProperty(prop);
                if (pi is null) return null;
                return pi.GetValue(cfg)?.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Substitutes an empty string for null so NonEmpty can fall back to the model default.
        /// </summary>
        private static string ReadEnumName(object cfg, string prop) => ReadString(cfg, prop) ?? "";

        /// <summary>
        /// The fallback is used whenever candidate is null, empty or whitespace.
        /// </summary>
        private static string NonEmpty(string? candidate, string fallback)
            => string.IsNullOrWhiteSpace(candidate) ? fallback : candidate!;

        // ============================================================
        // Deliver summary + options
        // ============================================================

        public static IfcSetupSummary? GetSetupSummary(Autodesk.Revit.DB.Document doc, string setupName)
        {
            // Built from ReadModel, so it is null under the same conditions: an unavailable
            // bridge, a blank name or an unknown setup.
            var m = ReadModel(doc, setupName);
            if (m is null) return null;

            // Display-oriented copy. Space boundaries become a label, the detail level is
            // formatted to two decimals (0.5 becomes "0.50"), and a null linked-files setting
            // reads DontExport.
            return new IfcSetupSummary
            {
                Name = m.Name,
                IsInSession = m.IsInSession,
                IsBuiltIn = m.IsBuiltIn,
                IfcVersion = m.IfcVersion,
                FileType = m.FileType,
                Phase = m.ActivePhaseName,
                SpaceBoundaries = SpaceBoundaryLabel(m.SpaceBoundaries),
                ProjectOrigin = m.SitePlacement,
                SplitWallsByLevel = m.SplitWallsAndColumns,
                IncludeSteelElements = m.IncludeSteelElements,
                DetailLevel = m.TessellationLevelOfDetail.ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                ExportRevitPropertySets = m.ExportInternalRevitPropertySets,
                ExportIfcCommonPropertySets = m.ExportIFCCommonPropertySets,
                ExportBaseQuantities = m.ExportBaseQuantities,
                ExportSchedulesAsPropertySets = m.ExportSchedulesAsPsets,
                ExportUserDefinedPropertySets = m.ExportUserDefinedPsets,
                LinkedFilesPolicy = m.ExportLinkedFiles ?? "DontExport",
                Export2DPlanViewElements = m.Export2DElements,
                VisibleElementsOfCurrentViewOnly = m.VisibleElementsOfCurrentView,
                ExportRoomsIn3DView = m.ExportRoomsInView,
            };
        }

        /// <summary>
        /// Levels 0, 1 and 2 get labels. Any other level is shown as its number, e.g. 3 becomes
        /// "3".
        /// </summary>
        private static string SpaceBoundaryLabel(int level) => level switch
        {
            0 => "None",
            1 => "1st Level",
            2 => "2nd Level",
            _ => level.ToString(),
        };

        /// <summary>
        /// For an unknown setup, ReadModel returns null and BuildOptionsFromModel then returns the
        /// stock manual defaults, so callers get options rather than null.
        /// </summary>
        public static Autodesk.Revit.DB.IFCExportOptions? BuildOptions(Autodesk.Revit.DB.Document doc, string setupName)
            => BuildOptionsFromModel(doc, ReadModel(doc, setupName));

        /// <summary>
        /// Applies a preset's overrides on top of built options. Only FileVersion,
        /// SpaceBoundaryLevel, wall and column splitting and base quantities change; string options
        /// already added with AddOption are left as they were.
        /// </summary>
        public static void ApplyOverride(Autodesk.Revit.DB.IFCExportOptions opts, PelveRio.Deliver.Presets.DeliverIfcOverride ov)
        {
            if (opts is null || ov is null) return;
            try
            {
                // A blank or unparsable version leaves FileVersion unchanged.
                if (!string.IsNullOrWhiteSpace(ov.IfcVersion) &&
                    Enum.TryParse<Autodesk.Revit.DB.IFCVersion>(ov.IfcVersion, ignoreCase: true, out var ver))
                    opts.FileVersion = ver;

                if (!string.IsNullOrWhiteSpace(ov.SpaceBoundaries))
                {
                    // The text is lower-cased before matching, e.g. "FirstLevel" gives 1 and
                    // "SecondLevel" gives 2. Text outside the listed spellings keeps the current
                    // level.
                    opts.SpaceBoundaryLevel = ov.SpaceBoundaries.ToLowerInvariant() switch
                    {
                        "none" => 0,
                        "firstlevel" or "1stlevel" or "first" => 1,
                        "2ndlevel" or "secondlevel" or "second" => 2,
                        _ => opts.SpaceBoundaryLevel,
                    };
                }

                // The nullable flags change the options only when set; null keeps the built value.
                if (ov.SplitWallsByLevel.HasValue) opts.WallAndColumnSplitting = ov.SplitWallsByLevel.Value;
                if (ov.ExportBaseQuantities.HasValue) opts.ExportBaseQuantities = ov.ExportBaseQuantities.Value;
            }
            catch { }
        }
    }
}
