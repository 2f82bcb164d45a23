/*
 * Moves Revit element parameter values into Excel workbooks and writes edited values back into the
 * model. Export groups elements by category, or takes them from schedules, and writes one
 * worksheet per group or schedule with UniqueId and ElementId columns ahead of the parameter
 * columns. It also adds a META sheet that lets a later import rebuild the column descriptors.
 * Import first parses the workbook into plain strings, then finds each row's element and
 * parameters and converts the text by storage type inside a Revit transaction, collecting problems
 * in an ImportResult. Names in reference cells are turned into ids through static name caches that
 * belong to one document at a time.
 */
using Autodesk.Revit.DB;
using ClosedXML.Excel;
using PelveRio.ParaFlow.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PelveRio.ParaFlow.Excel
{
  /// <summary>
  /// Holds no state apart from the static name caches. Each cache is tied to one document through
  /// that document's hash code and is rebuilt when a different document is seen.
  /// </summary>
  public static class ExcelTransferService
  {
    /// <summary>
    /// When a sheet with this name is present, import reads only that sheet. The exports here name
    /// their sheets after categories or schedules instead.
    /// </summary>
    private const string DataSheet = "DATA";
    /// <summary>
    /// Non-clean exports write this sheet, and TryReadMetaParams reads it back. Import never treats
    /// it as a data sheet.
    /// </summary>
    private const string MetaSheet = "META";

    /// <summary>
    /// Header names of the identity columns. BuildParamsFromDataHeader drops them so they never
    /// become parameter descriptors.
    /// </summary>
    private static readonly string[] FixedCols = new[] { "UniqueId", "ElementId" };
    /// <summary>
    /// Columns that import never writes back. They are matched case-insensitively after
    /// NormalizeTextKey, and they cover family/type identity and computed columns such as Count.
    /// </summary>
    private static readonly HashSet<string> ImportSkipColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "Family and Type",
      "Family",
      "Type",
      "Type Name",
      "Family & Type",
      "Count",
      "Cost",
    };

    /// <summary>
    /// Category and parameter pairs, joined as 'category||parameter' and compared
    /// case-insensitively, that import skips and counts as unfixable. For example, category
    /// 'Structural Rebar' with column 'Shape' builds 'Structural Rebar||Shape' and matches.
    /// </summary>
    private static readonly HashSet<string> CategoryParamImportBlacklist = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "structural rebar||shape",
    };

    /// <summary>
    /// Columns whose values export as element names or displayed text rather than raw ids or
    /// integers. SetCellValueTyped matches them case-insensitively against the trimmed descriptor
    /// name.
    /// </summary>
    private static readonly HashSet<string> NamePreferredColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "SHAPE",
      "Shape",
      "Hook At End",
      "Hook At Start",
      "Level",
      "Base Level",
      "Top Level",
      "Reference Level",
      "Constraint",
      "Schedule Level",
      "Host Level",
      "Start Level",
      "End Level",
      "Host Category",
      "Host Mark",
      "Material",
      "Structural Material",
      "Workset",
      "Type",
      "Type Name",
      "Family",
      "Family Name",
      "Family and Type",
    };

    /// <summary>
    /// Splits text such as '250 mm' or '-12,5 kN/m' into two groups. Group 1 is a signed number
    /// with at most one '.' or ',' decimal part. Group 2 is a unit part starting with a letter or
    /// one of µ ° ² ³ / _ -. A bare '250' does not match.
    /// </summary>
    private static readonly Regex NumberWithUnitRegex = new Regex(
      @"^\s*([+-]?\d+(?:[.,]\d+)?)\s*([a-zA-Zµ°²³/_-]+.*)\s*$",
      RegexOptions.Compiled);

    /// <summary>
    /// Units accepted by IsWhitelistedUnit, compared case-insensitively, so 'MM', 'kN' and 'MPa'
    /// all match. Compound units are checked piece by piece in that method.
    /// </summary>
    private static readonly HashSet<string> UnitTokenWhitelist = new HashSet<string>(
      StringComparer.OrdinalIgnoreCase)
    {
      "mm",
      "cm",
      "m",
      "km",
      "in",
      "ft",
      "m2",
      "m²",
      "m3",
      "m³",
      "kg",
      "g",
      "t",
      "n",
      "kn",
      "mn",
      "pa",
      "kpa",
      "mpa",
      "gpa",
      "%",
      "°",
      "°c",
      "°f",
      "l",
      "ml",
      "w",
      "kw",
      "mw",
      "va",
      "kva",
      "a",
      "ma",
      "v",
      "kv",
      "hz",
      "s",
      "min",
      "h",
    };

    /// <summary>
    /// The type-name map and its set of ambiguous names belong to the document whose hash code is
    /// stored here. EnsureTypeNameCache rebuilds both when the hash differs or either collection is
    /// null.
    /// </summary>
    private static int _typeNameCacheDocKey = 0;
    private static Dictionary<string, ElementId> _typeNameToIdCache = null;
    private static HashSet<string> _typeNameAmbiguous = null;

    /// <summary>
    /// Kind of element that a non-numeric ElementId cell is looked up as.
    /// TryResolveElementIdFromNameByKind maps each kind to its name cache, and Unknown falls
    /// through to the type-name lookup just like ElementType.
    /// </summary>
    private enum ElementIdTargetKind
    {
      Unknown = 0,
      Level = 1,
      Material = 2,
      Phase = 3,
      Workset = 4,
      DesignOption = 5,
      View = 6,
      ElementType = 7,
    }

    /// <summary>
    /// Picks out set errors that import counts as unfixable skips instead of reporting them. These
    /// are Revit's external-component exception text and the 'Invalid numeric ElementId' message
    /// that TryResolveElementId_Generic gives for ids of zero or below.
    /// </summary>
    private static bool IsNoiseSetError(string err, string paramName)
    {
      if (string.IsNullOrWhiteSpace(err)) return false;
      if (err.IndexOf("External component has thrown an exception", StringComparison.OrdinalIgnoreCase) >= 0)
        return true;
      if (err.IndexOf("Invalid numeric ElementId", StringComparison.OrdinalIgnoreCase) >= 0)
        return true;
      return false;
    }

    private static bool ShouldSkipImportParam(string paramOrColumnName)
    {
      if (string.IsNullOrWhiteSpace(paramOrColumnName)) return false;
      var n = NormalizeTextKey(paramOrColumnName);
      if (ImportSkipColumns.Contains(n)) return true;
      if (n.Equals("Family and Type", StringComparison.OrdinalIgnoreCase)) return true;
      if (n.Equals("Family & Type", StringComparison.OrdinalIgnoreCase)) return true;
      if (n.Equals("Type Name", StringComparison.OrdinalIgnoreCase)) return true;
      return false;
    }

    /// <summary>
    /// A blank category or parameter name returns false, so elements without a category are not
    /// filtered here.
    /// </summary>
    private static bool ShouldSkipImportParamForCategory(string categoryName, string paramName)
    {
      if (string.IsNullOrWhiteSpace(categoryName) || string.IsNullOrWhiteSpace(paramName)) return false;
      var key = categoryName.Trim() + "||" + paramName.Trim();
      return CategoryParamImportBlacklist.Contains(key);
    }

    /// <summary>
    /// Returns the first whitespace-separated word of the unit part with µ replaced by 'u'. For
    /// example, ' kN/m extra' gives 'kN/m'.
    /// </summary>
    private static string GetLeadingUnitToken(string unitPart)
    {
      if (string.IsNullOrWhiteSpace(unitPart)) return "";
      unitPart = unitPart.Trim();
      var first = unitPart.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
      return first.Trim().Replace('µ', 'u');
    }

    /// <summary>
    /// Accepts the leading word when it is whitelisted as written, or after ² and ³ become 2 and 3,
    /// or when every piece split on '/', '*' or '·' is whitelisted. For example, 'm³' matches
    /// directly, 'kN/m2' splits into 'kN' and 'm2', and 'Levels' fails as its only piece.
    /// </summary>
    private static bool IsWhitelistedUnit(string unitPart)
    {
      var tok = GetLeadingUnitToken(unitPart);
      if (string.IsNullOrWhiteSpace(tok)) return false;
      if (UnitTokenWhitelist.Contains(tok)) return true;
      var t2 = tok.Replace("²", "2").Replace("³", "3");
      if (UnitTokenWhitelist.Contains(t2)) return true;
      var parts = t2.Split(new[] { '/', '*', '·' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (var p in parts)
      {
        var pp = p.Trim();
        if (pp.Length == 0) continue;
        if (!UnitTokenWhitelist.Contains(pp)) return false;
      }
      return true;
    }

    /// <summary>
    /// Builds the comparison form used for name lookups. Non-breaking, figure and narrow no-break
    /// spaces, line breaks and tabs become spaces, while en dash, em dash and minus sign become
    /// '-'. Runs of whitespace collapse to one space and the ends are trimmed. For example, 'Level–
    /// 02' followed by a line break becomes 'Level- 02'.
    /// </summary>
    private static string NormalizeTextKey(string s)
    {
      if (string.IsNullOrEmpty(s)) return "";
      s = s.Replace('\u00A0', ' ');
      s = s.Replace('\u2007', ' ');
      s = s.Replace('\u202F', ' ');
      s = s.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
      s = s.Replace('–', '-').Replace('—', '-').Replace('−', '-');
      s = Regex.Replace(s, @"\s+", " ");
      return s.Trim();
    }

    /// <summary>
    /// Maps normalized level names, case-insensitively, to ids for the document whose hash is
    /// stored. The material, phase, design option, view and workset caches below follow the same
    /// pattern.
    /// </summary>
    private static int _levelNameCacheDocKey = 0;
    private static Dictionary<string, ElementId> _levelNameToIdCache = null;

    /// <summary>
    /// Rebuilds the map only when none exists or the document hash has changed. On duplicate names
    /// the first level collected keeps the name. A collector exception is swallowed and leaves a
    /// partial or empty map, which stays in use until the next rebuild.
    /// </summary>
    private static void EnsureLevelNameCache(Document doc)
    {
      if (doc == null) return;
      int key = doc.GetHashCode();
      if (_levelNameToIdCache != null && _levelNameCacheDocKey == key) return;
      _levelNameCacheDocKey = key;
      _levelNameToIdCache = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
      try
      {
        var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).ToElements().Cast<Level>();
        foreach (var lvl in levels)
        {
          var nm = NormalizeTextKey(lvl?.Name ?? "");
          if (string.IsNullOrWhiteSpace(nm)) continue;
          if (!_levelNameToIdCache.ContainsKey(nm))
            _levelNameToIdCache[nm] = lvl.Id;
        }
      }
      catch { }
    }

    /// <summary>
    /// Normalizes the cell text the same way the cache keys were built, so 'level  1' finds 'Level
    /// 1'. Only a positive id counts as found.
    /// </summary>
    private static bool TryResolveLevelIdFromName(Document doc, string raw, out ElementId id)
    {
      id = null;
      if (doc == null) return false;
      raw = NormalizeTextKey(raw ?? "");
      if (string.IsNullOrWhiteSpace(raw)) return false;
      EnsureLevelNameCache(doc);
      ElementId found;
      if (_levelNameToIdCache != null && _levelNameToIdCache.TryGetValue(raw, out found) && found != null && GetElementIdValueCompat(found) > 0)
      {
        id = found;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Name heuristic for InferTargetKind: any parameter name containing 'Level', in any case, is
    /// taken as a level reference, such as 'Schedule Level' or 'Host Level'. An exception while
    /// reading the definition gives false.
    /// </summary>
    private static bool IsLikelyLevelElementIdParam(Parameter param)
    {
      try
      {
        var nm = param?.Definition?.Name ?? "";
        nm = NormalizeTextKey(nm);
        if (string.IsNullOrWhiteSpace(nm)) return false;
        if (nm.Equals("Base Level", StringComparison.OrdinalIgnoreCase)) return true;
        if (nm.Equals("Top Level", StringComparison.OrdinalIgnoreCase)) return true;
        if (nm.Equals("Level", StringComparison.OrdinalIgnoreCase)) return true;
        if (nm.Equals("Reference Level", StringComparison.OrdinalIgnoreCase)) return true;
        if (nm.IndexOf("Level", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
      }
      catch { return false; }
    }

    private static int _materialNameCacheDocKey = 0;
    private static Dictionary<string, ElementId> _materialNameToIdCache = null;

    /// <summary>
    /// Follows the level cache's rules: the first material with a given normalized name wins, and a
    /// collector exception is swallowed.
    /// </summary>
    private static void EnsureMaterialNameCache(Document doc)
    {
      if (doc == null) return;
      int key = doc.GetHashCode();
      if (_materialNameToIdCache != null && _materialNameCacheDocKey == key) return;
      _materialNameCacheDocKey = key;
      _materialNameToIdCache = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
      try
      {
        var mats = new FilteredElementCollector(doc).OfClass(typeof(Material)).ToElements().Cast<Material>();
        foreach (var m in mats)
        {
          var nm = NormalizeTextKey(m?.Name ?? "");
          if (string.IsNullOrWhiteSpace(nm)) continue;
          if (!_materialNameToIdCache.ContainsKey(nm))
            _materialNameToIdCache[nm] = m.Id;
        }
      }
      catch { }
    }

    /// <summary>
    /// Returns false with a null id when the name is blank, no material has that name, or the
    /// stored id is not positive.
    /// </summary>
    private static bool TryResolveMaterialIdFromName(Document doc, string raw, out ElementId id)
    {
      id = null;
      if (doc == null) return false;
      raw = NormalizeTextKey(raw ?? "");
      if (string.IsNullOrWhiteSpace(raw)) return false;
      EnsureMaterialNameCache(doc);
      ElementId found;
      if (_materialNameToIdCache != null && _materialNameToIdCache.TryGetValue(raw, out found) && found != null && GetElementIdValueCompat(found) > 0)
      {
        id = found;
        return true;
      }
      return false;
    }

    private static int _phaseNameCacheDocKey = 0;
    private static Dictionary<string, ElementId> _phaseNameToIdCache = null;

    /// <summary>
    /// Follows the same rules as the level cache, keyed by normalized phase name.
    /// </summary>
    private static void EnsurePhaseNameCache(Document doc)
    {
      if (doc == null) return;
      int key = doc.GetHashCode();
      if (_phaseNameToIdCache != null && _phaseNameCacheDocKey == key) return;
      _phaseNameCacheDocKey = key;
      _phaseNameToIdCache = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
      try
      {
        var phases = new FilteredElementCollector(doc).OfClass(typeof(Phase)).ToElements().Cast<Phase>();
        foreach (var ph in phases)
        {
          var nm = NormalizeTextKey(ph?.Name ?? "");
          if (string.IsNullOrWhiteSpace(nm)) continue;
          if (!_phaseNameToIdCache.ContainsKey(nm))
            _phaseNameToIdCache[nm] = ph.Id;
        }
      }
      catch { }
    }

    /// <summary>
    /// Resolves a phase name such as one written for 'Phase Created' back to its id, ignoring case
    /// and spacing differences.
    /// </summary>
    private static bool TryResolvePhaseIdFromName(Document doc, string raw, out ElementId id)
    {
      id = null;
      if (doc == null) return false;
      raw = NormalizeTextKey(raw ?? "");
      if (string.IsNullOrWhiteSpace(raw)) return false;
      EnsurePhaseNameCache(doc);
      ElementId found;
      if (_phaseNameToIdCache != null && _phaseNameToIdCache.TryGetValue(raw, out found) && found != null && GetElementIdValueCompat(found) > 0)
      {
        id = found;
        return true;
      }
      return false;
    }

    private static int _designOptionNameCacheDocKey = 0;
    private static Dictionary<string, ElementId> _designOptionNameToIdCache = null;

    /// <summary>
    /// Follows the same rules as the level cache, keyed by normalized design option name.
    /// </summary>
    private static void EnsureDesignOptionNameCache(Document doc)
    {
      if (doc == null) return;
      int key = doc.GetHashCode();
      if (_designOptionNameToIdCache != null && _designOptionNameCacheDocKey == key) return;
      _designOptionNameCacheDocKey = key;
      _designOptionNameToIdCache = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
      try
      {
        var dos = new FilteredElementCollector(doc).OfClass(typeof(DesignOption)).ToElements().Cast<DesignOption>();
        foreach (var d in dos)
        {
          var nm = NormalizeTextKey(d?.Name ?? "");
          if (string.IsNullOrWhiteSpace(nm)) continue;
          if (!_designOptionNameToIdCache.ContainsKey(nm))
            _designOptionNameToIdCache[nm] = d.Id;
        }
      }
      catch { }
    }

    private static bool TryResolveDesignOptionIdFromName(Document doc, string raw, out ElementId id)
    {
      id = null;
      if (doc == null) return false;
      raw = NormalizeTextKey(raw ?? "");
      if (string.IsNullOrWhiteSpace(raw)) return false;
      EnsureDesignOptionNameCache(doc);
      ElementId found;
      if (_designOptionNameToIdCache != null && _designOptionNameToIdCache.TryGetValue(raw, out found) && found != null && GetElementIdValueCompat(found) > 0)
      {
        id = found;
        return true;
      }
      return false;
    }

    private static int _viewNameCacheDocKey = 0;
    private static Dictionary<string, ElementId> _viewNameToIdCache = null;

    /// <summary>
    /// Leaves view templates out, so a template's name never resolves. Among the remaining views,
    /// the first one collected with a given name keeps it.
    /// </summary>
    private static void EnsureViewNameCache(Document doc)
    {
      if (doc == null) return;
      int key = doc.GetHashCode();
      if (_viewNameToIdCache != null && _viewNameCacheDocKey == key) return;
      _viewNameCacheDocKey = key;
      _viewNameToIdCache = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
      try
      {
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).ToElements().Cast<View>().Where(v => v != null && !v.IsTemplate);
        foreach (var v in views)
        {
          var nm = NormalizeTextKey(v?.Name ?? "");
          if (string.IsNullOrWhiteSpace(nm)) continue;
          if (!_viewNameToIdCache.ContainsKey(nm))
            _viewNameToIdCache[nm] = v.Id;
        }
      }
      catch { }
    }

    private static bool TryResolveViewIdFromName(Document doc, string raw, out ElementId id)
    {
      id = null;
      if (doc == null) return false;
      raw = NormalizeTextKey(raw ?? "");
      if (string.IsNullOrWhiteSpace(raw)) return false;
      EnsureViewNameCache(doc);
      ElementId found;
      if (_viewNameToIdCache != null && _viewNameToIdCache.TryGetValue(raw, out found) && found != null && GetElementIdValueCompat(found) > 0)
      {
        id = found;
        return true;
      }
      return false;
    }

    private static int _worksetNameCacheDocKey = 0;
    /// <summary>
    /// Stores worksets by their integer id rather than as ElementIds, and collects only user
    /// worksets.
    /// </summary>
    private static Dictionary<string, long> _worksetNameToIdCache = null;

    private static void EnsureWorksetNameCache(Document doc)
    {
      if (doc == null) return;
      int key = doc.GetHashCode();
      if (_worksetNameToIdCache != null && _worksetNameCacheDocKey == key) return;
      _worksetNameCacheDocKey = key;
      _worksetNameToIdCache = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
      try
      {
        var col = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset);
        foreach (Workset ws in col)
        {
          var nm = NormalizeTextKey(ws?.Name ?? "");
          if (string.IsNullOrWhiteSpace(nm)) continue;
          if (!_worksetNameToIdCache.ContainsKey(nm))
            _worksetNameToIdCache[nm] = ws.Id.IntegerValue;
        }
      }
      catch { }
    }

    /// <summary>
    /// Turns the stored workset number into an ElementId with CreateElementIdCompat, so the
    /// parameter receives the workset's number as its id value. A zero or negative number gives
    /// false.
    /// </summary>
    private static bool TryResolveWorksetElementIdFromName(Document doc, string raw, out ElementId id)
    {
      id = null;
      if (doc == null) return false;
      raw = NormalizeTextKey(raw ?? "");
      if (string.IsNullOrWhiteSpace(raw)) return false;
      EnsureWorksetNameCache(doc);
      long wid;
      if (_worksetNameToIdCache != null && _worksetNameToIdCache.TryGetValue(raw, out wid) && wid > 0)
      {
        id = CreateElementIdCompat(wid);
        return GetElementIdValueCompat(id) > 0;
      }
      return false;
    }

    private static bool IsLikelyMaterialElementIdParam(Parameter param)
    {
      try
      {
        var nm = NormalizeTextKey(param?.Definition?.Name ?? "");
        if (string.IsNullOrWhiteSpace(nm)) return false;
        if (nm.Equals("Structural Material", StringComparison.OrdinalIgnoreCase)) return true;
        if (nm.IndexOf("Material", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
      }
      catch { return false; }
    }

    /// <summary>
    /// Names containing 'Phase', such as 'Phase Created' or 'Phase Demolished', select phase
    /// lookups.
    /// </summary>
    private static bool IsLikelyPhaseElementIdParam(Parameter param)
    {
      try
      {
        var nm = NormalizeTextKey(param?.Definition?.Name ?? "");
        if (string.IsNullOrWhiteSpace(nm)) return false;
        if (nm.IndexOf("Phase", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
      }
      catch { return false; }
    }

    /// <summary>
    /// Names containing 'Workset' select the workset cache, which InferTargetKindFromExisting never
    /// returns.
    /// </summary>
    private static bool IsLikelyWorksetElementIdParam(Parameter param)
    {
      try
      {
        var nm = NormalizeTextKey(param?.Definition?.Name ?? "");
        if (string.IsNullOrWhiteSpace(nm)) return false;
        if (nm.IndexOf("Workset", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
      }
      catch { return false; }
    }

    private static bool IsLikelyDesignOptionElementIdParam(Parameter param)
    {
      try
      {
        var nm = NormalizeTextKey(param?.Definition?.Name ?? "");
        if (string.IsNullOrWhiteSpace(nm)) return false;
        if (nm.IndexOf("Design Option", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (nm.IndexOf("DesignOption", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
      }
      catch { return false; }
    }

    private static bool IsLikelyViewElementIdParam(Parameter param)
    {
      try
      {
        var nm = NormalizeTextKey(param?.Definition?.Name ?? "");
        if (string.IsNullOrWhiteSpace(nm)) return false;
        if (nm.IndexOf("View", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
      }
      catch { return false; }
    }

    /// <summary>
    /// Used when the parameter name gives no hint: it returns the kind of the element the parameter
    /// points to now, checking Level, Material, Phase, DesignOption, View and then any ElementType.
    /// An empty reference, a missing element or any other class gives Unknown, and worksets are
    /// never returned here.
    /// </summary>
    private static ElementIdTargetKind InferTargetKindFromExisting(Document doc, Parameter param)
    {
      try
      {
        if (doc == null || param == null) return ElementIdTargetKind.Unknown;
        var id = param.AsElementId();
        if (id == null || GetElementIdValueCompat(id) <= 0) return ElementIdTargetKind.Unknown;
        var el = doc.GetElement(id);
        if (el == null) return ElementIdTargetKind.Unknown;
        if (el is Level) return ElementIdTargetKind.Level;
        if (el is Material) return ElementIdTargetKind.Material;
        if (el is Phase) return ElementIdTargetKind.Phase;
        if (el is DesignOption) return ElementIdTargetKind.DesignOption;
        if (el is View) return ElementIdTargetKind.View;
        if (el is ElementType) return ElementIdTargetKind.ElementType;
        return ElementIdTargetKind.Unknown;
      }
      catch { return ElementIdTargetKind.Unknown; }
    }

    /// <summary>
    /// Name heuristics are tried before the current value, in a fixed order, so a name containing
    /// both 'Level' and 'View' is treated as a Level. When neither the name nor the current
    /// reference decides, the target is taken to be an element type.
    /// </summary>
    private static ElementIdTargetKind InferTargetKind(Document doc, Parameter param)
    {
      if (param == null) return ElementIdTargetKind.Unknown;
      if (IsLikelyLevelElementIdParam(param)) return ElementIdTargetKind.Level;
      if (IsLikelyMaterialElementIdParam(param)) return ElementIdTargetKind.Material;
      if (IsLikelyPhaseElementIdParam(param)) return ElementIdTargetKind.Phase;
      if (IsLikelyWorksetElementIdParam(param)) return ElementIdTargetKind.Workset;
      if (IsLikelyDesignOptionElementIdParam(param)) return ElementIdTargetKind.DesignOption;
      if (IsLikelyViewElementIdParam(param)) return ElementIdTargetKind.View;
      var existingKind = InferTargetKindFromExisting(doc, param);
      if (existingKind != ElementIdTargetKind.Unknown) return existingKind;
      return ElementIdTargetKind.ElementType;
    }

    /// <summary>
    /// Dispatches to the matching name cache. Unknown and ElementType both go to the type-name
    /// lookup.
    /// </summary>
    private static bool TryResolveElementIdFromNameByKind(Document doc, ElementIdTargetKind kind, string raw, out ElementId id)
    {
      id = null;
      switch (kind)
      {
        case ElementIdTargetKind.Level: return TryResolveLevelIdFromName(doc, raw, out id);
        case ElementIdTargetKind.Material: return TryResolveMaterialIdFromName(doc, raw, out id);
        case ElementIdTargetKind.Phase: return TryResolvePhaseIdFromName(doc, raw, out id);
        case ElementIdTargetKind.Workset: return TryResolveWorksetElementIdFromName(doc, raw, out id);
        case ElementIdTargetKind.DesignOption: return TryResolveDesignOptionIdFromName(doc, raw, out id);
        case ElementIdTargetKind.View: return TryResolveViewIdFromName(doc, raw, out id);
        case ElementIdTargetKind.ElementType: return TryResolveElementIdFromTypeName(doc, raw, out id);
        default: return TryResolveElementIdFromTypeName(doc, raw, out id);
      }
    }

    /// <summary>
    /// Turns one cell into an ElementId. A whole number, parsed with the invariant culture and then
    /// the current culture, is taken as the id itself: '12345' gives id 12345, while '0' or '-1'
    /// fails with 'Invalid numeric ElementId'. Other text is looked up by the inferred kind, and
    /// then by type name unless the kind already was ElementType. When both lookups fail, the error
    /// names the kind, for example "Level 'L9' not found in document.".
    /// </summary>
    private static bool TryResolveElementId_Generic(Document doc, Parameter param, string raw, out ElementId id, out string error)
    {
      id = null;
      error = null;
      if (doc == null) { error = "No active document."; return false; }
      if (param == null) { error = "Parameter is null."; return false; }
      raw = (raw ?? "").Trim();
      if (string.IsNullOrWhiteSpace(raw)) { error = "Empty value for ElementId."; return false; }

      long rawLong;
      if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out rawLong) ||
          long.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out rawLong))
      {
        id = CreateElementIdCompat(rawLong);
        if (id != null && GetElementIdValueCompat(id) > 0) return true;
        error = "Invalid numeric ElementId.";
        return false;
      }

      var kind = InferTargetKind(doc, param);
      // The lookup by kind uses the normalized text. The type-name fallback below uses only the
      // trimmed cell text, because the type cache keys are only trimmed.
      var exported = NormalizeTextKey(raw);
      ElementId resolved;
      if (TryResolveElementIdFromNameByKind(doc, kind, exported, out resolved) && resolved != null && GetElementIdValueCompat(resolved) > 0)
      {
        id = resolved;
        return true;
      }
      ElementId typeResolved;
      if (kind != ElementIdTargetKind.ElementType && TryResolveElementIdFromTypeName(doc, raw, out typeResolved) && typeResolved != null && GetElementIdValueCompat(typeResolved) > 0)
      {
        id = typeResolved;
        return true;
      }
      // Label used in the error text; Unknown and ElementType both read 'Type'.
      var targetName = kind == ElementIdTargetKind.View ? "View" : kind == ElementIdTargetKind.DesignOption ? "Design Option" : kind == ElementIdTargetKind.Workset ? "Workset" : kind == ElementIdTargetKind.Phase ? "Phase" : kind == ElementIdTargetKind.Material ? "Material" : kind == ElementIdTargetKind.Level ? "Level" : "Type";
      error = targetName + " '" + raw + "' not found in document.";
      return false;
    }

    /// <summary>
    /// Writes one sheet per category and, unless cleanMode is set, the META sheet, then saves to
    /// filePath. Clean mode also leaves out the UniqueId and ElementId columns, so
    /// ParseWorkbookForImport rejects such sheets for missing ID columns.
    /// </summary>
    public static void ExportToExcel(Document doc, List<Element> elements, List<ParamDescriptor> selectedParams, string filePath, bool cleanMode = false, Action<int, string> reportProgress = null)
    {
      // Wraps the progress callback so that an exception thrown by the caller's callback cannot
      // stop the export.
      void Report(int percent, string message)
      {
        try { reportProgress?.Invoke(percent, message); }
        catch { }
      }

      if (doc == null) throw new ArgumentNullException(nameof(doc));
      // Null lists are treated as empty rather than rejected.
      if (elements == null) elements = new List<Element>();
      if (selectedParams == null) selectedParams = new List<ParamDescriptor>();

      Report(8, "[step:preparing] Preparing export…");

      using (var wb = new XLWorkbook())
      {
        // Elements without a category are grouped under 'Uncategorized'. Names are trimmed before
        // grouping, and the groups are written in ascending name order.
        var categoryGroups = elements
          .GroupBy(e => (e?.Category?.Name ?? "Uncategorized").Trim())
          .OrderBy(g => g.Key)
          .ToList();

        // Shared across all groups so that MakeSafeSheetName can add ' (2)' or ' (3)' to names
        // that clash, ignoring case, after cleaning or truncation.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int groupIndex = 0;
        // Kept at 1 or more to avoid dividing by zero. Progress runs from 15 to 88: with 3 groups
        // the reports are 15+24=39, 15+48=63 and 15+73=88.
        int groupCount = Math.Max(1, categoryGroups.Count);
        foreach (var g in categoryGroups)
        {
          groupIndex++;
          var sheetName = MakeSafeSheetName(g.Key, usedNames);
          Report(15 + (int)(73.0 * groupIndex / groupCount), $"[step:writing] Writing sheet: {sheetName} ({groupIndex}/{groupCount})");
          var ws = wb.Worksheets.Add(sheetName);
          WriteDataSheet(ws, doc, g.ToList(), selectedParams, cleanMode);
        }

        // The META sheet records each column's name, instance flag and shared GUID, so an import
        // without an explicit selection can rebuild the descriptors.
        if (!cleanMode)
        {
          Report(90, "[step:metadata] Writing metadata…");
          var meta = wb.Worksheets.Add(MetaSheet);
          WriteMetaSheet(meta, doc, selectedParams);
        }

        // An IOException from SaveAs is rethrown as ExcelFileLockedException carrying an
        // open-or-locked message.
        try
        {
          Report(95, "[step:saving] Saving file…");
          wb.SaveAs(filePath);
        }
        catch (IOException ioEx)
        {
          throw new ExcelFileLockedException("The Excel file is currently open or locked by another process.", ioEx);
        }
      }
    }

    /// <summary>
    /// Picks the colour of the '(scope)' subtitle in the header cell. Read-only is checked first,
    /// then type parameters, otherwise the instance colour is used; a null descriptor also gets the
    /// instance colour.
    /// </summary>
    private static XLColor SubtitleColorFor(ParamDescriptor p)
    {
      if (p == null) return XLColor.FromHtml("#DCE6F5");
      if (p.IsReadOnly) return XLColor.FromHtml("#FDC8C8");
      if (!p.IsInstance) return XLColor.FromHtml("#FFE195");
      return XLColor.FromHtml("#DCE6F5");
    }

    /// <summary>
    /// Fills one worksheet with headers in row 1 and one element per later row. Columns 1 and 2
    /// hold UniqueId and ElementId unless cleanMode is set, and the parameters follow in
    /// selectedParams order. That order is what the body fill in WriteScheduleElementBased relies
    /// on. tryTypeFallback, passed by the schedule export, takes a value from the element's type
    /// when the instance has none.
    /// </summary>
    private static void WriteDataSheet(IXLWorksheet ws, Document doc, List<Element> elements, List<ParamDescriptor> selectedParams, bool cleanMode = false, bool tryTypeFallback = false)
    {
      int col = 1;
      if (!cleanMode)
      {
        ws.Cell(1, col++).Value = "UniqueId";
        ws.Cell(1, col++).Value = "ElementId";
      }

      foreach (var p in selectedParams)
      {
        var scope = p.IsReadOnly ? "Read-only" : p.IsInstance ? "Instance" : "Type";
        var cell = ws.Cell(1, col++);
        // The plain value 'Name\n(Scope)' is what ReadHeader cuts at the newline to get the name
        // back. The rich text below only restyles the same two lines.
        cell.Value = p.Name + "\n(" + scope + ")";
        // If the rich text cannot be built, the plain two-line value set above stays in the cell.
        try
        {
          var subtitle = "(" + scope + ")";
          var rich = cell.GetRichText();
          if (rich != null)
          {
            rich.ClearText();
            rich.AddText(p.Name ?? "").SetBold(true).SetFontColor(XLColor.White).SetFontSize(11);
            rich.AddNewLine();
            rich.AddText(subtitle).SetBold(false).SetItalic(true).SetFontSize(9).SetFontColor(SubtitleColorFor(p));
          }
        }
        catch { }
      }

      int r = 2;
      foreach (var el in elements)
      {
        col = 1;
        if (!cleanMode)
        {
          ws.Cell(r, col++).Value = el.UniqueId;
          // Written as a number. Import parses this column with the invariant culture.
          ws.Cell(r, col++).Value = el.Id.Value;
        }

        foreach (var p in selectedParams)
        {
          var param = ParamAccess.FindParameter(el, p);

          // Type fallback: when the instance parameter is missing or unset, the element's type is
          // searched, first by shared GUID and then by name. The result is kept only if it has a
          // value.
          if (tryTypeFallback && p != null && (param == null || !param.HasValue))
          {
            try
            {
              ElementId typeId = el.GetTypeId();
              if (typeId != null && typeId != ElementId.InvalidElementId)
              {
                Element typeEl = doc.GetElement(typeId);
                if (typeEl != null)
                {
                  Parameter typeParam = null;
                  if (p.SharedGuid.HasValue)
                    typeParam = typeEl.get_Parameter(p.SharedGuid.Value);
                  if ((typeParam == null || !typeParam.HasValue) && !string.IsNullOrEmpty(p.Name))
                  {
                    var lookup = typeEl.LookupParameter(p.Name);
                    if (lookup != null && lookup.HasValue) typeParam = lookup;
                  }
                  if (typeParam != null && typeParam.HasValue)
                    param = typeParam;
                }
              }
            }
            catch { }
          }

          var c = ws.Cell(r, col++);
          // A null or unset parameter writes an empty cell, so every parameter still keeps its
          // column position.
          SetCellValueTyped(doc, c, param, p?.Name);
        }
        r++;
      }

      // The loop leaves r one past the last data row, so with 2 elements r is 4 and lastRow is 3.
      // With no elements lastRow is 1 and the column fills are skipped.
      int lastRow = r - 1;
      ApplyHeaderStyleAndFilter(ws);
      if (!cleanMode)
        ApplyIdColumnsStyle(ws);

      // Data cells of read-only columns and of type columns each get their own fill, while
      // instance columns keep the default. colIdx starts at 3, after the ID columns, or at 1 in
      // clean mode.
      if (lastRow >= 2)
      {
        int colIdx = cleanMode ? 1 : 3;
        foreach (var p in selectedParams)
        {
          var rng = ws.Range(2, colIdx, lastRow, colIdx);
          if (p.IsReadOnly)
            rng.Style.Fill.BackgroundColor = XLColor.FromHtml("#E6B8B7");
          else if (!p.IsInstance)
            rng.Style.Fill.BackgroundColor = XLColor.FromHtml("#FFF2CC");
          colIdx++;
        }
      }

      // Column A (UniqueId) is hidden but kept, because ResolveElement tries it before the numeric
      // id.
      if (!cleanMode)
        ws.Column(1).Hide();

      ws.SheetView.FreezeRows(1);
      ws.Columns().AdjustToContents();
    }

    /// <summary>
    /// Reads and parses the whole workbook, closing it before Revit is touched, then applies every
    /// parsed row inside one 'ParaFlow Import' transaction. Problems with cells, rows or the final
    /// commit are collected in the returned ImportResult rather than thrown. A null document or
    /// blank path throws, and an IOException becomes ExcelFileLockedException.
    /// </summary>
    public static ImportResult ImportFromExcel(Document doc, string filePath, List<ParamDescriptor> selectedParamsOrNull, Action<int, string> reportProgress = null)
    {
      void Report(int percent, string message)
      {
        try { reportProgress?.Invoke(percent, message); }
        catch { }
      }

      if (doc == null) throw new ArgumentNullException(nameof(doc));
      if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("File path is empty.");

      // Name lookups are rebuilt for each import, so elements added or removed since an earlier
      // import in the same document are seen.
      _levelNameToIdCache = null;
      _materialNameToIdCache = null;
      _phaseNameToIdCache = null;
      _designOptionNameToIdCache = null;
      _viewNameToIdCache = null;
      _worksetNameToIdCache = null;
      _typeNameToIdCache = null;

      try
      {
        Report(5, "[step:reading] Reading Excel…");

        WorkbookParseResult parseResult;
        ImportResult importResult;
        int totalRows;
        int processedRows;

        using (var wb = new XLWorkbook(filePath))
        {
          var sheets = new List<IXLWorksheet>();
          // When a DATA sheet exists it is the only sheet read. Otherwise every sheet except META
          // is imported, such as the per-category sheets that ExportToExcel writes.
          if (wb.Worksheets.Any(w => string.Equals(w.Name, DataSheet, StringComparison.OrdinalIgnoreCase)))
            sheets.Add(wb.Worksheet(DataSheet));
          else
            sheets = wb.Worksheets.Where(w => !string.Equals(w.Name, MetaSheet, StringComparison.OrdinalIgnoreCase)).Cast<IXLWorksheet>().ToList();

          List<ParamDescriptor> effectiveParams;
          // Parameter columns come from, in order of preference, the caller's non-empty selection,
          // the META sheet's rows, or the header names of the first sheet.
          if (selectedParamsOrNull != null && selectedParamsOrNull.Count > 0)
          {
            effectiveParams = selectedParamsOrNull.ToList();
          }
          else
          {
            List<ParamDescriptor> metaParams;
            if (TryReadMetaParams(wb, out metaParams) && metaParams.Count > 0)
              effectiveParams = metaParams;
            else
              effectiveParams = BuildParamsFromDataHeader(ReadHeader(sheets.First()));
          }

          Report(12, "[step:parsing] Parsing sheets…");
          // Parsing copies every needed cell into strings, so the workbook can be disposed before
          // the transaction starts.
          parseResult = ParseWorkbookForImport(sheets, effectiveParams);
        }

        importResult = new ImportResult();
        if (parseResult.Errors.Count > 0)
          importResult.Errors.AddRange(parseResult.Errors);

        // The total across sheets is used only for progress, which moves from 20 to 95. With 200
        // rows, after 50 the report is 20 + (int)(75 × 0.25) = 38.
        totalRows = parseResult.Sheets?.Sum(s => s.Rows?.Count ?? 0) ?? 0;
        processedRows = 0;
        Report(20, totalRows > 0 ? $"[step:applying] Applying 0 / {totalRows} rows to Revit…" : "[step:applying] Applying to Revit…");

        using (Transaction t = new Transaction(doc, "ParaFlow Import"))
        {
          t.Start();
          // Warnings raised for this transaction are removed by ParaFlowFailuresPreprocessor. If
          // these options cannot be set, the exception is ignored and Revit's default handling
          // applies.
          try
          {
            FailureHandlingOptions opts = t.GetFailureHandlingOptions();
            opts.SetClearAfterRollback(true);
            opts.SetFailuresPreprocessor(new ParaFlowFailuresPreprocessor());
            t.SetFailureHandlingOptions(opts);
          }
          catch { }

          // These lookups are shared by every sheet and row of this import: elements by UniqueId
          // and by id, and parameters by element plus descriptor. Misses are stored as null.
          var uidCache = new Dictionary<string, Element>(StringComparer.OrdinalIgnoreCase);
          var idCache = new Dictionary<long, Element>();
          var paramCache = new Dictionary<ParamKey, Parameter>(ParamKeyComparer.Instance);

          foreach (var sheet in parseResult.Sheets)
          {
            foreach (var row in sheet.Rows)
            {
              // Every parsed row counts toward TotalRows, including rows skipped just below.
              importResult.TotalRows++;
              processedRows++;
              if (totalRows > 0)
              {
                // Reports only every 10th row and the last one, to limit how often the callback
                // runs.
                if (processedRows % 10 == 0 || processedRows == totalRows)
                  Report(20 + (int)(75.0 * ((double)processedRows / totalRows)), $"[step:applying] Applying {processedRows} / {totalRows} rows • {sheet.SheetName}");
              }

              // A row with neither a UniqueId nor a positive ElementId, such as a blank row above
              // the last used ElementId cell, is not processed.
              if (string.IsNullOrWhiteSpace(row.UniqueId) && row.ElementIdLong <= 0)
                continue;

              var el = ResolveElement(doc, row.UniqueId, row.ElementIdLong, uidCache, idCache);
              if (el == null)
              {
                importResult.Errors.Add($"Sheet '{sheet.SheetName}' Row {row.ExcelRowNumber}: Element not found (UniqueId/ElementId).");
                // A row whose element cannot be found counts as failed, and none of its cells are
                // applied.
                importResult.FailedRows++;
                continue;
              }

              // Each element row gets its own subtransaction: its changes commit into the outer
              // transaction, or roll back alone when the row throws.
              using (SubTransaction st = new SubTransaction(doc))
              {
                st.Start();
                bool anyElementChange = false;
                try
                {
                  for (int i = 0; i < sheet.Params.Count; i++)
                  {
                    var p = sheet.Params[i];
                    // Identity columns such as 'Family and Type' are skipped without being
                    // counted.
                    if (ShouldSkipImportParam(p?.Name))
                      continue;
                    if (ShouldSkipImportParamForCategory(el?.Category?.Name, p?.Name))
                    {
                      importResult.UnfixableSkipped++;
                      continue;
                    }

                    // Values[i] and ValuesDisplay[i] line up with sheet.Params[i], the parameter
                    // that parsing matched to that column.
                    var raw = row.Values[i] ?? "";
                    if (raw == null) raw = "";
                    raw = raw.Trim();

                    // Tries the descriptor as given, then the name as an instance parameter, then
                    // as a type parameter.
                    var prm = ResolveParameterCached(el, p, paramCache);
                    // A missing parameter matters only when its cell has text. A blank cell is
                    // counted as silently skipped, for example in a column that some elements of
                    // the category do not have.
                    if (prm == null)
                    {
                      if (string.IsNullOrWhiteSpace(raw))
                        importResult.SilentlySkippedMissingParams++;
                      else
                        importResult.Errors.Add($"Sheet '{sheet.SheetName}' Row {row.ExcelRowNumber}: Param '{p.Name}' not found on element {GetElementIdValueCompat(el.Id)}.");
                      continue;
                    }
                    // Parameters that are read-only on the element are counted and left alone,
                    // whatever scope the column had at export.
                    if (prm.IsReadOnly)
                    {
                      importResult.ReadOnlySkipped++;
                      continue;
                    }

                    // Text parameters take the cell's formatted text when it has any. A numeric
                    // cell formatted to show '3.50' therefore writes '3.50', not '3.5'.
                    if (prm.StorageType == StorageType.String && row.ValuesDisplay != null && i < row.ValuesDisplay.Length && !string.IsNullOrEmpty(row.ValuesDisplay[i]))
                      raw = row.ValuesDisplay[i].Trim();

                    // A blank cell clears a text parameter, and only when that parameter currently
                    // holds text. Blank numeric, integer and ElementId cells leave the parameter
                    // unchanged.
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                      if (prm.StorageType == StorageType.String)
                      {
                        var currentTrim = (GetParamValueAsStringSafe(doc, prm) ?? "").Trim();
                        if (currentTrim != "")
                        {
                          string errNul;
                          if (TrySetParameterFromExcelString_ProjectUnits(doc, prm, "", out errNul))
                          {
                            anyElementChange = true;
                            importResult.ChangedCells++;
                          }
                          else if (!string.IsNullOrWhiteSpace(errNul))
                            importResult.Errors.Add($"Sheet '{sheet.SheetName}' Row {row.ExcelRowNumber}: Param '{p.Name}' could not be set. {errNul}");
                        }
                      }
                      continue;
                    }

                    // A cell equal to the current value string is skipped. For ElementId
                    // parameters that string is the numeric id, so a cell naming a level never
                    // equals it: the set runs, and ChangedCells counts it only if the string
                    // afterwards differs. Re-applying the same level therefore leaves '12345' as
                    // it was and counts nothing.
                    var currentStr = GetParamValueAsStringSafe(doc, prm);
                    if ((currentStr ?? "").Trim() == raw)
                      continue;

                    string error;
                    if (TrySetParameterFromExcelString_ProjectUnits(doc, prm, raw, out error))
                    {
                      var newStr = GetParamValueAsStringSafe(doc, prm);
                      if (!string.Equals((newStr ?? "").Trim(), (currentStr ?? "").Trim(), StringComparison.Ordinal))
                      {
                        anyElementChange = true;
                        importResult.ChangedCells++;
                      }
                    }
                    else if (!string.IsNullOrWhiteSpace(error))
                    {
                      // Noise errors count as unfixable. Errors from unresolved names, which end
                      // in 'not found in document', are also listed in MissingReferences before
                      // going into Errors.
                      if (IsNoiseSetError(error, p?.Name))
                      {
                        importResult.UnfixableSkipped++;
                      }
                      else
                      {
                        if (error.Contains("not found in document"))
                          importResult.MissingReferences.Add(error);
                        importResult.Errors.Add($"Sheet '{sheet.SheetName}' Row {row.ExcelRowNumber}: Param '{p.Name}' could not be set. {error}");
                      }
                    }
                  }

                  try { doc.Regenerate(); } catch { }
                  st.Commit();

                  // A row counts as changed once if any of its cells changed.
                  if (anyElementChange)
                    importResult.ChangedRows++;
                }
                catch (Autodesk.Revit.Exceptions.InternalException inEx)
                {
                  // Any exception, whether a Revit internal error or another kind, rolls back only
                  // this row and marks it as failed. The loop then continues with the next row.
                  try { st.RollBack(); } catch { }
                  importResult.FailedRows++;
                  importResult.Errors.Add($"Sheet '{sheet.SheetName}' Row {row.ExcelRowNumber}: Revit internal error while applying parameters. {inEx.Message}");
                }
                catch (Exception rowEx)
                {
                  try { st.RollBack(); } catch { }
                  importResult.FailedRows++;
                  importResult.Errors.Add($"Sheet '{sheet.SheetName}' Row {row.ExcelRowNumber}: Error while applying parameters. {rowEx.Message}");
                }
              }
            }
          }

          // If the outer commit throws, the transaction is rolled back, so no row's changes are
          // kept, and the result is returned with the error added.
          Report(96, "[step:committing] Committing changes…");
          try
          {
            t.Commit();
          }
          catch (Autodesk.Revit.Exceptions.InternalException inEx)
          {
            try { t.RollBack(); } catch { }
            importResult.Errors.Add("Revit internal error while committing changes: " + inEx.Message);
            return importResult;
          }
          catch (Exception ex)
          {
            try { t.RollBack(); } catch { }
            importResult.Errors.Add("Error while committing changes: " + ex.Message);
            return importResult;
          }
        }

        return importResult;
      }
      catch (IOException ioEx)
      {
        // An IOException while opening or reading the file is reported as a locked file.
        throw new ExcelFileLockedException("The Excel file is currently open or locked by another process.", ioEx);
      }
    }

    /// <summary>
    /// Deletes failures of warning severity so they are not reported for the import transaction.
    /// Errors are left to Revit's normal failure processing, and any exception here is ignored.
    /// </summary>
    private class ParaFlowFailuresPreprocessor : IFailuresPreprocessor
    {
      public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
      {
        try
        {
          var failures = accessor.GetFailureMessages();
          if (failures == null || failures.Count == 0)
            return FailureProcessingResult.Continue;

          foreach (var f in failures)
          {
            if (f.GetSeverity() == FailureSeverity.Warning)
              accessor.DeleteWarning(f);
          }
        }
        catch { }
        return FailureProcessingResult.Continue;
      }
    }

    /// <summary>
    /// The parsed workbook: one SheetImportData per usable sheet, plus sheet-level errors such as
    /// missing ID columns.
    /// </summary>
    private class WorkbookParseResult
    {
      public List<SheetImportData> Sheets { get; } = new List<SheetImportData>();
      public List<string> Errors { get; } = new List<string>();
    }

    /// <summary>
    /// Params holds only the descriptors whose names appear in this sheet's header, in
    /// effectiveParams order.
    /// </summary>
    private class SheetImportData
    {
      public string SheetName { get; set; }
      public List<ParamDescriptor> Params { get; set; }
      public List<RowImportData> Rows { get; set; }
    }

    /// <summary>
    /// One parsed row. ExcelRowNumber is the 1-based sheet row used in messages. ElementIdLong is 0
    /// when the cell is blank or not an integer. Values and ValuesDisplay hold the raw and the
    /// formatted text for each Params entry.
    /// </summary>
    private class RowImportData
    {
      public int ExcelRowNumber { get; set; }
      public string UniqueId { get; set; }
      public long ElementIdLong { get; set; }
      public string[] Values { get; set; }
      public string[] ValuesDisplay { get; set; }
    }

    /// <summary>
    /// For each sheet, both identity headers must be present. The effective parameters whose names
    /// appear in the header are kept, matched case-insensitively to the first column with that
    /// name. Rows 2 down to the last used ElementId cell are then read. A sheet lacking the ID
    /// columns or any matching parameter column adds an error and is skipped, and a sheet with only
    /// a header yields no rows.
    /// </summary>
    private static WorkbookParseResult ParseWorkbookForImport(List<IXLWorksheet> sheets, List<ParamDescriptor> effectiveParams)
    {
      var result = new WorkbookParseResult();

      foreach (var ws in sheets)
      {
        var header = ReadHeader(ws);
        if (!header.ContainsKey("UniqueId") || !header.ContainsKey("ElementId"))
        {
          result.Errors.Add("Sheet '" + ws.Name + "': Missing 'UniqueId' and/or 'ElementId' columns.");
          continue;
        }

        var paramCols = new List<int>();
        var paramDesc = new List<ParamDescriptor>();
        foreach (var p in effectiveParams)
        {
          int idx;
          if (header.TryGetValue(p.Name, out idx))
          {
            paramDesc.Add(p);
            paramCols.Add(idx);
          }
        }

        if (paramDesc.Count == 0)
        {
          result.Errors.Add("Sheet '" + ws.Name + "': No parameter columns found.");
          continue;
        }

        // The row count follows the ElementId column: rows below its last used cell are not read
        // even if other columns hold data there, so a row with only a UniqueId below that point is
        // ignored.
        var lastCell = ws.Column(header["ElementId"]).LastCellUsed();
        if (lastCell == null) continue;
        int lastRow = lastCell.Address.RowNumber;
        var sheetData = new SheetImportData
        {
          SheetName = ws.Name,
          Params = paramDesc,
          Rows = new List<RowImportData>(Math.Max(0, lastRow - 1))
        };

        for (int r = 2; r <= lastRow; r++)
        {
          var uid = SafeGetCellString(ws.Cell(r, header["UniqueId"])).Trim();
          var eidStr = SafeGetCellString(ws.Cell(r, header["ElementId"])).Trim();

          long eidLong = 0;
          if (!string.IsNullOrWhiteSpace(eidStr))
          {
            // Parsed with the invariant culture only. Text that is not an integer leaves 0, and
            // the row then depends on its UniqueId.
            long.TryParse(eidStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out eidLong);
          }

          var values = new string[paramDesc.Count];
          var valuesDisplay = new string[paramDesc.Count];
          for (int i = 0; i < paramDesc.Count; i++)
          {
            var cell = ws.Cell(r, paramCols[i]);
            values[i] = SafeGetCellString(cell);
            valuesDisplay[i] = SafeGetCellDisplayString(cell);
          }

          sheetData.Rows.Add(new RowImportData
          {
            ExcelRowNumber = r,
            UniqueId = uid,
            ElementIdLong = eidLong,
            Values = values,
            ValuesDisplay = valuesDisplay
          });
        }

        result.Sheets.Add(sheetData);
      }

      return result;
    }

    /// <summary>
    /// Returns a cell's value as text, preferring a formula's cached result when one can be read.
    /// On an exception it falls back to Value.ToString() and then to an empty string.
    /// </summary>
    private static string SafeGetCellString(IXLCell cell)
    {
      if (cell == null) return "";
      try
      {
        if (cell.HasFormula)
        {
          var cachedOrNull = TryGetCachedFormulaValue(cell);
          if (cachedOrNull != null) return cachedOrNull;
          try { return cell.GetString() ?? ""; } catch { return ""; }
        }
        return cell.GetString() ?? "";
      }
      catch
      {
        try { return cell.Value.ToString(); } catch { return ""; }
      }
    }

    /// <summary>
    /// Returns the text as Excel would show it, or the plain text when formatting gives nothing or
    /// throws.
    /// </summary>
    private static string SafeGetCellDisplayString(IXLCell cell)
    {
      if (cell == null) return "";
      try
      {
        var s = cell.GetFormattedString();
        if (!string.IsNullOrEmpty(s)) return s;
      }
      catch { }
      return SafeGetCellString(cell);
    }

    /// <summary>
    /// Looks for a cached-result property or method on the cell's runtime type under several names,
    /// using reflection, and returns the first one found as text. Null means none exists or reading
    /// it threw, and SafeGetCellString then uses GetString.
    /// </summary>
    private static string TryGetCachedFormulaValue(IXLCell cell)
    {
      try
      {
        var t = cell.GetType();
        var prop = t.GetProperty("CachedValue")
                ?? t.GetProperty("ValueCached")
                ?? t.GetProperty("CachedValueString")
                ?? t.GetProperty("ValueCachedString");
        if (prop != null) return prop.GetValue(cell, null)?.ToString();
        var mi = t.GetMethod("GetCachedValue", Type.EmptyTypes) ?? t.GetMethod("CachedValue", Type.EmptyTypes);
        if (mi != null) return mi.Invoke(cell, null)?.ToString();
      }
      catch { }
      return null;
    }

    /// <summary>
    /// Finds the element for a row, trying the UniqueId first and the numeric id second. Both
    /// caches store null on a miss, so an unknown key is not looked up again. With an unknown
    /// UniqueId and an id of 0, the result is null.
    /// </summary>
    private static Element ResolveElement(Document doc, string uniqueId, long rawId, Dictionary<string, Element> uidCache, Dictionary<long, Element> idCache)
    {
      Element el = null;
      if (!string.IsNullOrWhiteSpace(uniqueId))
      {
        if (!uidCache.TryGetValue(uniqueId, out el))
        {
          try { el = doc.GetElement(uniqueId); }
          catch { el = null; }
          uidCache[uniqueId] = el;
        }
        if (el != null) return el;
      }
      // The numeric id is tried only when the UniqueId was blank or did not resolve.
      if (rawId > 0 && !idCache.TryGetValue(rawId, out el))
      {
        try { el = doc.GetElement(CreateElementIdCompat(rawId)); }
        catch { el = null; }
        idCache[rawId] = el;
      }
      return el;
    }

    /// <summary>
    /// Cache key for one parameter lookup on one element: element id, descriptor name, instance
    /// flag and shared GUID text. A null descriptor gives an empty name with the instance flag set
    /// to true.
    /// </summary>
    private readonly struct ParamKey
    {
      public readonly long ElementId;
      public readonly string Name;
      public readonly bool IsInstance;
      public readonly string GuidOrEmpty;
      private ParamKey(long elementId, string name, bool isInstance, string guidOrEmpty)
      {
        ElementId = elementId;
        Name = name ?? "";
        IsInstance = isInstance;
        GuidOrEmpty = guidOrEmpty ?? "";
      }
      public static ParamKey From(long elementId, ParamDescriptor pd)
      {
        var g = pd != null && pd.SharedGuid.HasValue ? pd.SharedGuid.Value.ToString() : "";
        return new ParamKey(elementId, pd?.Name ?? "", pd?.IsInstance ?? true, g);
      }
    }

    /// <summary>
    /// Names and GUID texts are compared ordinally, so 'Mark' and 'mark' are different keys. The
    /// hash combines the same four fields with multipliers 17 and 31.
    /// </summary>
    private sealed class ParamKeyComparer : IEqualityComparer<ParamKey>
    {
      public static readonly ParamKeyComparer Instance = new ParamKeyComparer();
      public bool Equals(ParamKey x, ParamKey y)
      {
        return x.ElementId == y.ElementId && x.IsInstance == y.IsInstance
          && string.Equals(x.Name, y.Name, StringComparison.Ordinal)
          && string.Equals(x.GuidOrEmpty, y.GuidOrEmpty, StringComparison.Ordinal);
      }
      public int GetHashCode(ParamKey obj)
      {
        unchecked
        {
          int h = 17;
          h = h * 31 + obj.ElementId.GetHashCode();
          h = h * 31 + obj.IsInstance.GetHashCode();
          h = h * 31 + (obj.Name?.GetHashCode() ?? 0);
          h = h * 31 + (obj.GuidOrEmpty?.GetHashCode() ?? 0);
          return h;
        }
      }
    }

    /// <summary>
    /// On a first lookup it tries the descriptor as given, then a name-only instance descriptor,
    /// then a name-only type descriptor, and returns the first non-null result. For example, a
    /// descriptor built from a bare header has IsInstance false. For an instance parameter
    /// 'Comments' the first lookup fails, and the second, with key (id, 'Comments', true, ''),
    /// finds it. Every result, including null, is cached under its own key.
    /// </summary>
    private static Parameter ResolveParameterCached(Element el, ParamDescriptor pd, Dictionary<ParamKey, Parameter> cache)
    {
      if (el == null || pd == null) return null;
      var elementIdLong = GetElementIdValueCompat(el.Id);
      var key = ParamKey.From(elementIdLong, pd);
      Parameter cached;
      if (cache.TryGetValue(key, out cached))
        return cached;
      var prm = ParamAccess.FindParameter(el, pd);
      cache[key] = prm;
      if (prm != null)
        return prm;
      var pdInst = new ParamDescriptor { Name = pd.Name, IsInstance = true };
      var keyInst = ParamKey.From(elementIdLong, pdInst);
      Parameter cachedInst;
      if (!cache.TryGetValue(keyInst, out cachedInst))
      {
        cachedInst = ParamAccess.FindParameter(el, pdInst);
        cache[keyInst] = cachedInst;
      }
      if (cachedInst != null)
        return cachedInst;
      var pdType = new ParamDescriptor { Name = pd.Name, IsInstance = false };
      var keyType = ParamKey.From(elementIdLong, pdType);
      Parameter cachedType;
      if (!cache.TryGetValue(keyType, out cachedType))
      {
        cachedType = ParamAccess.FindParameter(el, pdType);
        cache[keyType] = cachedType;
      }
      return cachedType;
    }

    /// <summary>
    /// Writes a parameter to a cell as a typed Excel value: doubles in display units, Yes/No values
    /// as booleans, other integers as numbers, text as text, and references as names or ids.
    /// Columns in NamePreferredColumns, and built-in parameters in two fixed id ranges, switch
    /// integers and references to their displayed names. Any exception falls back to
    /// GetParamValueAsStringSafe.
    /// </summary>
    private static void SetCellValueTyped(Document doc, IXLCell cell, Parameter param, string columnName)
    {
      if (cell == null) return;
      if (param == null || !param.HasValue)
      {
        cell.Value = "";
        return;
      }

      bool preferName = NamePreferredColumns.Contains((columnName ?? "").Trim());
      if (!preferName)
      {
        try
        {
          var def = param.Definition as InternalDefinition;
          if (def != null)
          {
            long bip = (long)def.BuiltInParameter;
            if ((bip >= -1002053L && bip <= -1002050L)
                || (bip >= -1002003L && bip <= -1002001L)
               )
              preferName = true;
          }
        }
        catch { }
      }

      try
      {
        var st = param.StorageType;
        switch (st)
        {
          case StorageType.Double:
            // The internal value is converted to the project's display unit for its spec and then
            // rounded to 8 decimals. For example, 10 ft becomes 3048 when millimetres are the
            // length unit, and the number format shows 4 to 8 decimals.
            double internalVal = param.AsDouble();
            double displayVal = ConvertFromInternalToDisplayUnitsSafe(doc, param, internalVal);
            cell.Value = Math.Round(displayVal, 8);
            try { cell.Style.NumberFormat.Format = "0.0000####"; } catch { }
            break;

          case StorageType.Integer:
            // For name-preferred columns, displayed text that is not a plain integer is written
            // instead of the number. Text like '12 mm' becomes 12, and other text, such as an
            // enumeration label, is written as is. Plain-integer text falls through to the numeric
            // write below.
            if (preferName)
            {
              var txt = "";
              try { txt = (param.AsValueString() ?? ""); }
              catch { txt = ""; }
              if (!string.IsNullOrWhiteSpace(txt))
              {
                int dummy;
                if (!int.TryParse(txt.Trim(), out dummy))
                {
                  double parsed;
                  if (TryParseNumberWithUnitToDouble(txt, out parsed))
                    cell.Value = parsed;
                  else
                    cell.Value = txt;
                  break;
                }
              }
            }

            // A parameter accepted by IsYesNoParam exports as a boolean cell that is true only for
            // a stored 1. On import, TrySetParameterFromExcelString_ProjectUnits turns boolean
            // words back into 1 or 0.
            if (IsYesNoParam(param))
            {
              int num = param.AsInteger();
              cell.Value = (num == 1);
            }
            else
            {
              cell.Value = param.AsInteger();
            }
            break;

          case StorageType.String:
            // In name-preferred columns, non-digit text that parses as a number is treated as an
            // element id and written as that element's name, and '-1' becomes empty. Text that is
            // not a number is kept.
            var s = param.AsString() ?? "";
            string resolvedName;
            // Text made only of digits, such as a mark, is literal text and is written as is.
            if (preferName && !s.Trim().All(char.IsDigit) && TryResolveNameFromPossibleIdString(doc, s, out resolvedName))
            {
              cell.Value = resolvedName;
              break;
            }
            cell.Value = s;
            break;

          // An empty or non-positive reference writes an empty cell. Otherwise the referenced name
          // is written when the column prefers names or the name has a letter or one of ° ϕ Ø. A
          // name like '1234', with no letters, falls through to the numeric id.
          case StorageType.ElementId:
            var id = param.AsElementId();
            if (id == null || GetElementIdValueCompat(id) <= 0)
            {
              cell.Value = "";
              break;
            }

            var nameStr = ResolveElementIdParamName(doc, param, id);
            if (!string.IsNullOrWhiteSpace(nameStr))
            {
              if (preferName)
              {
                cell.Value = nameStr;
                break;
              }

              if (LooksLikeTextLabel(nameStr) || nameStr.Contains("E"))
              {
                cell.Value = nameStr;
                break;
              }
            }

            // The id is written as a number, which import turns back into the same id through the
            // numeric branch of TryResolveElementId_Generic.
            cell.Value = GetElementIdValueCompat(id);
            break;

          default:
            {
              cell.Value = GetParamValueAsStringSafe(doc, param);
              break;
            }
        }
      }
      catch
      {
        cell.Value = GetParamValueAsStringSafe(doc, param);
      }
    }

    /// <summary>
    /// Returns the referenced element's own name, except for the built-in family and
    /// family-and-type parameters when the target is a type. Then it returns the family alone or
    /// 'Family: Type': family 'Door' with type '900' gives 'Door' and 'Door: 900', and an empty
    /// family name falls back to the type name. Any exception gives an empty string.
    /// </summary>
    private static string ResolveElementIdParamName(Document doc, Parameter param, ElementId id)
    {
      try
      {
        var el = doc?.GetElement(id);
        if (el == null) return "";

        // -1 stands in when the definition is not internal or cannot be read; it matches neither
        // family parameter checked below.
        BuiltInParameter bip = unchecked((BuiltInParameter)(-1L));
        try
        {
          var def = param.Definition as InternalDefinition;
          if (def != null)
            bip = def.BuiltInParameter;
        }
        catch { }

        var et = el as ElementType;
        if (et != null)
        {
          if ((long)bip == (long)BuiltInParameter.ELEM_FAMILY_PARAM || (long)bip == (long)BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM)
          {
            // Combine family and type as the standard [Family: Type] string.
            string fam = "";
            try { fam = et.FamilyName ?? ""; } catch { }
            if ((long)bip == (long)BuiltInParameter.ELEM_FAMILY_PARAM)
              return string.IsNullOrWhiteSpace(fam) ? et.Name : fam;
            return (string.IsNullOrWhiteSpace(fam) ? "" : fam + ": ") + et.Name;
          }
        }

        // Always return the referenced element's own name so the Excel column is a clean pure name.
        return el.Name ?? "";
      }
      catch
      {
        return "";
      }
    }

    /// <summary>
    /// Returns true when the text has any letter or one of °, ϕ, Ø. Digits and punctuation alone
    /// give false, so '12.5' is not a label but 'Ø12' is.
    /// </summary>
    private static bool LooksLikeTextLabel(string s)
    {
      if (string.IsNullOrWhiteSpace(s)) return false;
      foreach (var ch in s)
      {
        if (char.IsLetter(ch)) return true;
        if (ch == '°' || ch == 'ϕ' || ch == 'Ø') return true;
      }
      return false;
    }

    /// <summary>
    /// Parses text like '250 mm' to 250 when the unit passes the whitelist. The number is tried
    /// with the invariant culture, then the current culture, then with ',' turned into '.'. Under a
    /// culture with '.' decimals, '12,5 kN' still gives 12.5, while '2 Levels' fails because
    /// 'Levels' is not a listed unit.
    /// </summary>
    private static bool TryParseNumberWithUnitToDouble(string s, out double value)
    {
      value = 0;
      if (string.IsNullOrWhiteSpace(s)) return false;
      var m = NumberWithUnitRegex.Match(s);
      if (!m.Success) return false;
      if (!IsWhitelistedUnit(m.Groups[2].Value))
        return false;
      var numText = m.Groups[1].Value;
      if (double.TryParse(numText, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
      if (double.TryParse(numText, NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return true;
      numText = numText.Replace(',', '.');
      return double.TryParse(numText, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Treats text as a possible element id. '-1', '0' or any other non-positive number gives an
    /// empty name and true. A positive number gives the element's name, or empty when no element or
    /// name exists. Anything that is not an integer returns false, so the caller keeps the text.
    /// </summary>
    private static bool TryResolveNameFromPossibleIdString(Document doc, string s, out string name)
    {
      name = null;
      if (doc == null) return false;
      if (string.IsNullOrWhiteSpace(s)) return false;
      s = s.Trim();
      if (s == "-1" || s == "0") { name = ""; return true; }
      long asLong;
      if (!long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out asLong) &&
          !long.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out asLong))
        return false;
      if (asLong <= 0) { name = ""; return true; }
      var el = doc.GetElement(CreateElementIdCompat(asLong));
      name = el?.Name;
      if (string.IsNullOrWhiteSpace(name)) name = "";
      return true;
    }

    /// <summary>
    /// Reads the definition's data type through reflection and returns true when its text contains
    /// 'boolean'. It returns false when GetDataType is absent, returns null or throws.
    /// </summary>
    private static bool IsYesNoParam(Parameter param)
    {
      try
      {
        var def = param.Definition;
        if (def == null) return false;
        var mi = def.GetType().GetMethod("GetDataType", BindingFlags.Public | BindingFlags.Instance);
        if (mi == null) return false;
        var dataType = mi.Invoke(def, null);
        if (dataType == null) return false;
        return dataType.ToString().IndexOf("boolean", StringComparison.OrdinalIgnoreCase) >= 0;
      }
      catch { return false; }
    }

    /// <summary>
    /// Accepts true/yes/on/checked and false/no/off/unchecked in any case, with surrounding spaces.
    /// Anything else returns false.
    /// </summary>
    private static bool TryParseBoolLike(string s, out bool value)
    {
      value = false;
      if (string.IsNullOrWhiteSpace(s)) return false;
      switch (s.Trim().ToLowerInvariant())
      {
        case "true": case "yes": case "on": case "checked":
          value = true;
          return true;
        case "false": case "no": case "off": case "unchecked":
          value = false;
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Converts an internal value to the unit that the project's format options give for the
    /// parameter's spec. It calls GetFormatOptions, GetUnitTypeId and the two-argument
    /// UnitUtils.ConvertFromInternalUnits through reflection. If any step is missing, null or
    /// throws, the internal value is returned unchanged and the cell holds internal units.
    /// </summary>
    private static double ConvertFromInternalToDisplayUnitsSafe(Document doc, Parameter param, double internalValue)
    {
      if (doc == null) return internalValue;
      try
      {
        var units = doc.GetUnits();
        var specTypeId = GetSpecTypeIdFromParameter(param);
        if (units == null || specTypeId == null)
          return internalValue;

        var getFmt = units.GetType().GetMethod("GetFormatOptions", BindingFlags.Public | BindingFlags.Instance);
        if (getFmt == null)
          return internalValue;

        var fmt = getFmt.Invoke(units, new object[] { specTypeId });
        if (fmt == null) return internalValue;

        var getUnit = fmt.GetType().GetMethod("GetUnitTypeId", BindingFlags.Public | BindingFlags.Instance);
        if (getUnit == null) return internalValue;

        var unitTypeId = getUnit.Invoke(fmt, null);
        if (unitTypeId == null) return internalValue;

        var cmi = typeof(UnitUtils).GetMethods(BindingFlags.Public | BindingFlags.Static)
                  .FirstOrDefault(m => m.Name == "ConvertFromInternalUnits" && m.GetParameters().Length == 2);
        if (cmi == null) return internalValue;

        return (double)cmi.Invoke(null, new object[] { internalValue, unitTypeId });
      }
      catch
      {
        return internalValue;
      }
    }

    /// <summary>
    /// Current value as text, used for change detection and fallbacks: text as stored, integers as
    /// invariant digits, doubles as their formatted value string or invariant 'G' text, and
    /// references as the numeric id. On an exception it retries with AsValueString and then gives
    /// empty.
    /// </summary>
    private static string GetParamValueAsStringSafe(Document doc, Parameter param)
    {
      if (param == null) return "";
      try
      {
        switch (param.StorageType)
        {
          case StorageType.String:
            return param.AsString() ?? "";

          // Integers compare as invariant digits. A yes/no cell holding 'Yes' therefore differs
          // from the current '1', so a set is attempted and is counted only if the stored value
          // changes.
          case StorageType.Integer:
            {
              return param.AsInteger().ToString(CultureInfo.InvariantCulture);
            }

          case StorageType.Double:
            {
              var vs = param.AsValueString();
              if (!string.IsNullOrWhiteSpace(vs)) return vs;
              return param.AsDouble().ToString("G", CultureInfo.InvariantCulture);
            }

          case StorageType.ElementId:
            {
              var id = param.AsElementId();
              if (id == null) return "";
              return GetElementIdValueCompat(id).ToString(CultureInfo.InvariantCulture);
            }

          default:
            return param.AsValueString() ?? "";
        }
      }
      catch
      {
        try { return param.AsValueString() ?? ""; }
        catch { return ""; }
      }
    }

    /// <summary>
    /// Sets a parameter from cell text according to its storage type and reports the reason for any
    /// failure in error. Integers accept whole numbers, then boolean words for yes/no parameters,
    /// then ParamValueUtil. References go through TryResolveElementId_Generic. Doubles must be
    /// plain numbers in project display units. Any exception becomes the error text.
    /// </summary>
    private static bool TrySetParameterFromExcelString_ProjectUnits(Document doc, Parameter param, string raw, out string error)
    {
      error = null;
      if (param == null)
      {
        error = "Parameter is null.";
        return false;
      }
      if (param.IsReadOnly)
      {
        error = "Parameter is read-only.";
        return false;
      }

      raw = (raw ?? "").Trim();

      try
      {
        switch (param.StorageType)
        {
          case StorageType.String:
            // Text parameters take the trimmed cell text directly, so an empty cell clears them.
            // If Set returns false, the failure has no error text, and import does not report it.
            return param.Set(raw);

          case StorageType.Integer:
            if (string.IsNullOrWhiteSpace(raw))
            {
              error = "Empty value for integer.";
              return false;
            }

            int iv;
            // Whole numbers are parsed with the invariant culture and then the current culture.
            // For example, '3' sets 3, and 'Yes' sets 1 on a parameter that IsYesNoParam accepts.
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out iv) ||
                int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out iv))
              return param.Set(iv);

            bool b;
            if (IsYesNoParam(param) && TryParseBoolLike(raw, out b))
              return param.Set(b ? 1 : 0);

            // Other text, such as an enumeration label exported as a name, is handed to
            // ParamValueUtil.
            return PelveRio.ParaFlow.Core.ParamValueUtil.TrySetValueFromString(doc, param, raw, out error);

          case StorageType.ElementId:
            {
              if (string.IsNullOrWhiteSpace(raw))
              {
                error = "Empty value for ElementId.";
                return false;
              }

              ElementId asId;
              string resolveErr;
              // When resolution fails, the resolver's message, such as a missing level name, is
              // returned as is.
              if (TryResolveElementId_Generic(doc, param, raw, out asId, out resolveErr))
                return param.Set(asId);

              if (!string.IsNullOrWhiteSpace(resolveErr))
              {
                error = resolveErr;
                return false;
              }

              return PelveRio.ParaFlow.Core.ParamValueUtil.TrySetValueFromString(doc, param, raw, out error);
            }

          case StorageType.Double:
            if (string.IsNullOrWhiteSpace(raw))
            {
              error = "Empty value for numeric parameter.";
              return false;
            }

            // Unit text is not accepted here: '10 mm' is rejected with a message, while '10'
            // passes, and so does '10,5' under a comma-decimal culture.
            double displayVal;
            if (!TryParsePlainDouble(raw, out displayVal))
            {
              error = "Not a numeric value. Please enter a number (e.g., 10 or 10.5).";
              return false;
            }

            double internalVal;
            string convErr;
            // The cell value is read in the project's display unit, so with millimetres as the
            // length unit, 3048 is stored as 10 ft internally. If the unit conversion cannot be
            // set up, the raw text is handed to ParamValueUtil.
            if (TryConvertDisplayToInternal(doc, param, displayVal, out internalVal, out convErr))
              return param.Set(internalVal);

            return PelveRio.ParaFlow.Core.ParamValueUtil.TrySetValueFromString(doc, param, raw, out error);

          default:
            return PelveRio.ParaFlow.Core.ParamValueUtil.TrySetValueFromString(doc, param, raw, out error);
        }
      }
      catch (Exception ex)
      {
        error = ex.Message;
        return false;
      }
    }


    /// <summary>
    /// Looks up a type by its exact trimmed name, ignoring case. A name shared by several types is
    /// not in the cache, so it returns false.
    /// </summary>
    private static bool TryResolveElementIdFromTypeName(Document doc, string name, out ElementId id)
    {
      id = null;
      if (doc == null) return false;
      name = (name ?? "").Trim();
      if (string.IsNullOrWhiteSpace(name)) return false;
      EnsureTypeNameCache(doc);
      ElementId found;
      if (_typeNameToIdCache != null && _typeNameToIdCache.TryGetValue(name, out found) && found != null && GetElementIdValueCompat(found) > 0)
      {
        id = found;
        return true;
      }
      return false;
    }

    /// <summary>
    /// Builds the type-name map for the document. A name seen once maps to its type. A name seen
    /// again is removed and recorded in _typeNameAmbiguous, so later types with that name are
    /// ignored. For example, types named 'Standard' in two families leave 'Standard' unresolvable.
    /// If the collector throws, both collections stay empty.
    /// </summary>
    private static void EnsureTypeNameCache(Document doc)
    {
      if (doc == null) return;
      int key = doc.GetHashCode();
      if (_typeNameToIdCache != null && _typeNameAmbiguous != null && _typeNameCacheDocKey == key)
        return;
      _typeNameCacheDocKey = key;
      _typeNameToIdCache = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
      _typeNameAmbiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      IEnumerable<ElementType> collector;
      try
      {
        collector = new FilteredElementCollector(doc).WhereElementIsElementType().ToElements().OfType<ElementType>();
      }
      catch { return; }
      foreach (var t in collector)
      {
        if (t == null) continue;
        var n = (t.Name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(n)) continue;
        if (_typeNameAmbiguous.Contains(n)) continue;
        if (_typeNameToIdCache.ContainsKey(n))
        {
          _typeNameToIdCache.Remove(n);
          _typeNameAmbiguous.Add(n);
        }
        else
        {
          _typeNameToIdCache[n] = t.Id;
        }
      }
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture. NumberStyles.Float allows no
    /// thousands separator, so '1,000' fails under the invariant culture, and its meaning then
    /// depends on the current culture.
    /// </summary>
    private static bool TryParsePlainDouble(string s, out double v)
    {
      if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return true;
      if (double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out v)) return true;

      return false;
    }

    /// <summary>
    /// The inverse of ConvertFromInternalToDisplayUnitsSafe, using the same reflection steps. Here
    /// each missing step returns false with a message naming it, instead of passing the value
    /// through.
    /// </summary>
    private static bool TryConvertDisplayToInternal(Document doc, Parameter param, double displayValue, out double internalVal, out string error)
    {
      internalVal = 0;
      error = null;
      try
      {
        var units = doc.GetUnits();
        var specTypeId = GetSpecTypeIdFromParameter(param);
        if (units == null || specTypeId == null)
        {
          error = "Could not resolve units/spec for parameter.";
          return false;
        }

        var getFmt = units.GetType().GetMethod("GetFormatOptions", BindingFlags.Public | BindingFlags.Instance);
        if (getFmt == null) { error = "GetFormatOptions not found."; return false; }

        var fmt = getFmt.Invoke(units, new object[] { specTypeId });
        if (fmt == null) { error = "FormatOptions is null."; return false; }

        var getUnit = fmt.GetType().GetMethod("GetUnitTypeId", BindingFlags.Public | BindingFlags.Instance);
        if (getUnit == null) { error = "GetUnitTypeId not found."; return false; }

        var unitTypeId = getUnit.Invoke(fmt, null);
        if (unitTypeId == null) { error = "UnitTypeId is null."; return false; }

        var cmi = typeof(UnitUtils).GetMethods(BindingFlags.Public | BindingFlags.Static)
                  .FirstOrDefault(m => m.Name == "ConvertToInternalUnits" && m.GetParameters().Length == 2);
        if (cmi == null) { error = "ConvertToInternalUnits not found."; return false; }

        internalVal = (double)cmi.Invoke(null, new object[] { displayValue, unitTypeId });
        return true;
      }
      catch (Exception ex)
      {
        error = ex.Message;
        return false;
      }
    }


    /// <summary>
    /// Returns the definition's data type object by reflection, or null when the method is absent
    /// or throws. Both unit converters give up when this is null.
    /// </summary>
    private static object GetSpecTypeIdFromParameter(Parameter param)
    {
      try
      {
        var def = param.Definition;
        if (def == null) return null;

        var mi = def.GetType().GetMethod("GetDataType", BindingFlags.Public | BindingFlags.Instance);
        if (mi != null) return mi.Invoke(def, null);
        return null;
      }
      catch { return null; }
    }

    /// <summary>
    /// Reads an ElementId's number through the Value property when the type has it, otherwise
    /// through IntegerValue. A null id, or neither property readable, gives 0. Callers treat only
    /// values above 0 as real references.
    /// </summary>
    private static long GetElementIdValueCompat(ElementId id)
    {
      if (id == null) return 0;

      var p1 = typeof(ElementId).GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
      if (p1 != null)
      {
        try
        {
          var v = p1.GetValue(id, null);
          if (v is long) return (long)v;
          if (v is int) return (int)v;
        }
        catch { }
      }

      var p2 = typeof(ElementId).GetProperty("IntegerValue", BindingFlags.Public | BindingFlags.Instance);
      if (p2 != null)
      {
        try
        {
          var v = p2.GetValue(id, null);
          if (v is int) return (int)v;
          if (v is long) return (long)v;
        }
        catch { }
      }

      return 0;
    }

    /// <summary>
    /// Builds an ElementId through a long constructor when ElementId has one; otherwise the value
    /// is cast to int first.
    /// </summary>
    private static ElementId CreateElementIdCompat(long rawId)
    {
      var ctor = typeof(ElementId).GetConstructor(new Type[] { typeof(long) });
      if (ctor != null)
        return (ElementId)ctor.Invoke(new object[] { rawId });
      return new ElementId((long)(int)rawId);
    }

    /// <summary>
    /// Styles row 1, up to its last used cell, as the header band, widens columns so the longer of
    /// the name line and the scope line fits, and turns on an autofilter. For example,
    /// 'Mark\n(Instance)' gives a name width of 4×1.35+5=10.4 and a scope width of 10×1.05+3=13.5,
    /// so a narrower column is raised to the minimum of 14.
    /// </summary>
    private static void ApplyHeaderStyleAndFilter(IXLWorksheet ws)
    {
      var lastCell = ws.Row(1).LastCellUsed();
      if (lastCell == null) return;
      int lastCol = lastCell.Address.ColumnNumber;

      ws.Row(1).Height = 50;

      var header = ws.Range(1, 1, 1, lastCol);
      header.Style.Font.Bold = true;
      header.Style.Font.FontColor = XLColor.White;
      header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
      header.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
      header.Style.Alignment.WrapText = true;

      header.Style.Fill.PatternType = XLFillPatternValues.Solid;
      header.Style.Fill.BackgroundColor = XLColor.FromHtml("#173559");

      header.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
      header.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
      header.Style.Border.OutsideBorderColor = XLColor.White;
      header.Style.Border.InsideBorderColor = XLColor.White;

      for (int c = 1; c <= lastCol; c++)
      {
        var txt = ws.Cell(1, c).GetString() ?? "";
        int newline = txt.IndexOf('\n');
        string nameLine = newline >= 0 ? txt.Substring(0, newline) : txt;
        string subLine = newline >= 0 ? txt.Substring(newline + 1) : "";
        double nameWidth = nameLine.Length * 1.35 + 5;
        double subWidth = subLine.Length * 1.05 + 3;
        double desired = Math.Max(14, Math.Max(nameWidth, subWidth));
        if (ws.Column(c).Width < desired)
          ws.Column(c).Width = desired;
      }

      header.SetAutoFilter();
    }

    /// <summary>
    /// Shades the UniqueId and ElementId data cells from row 2 to the sheet's last used row. A
    /// sheet with no data rows is left alone.
    /// </summary>
    private static void ApplyIdColumnsStyle(IXLWorksheet ws)
    {
      var lastCell = ws.LastCellUsed();
      if (lastCell == null) return;
      int lastRow = lastCell.Address.RowNumber;
      if (lastRow < 2) return;

      var idRange = ws.Range(2, 1, lastRow, 2);
      idRange.Style.Fill.PatternType = XLFillPatternValues.Solid;
      idRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#F2F2F2");
      idRange.Style.Font.FontColor = XLColor.FromHtml("#404040");
      idRange.Style.Border.OutsideBorder = XLBorderStyleValues.None;
      idRange.Style.Border.InsideBorder = XLBorderStyleValues.None;
      idRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
    }

    /// <summary>
    /// Maps each header name to its 1-based column, using the text before the first line break,
    /// trimmed, so 'Mark\n(Instance)' maps to 'Mark'. Names are case-insensitive, the first column
    /// with a name wins, and blank headers are skipped.
    /// </summary>
    private static Dictionary<string, int> ReadHeader(IXLWorksheet ws)
    {
      var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      var lastCell = ws.Row(1).LastCellUsed();
      if (lastCell == null) return map;

      int lastCol = lastCell.Address.ColumnNumber;
      for (int c = 1; c <= lastCol; c++)
      {
        var n = ws.Cell(1, c).GetString() ?? "";
        int newline = n.IndexOf('\n');
        if (newline >= 0) n = n.Substring(0, newline);
        n = n.Trim();
        if (!string.IsNullOrWhiteSpace(n) && !map.ContainsKey(n))
          map.Add(n, c);
      }
      return map;
    }

    /// <summary>
    /// Rebuilds descriptors from the META sheet. It finds the first column-A cell reading
    /// 'ParamName', then takes each row below that has a name, an IsInstance of 1/0/true/false in
    /// column 3 and an optional GUID in column 4. It returns false only when there is no META
    /// sheet. A sheet that is empty or has no header row returns true with an empty list, and the
    /// caller then falls back to the data header. Kind and Notes are not read back.
    /// </summary>
    private static bool TryReadMetaParams(XLWorkbook wb, out List<ParamDescriptor> list)
    {
      list = new List<ParamDescriptor>();
      if (!wb.Worksheets.Any(w => string.Equals(w.Name, MetaSheet, StringComparison.OrdinalIgnoreCase)))
        return false;

      var meta = wb.Worksheet(MetaSheet);
      var lastCell = meta.Column(1).LastCellUsed();
      if (lastCell == null) return true;
      int lastRow = lastCell.Address.RowNumber;

      int headerRow = -1;
      for (int r = 1; r <= lastRow; r++)
      {
        var a1 = meta.Cell(r, 1).GetString().Trim();
        if (string.Equals(a1, "ParamName", StringComparison.OrdinalIgnoreCase))
        {
          headerRow = r;
          break;
        }
      }
      if (headerRow < 0) return true;

      for (int r = headerRow + 1; r <= lastRow; r++)
      {
        var name = meta.Cell(r, 1).GetString().Trim();
        if (string.IsNullOrWhiteSpace(name)) continue;
        var instStr = meta.Cell(r, 3).GetString().Trim();
        // Rows whose IsInstance cell holds anything else, including a blank, are skipped.
        if (instStr != "1" && instStr != "0" && !string.Equals(instStr, "true", StringComparison.OrdinalIgnoreCase) && !string.Equals(instStr, "false", StringComparison.OrdinalIgnoreCase))
          continue;
        bool isInst = instStr == "1" || string.Equals(instStr, "true", StringComparison.OrdinalIgnoreCase);
        var guidStr = meta.Cell(r, 4).GetString().Trim();
        Guid? guid = null;
        Guid tmp;
        if (Guid.TryParse(guidStr, out tmp)) guid = tmp;
        list.Add(new ParamDescriptor
        {
          Name = name,
          IsInstance = isInst,
          IsShared = guid.HasValue,
          SharedGuid = guid
        });
      }
      return true;
    }

    /// <summary>
    /// Lays out the META sheet: title, project and summary lines in rows 1 to 3, a colour legend in
    /// row 5, column headers in row 7, and one row per parameter from row 8. TryReadMetaParams
    /// relies on 'ParamName' in column A, IsInstance as 1/0 in column 3 and the GUID in column 4.
    /// </summary>
    private static void WriteMetaSheet(IXLWorksheet meta, Document doc, List<ParamDescriptor> selectedParams)
    {
      // Merges columns A to E of the given row and writes one left-aligned line of text.
      void SubtitleRow(int row, string text)
      {
        var r = meta.Range(row, 1, row, 5);
        r.Merge();
        r.Value = text;
        r.Style.Font.FontColor = XLColor.FromHtml("#374151");
        r.Style.Font.FontSize = 10;
        r.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        r.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        r.Style.Alignment.Indent = 1;
        meta.Row(row).Height = 18;
      }

      void LegendChip(int col, string label, string fillHex, string textHex)
      {
        var c = meta.Cell(5, col);
        c.Value = label;
        c.Style.Fill.PatternType = XLFillPatternValues.Solid;
        c.Style.Fill.BackgroundColor = XLColor.FromHtml(fillHex);
        c.Style.Font.FontColor = XLColor.FromHtml(textHex);
        c.Style.Font.Bold = true;
        c.Style.Font.FontSize = 10;
        c.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        c.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        c.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        c.Style.Border.OutsideBorderColor = XLColor.FromHtml("#D1D5DB");
      }

      var title = meta.Range(1, 1, 1, 5);
      title.Merge();
      title.Value = "VELMETIX Tools — ParaFlow Export Metadata";
      title.Style.Fill.PatternType = XLFillPatternValues.Solid;
      title.Style.Fill.BackgroundColor = XLColor.FromHtml("#173559");
      title.Style.Font.FontColor = XLColor.White;
      title.Style.Font.Bold = true;
      title.Style.Font.FontSize = 14;
      title.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
      title.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
      title.Style.Alignment.Indent = 1;
      meta.Row(1).Height = 32;

      string projectName = "";
      try { projectName = doc?.Title ?? ""; } catch { }
      // Local export time, shown only in the summary line.
      string when = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
      int paramCount = selectedParams?.Count ?? 0;

      SubtitleRow(2, "Project: " + (string.IsNullOrWhiteSpace(projectName) ? "(untitled)" : projectName));

      int summaryRow = 3;
      // The summary line gives the export time and the parameter count, and a count of 1 drops the
      // plural 's'.
      SubtitleRow(summaryRow, $"Exported {when}  ·  {paramCount} parameter{(paramCount == 1 ? "" : "s")}  ·  Re-import via Categories tab to write changes back to Revit.");

      meta.Row(4).Height = 8;

      meta.Cell(5, 1).Value = "Legend:";
      meta.Cell(5, 1).Style.Font.Bold = true;
      meta.Cell(5, 1).Style.Font.FontColor = XLColor.FromHtml("#374151");
      meta.Cell(5, 1).Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
      // The legend chips use the same fills and text colours as the parameter rows written below.
      LegendChip(2, "Instance", "#E7F3E7", "#2D5C2D");
      LegendChip(3, "Type", "#FFFAEA", "#5C4500");
      LegendChip(4, "Read-only", "#FCEDED", "#7A2F2F");
      meta.Row(5).Height = 22;

      meta.Row(6).Height = 8;

      int headerRow = 7;
      // The column order is read by position in TryReadMetaParams: name in A, IsInstance in C,
      // GUID in D.
      var hs = new[] { "ParamName", "Kind", "IsInstance", "SharedGuid", "Notes" };
      for (int c = 0; c < hs.Length; c++) meta.Cell(headerRow, c + 1).Value = hs[c];
      var headerRange = meta.Range(headerRow, 1, headerRow, hs.Length);
      headerRange.Style.Fill.PatternType = XLFillPatternValues.Solid;
      headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#173559");
      headerRange.Style.Font.FontColor = XLColor.White;
      headerRange.Style.Font.Bold = true;
      headerRange.Style.Font.FontSize = 10;
      headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
      headerRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
      headerRange.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
      headerRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
      headerRange.Style.Border.OutsideBorderColor = XLColor.White;
      headerRange.Style.Border.InsideBorderColor = XLColor.White;
      meta.Row(headerRow).Height = 24;

      int r = headerRow + 1;
      for (int i = 0; i < paramCount; i++)
      {
        int row = r + i;
        var pd = selectedParams[i];
        // Read-only is checked first, so a read-only type parameter is listed as 'Read-only',
        // while column 3 still records its instance flag.
        string scope = pd.IsReadOnly ? "Read-only" : pd.IsInstance ? "Instance" : "Type";
        string notes = pd.IsReadOnly ? "Read-only on element — value pulled from schedule render."
                        : pd.IsShared ? "Shared parameter"
                        : "Project/built-in parameter";

        meta.Cell(row, 1).Value = pd.Name ?? "";
        meta.Cell(row, 2).Value = scope;
        // Written as 1 or 0, the form TryReadMetaParams accepts.
        meta.Cell(row, 3).Value = pd.IsInstance ? 1 : 0;
        meta.Cell(row, 4).Value = pd.SharedGuid.HasValue ? pd.SharedGuid.Value.ToString() : "";
        meta.Cell(row, 5).Value = notes;

        var rowFill = pd.IsReadOnly ? XLColor.FromHtml("#FCEDED")
                      : pd.IsInstance ? XLColor.FromHtml("#E7F3E7")
                      : XLColor.FromHtml("#FFFAEA");
        var rowText = pd.IsReadOnly ? XLColor.FromHtml("#7A2F2F")
                      : pd.IsInstance ? XLColor.FromHtml("#2D5C2D")
                      : XLColor.FromHtml("#5C4500");

        var rowRange = meta.Range(row, 1, row, hs.Length);
        rowRange.Style.Fill.PatternType = XLFillPatternValues.Solid;
        rowRange.Style.Fill.BackgroundColor = rowFill;

        meta.Cell(row, 1).Style.Font.Bold = true;
        meta.Cell(row, 1).Style.Font.FontColor = XLColor.FromHtml("#111827");

        var scopeCell = meta.Cell(row, 2);
        scopeCell.Style.Font.FontColor = rowText;
        scopeCell.Style.Font.Bold = true;
        scopeCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        var instCell = meta.Cell(row, 3);
        instCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        instCell.Style.Font.FontColor = XLColor.FromHtml("#374151");

        var guidCell = meta.Cell(row, 4);
        guidCell.Style.Font.FontColor = XLColor.FromHtml("#6B7280");
        guidCell.Style.Font.FontSize = 9;

        var notesCell = meta.Cell(row, 5);
        notesCell.Style.Font.FontColor = XLColor.FromHtml("#374151");
        notesCell.Style.Font.Italic = true;

        rowRange.Style.Border.OutsideBorder = XLBorderStyleValues.Hair;
        rowRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#D1D5DB");
        rowRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
      }

      meta.Column(1).Width = 32;
      meta.Column(2).Width = 12;
      meta.Column(3).Width = 12;
      meta.Column(4).Width = 38;
      meta.Column(5).Width = 50;

      // Freezes rows 1 to 7, title through column headers, so they stay visible while scrolling.
      meta.SheetView.FreezeRows(headerRow);
      try
      {
        meta.Range(headerRow, 1, headerRow, hs.Length).SetAutoFilter();
      }
      catch { }
    }

    /// <summary>
    /// Fallback descriptors built from header names: every column except UniqueId and ElementId
    /// becomes a non-shared descriptor marked as a type parameter. ResolveParameterCached also
    /// tries the name as an instance parameter, so this flag does not block instance values.
    /// </summary>
    private static List<ParamDescriptor> BuildParamsFromDataHeader(Dictionary<string, int> header)
    {
      var list = new List<ParamDescriptor>();
      foreach (var kv in header)
      {
        var colName = kv.Key;
        if (FixedCols.Any(x => string.Equals(x, colName, StringComparison.OrdinalIgnoreCase)))
          continue;

        list.Add(new ParamDescriptor { Name = colName, IsInstance = false, IsShared = false, SharedGuid = null });
      }
      return list;
    }

    /// <summary>
    /// Makes a worksheet name that Excel accepts: a blank name becomes 'Sheet', the characters \ /
    /// ? * [ ] : become '_', and the name is cut to 31 characters. A clash, ignoring case, gets '
    /// (2)', ' (3)' and so on, with the base shortened to stay within 31. A 31-character name seen
    /// twice becomes its first 27 characters plus ' (2)'.
    /// </summary>
    private static string MakeSafeSheetName(string raw, HashSet<string> used)
    {
      raw = (raw ?? "").Trim();
      if (string.IsNullOrWhiteSpace(raw)) raw = "Sheet";
      foreach (var ch in new[] { '\\', '/', '?', '*', '[', ']', ':' }) raw = raw.Replace(ch, '_');

      const int max = 31;
      if (raw.Length > max) raw = raw.Substring(0, max);

      string baseName = raw;
      string final = baseName;
      int n = 2;
      while (used.Contains(final))
      {
        string suffix = $" ({n})";
        int allowed = Math.Max(1, max - suffix.Length);
        final = (baseName.Length > allowed ? baseName.Substring(0, allowed) : baseName) + suffix;
        n++;
      }
      used.Add(final);
      return final;
    }

    /// <summary>
    /// Walks the project's binding map and returns true or false for the first matching definition
    /// bound as an instance or a type. A definition matches by shared GUID, by being the same
    /// object, or by having the same name compared ordinally. Null means no match, no binding map,
    /// or an exception.
    /// </summary>
    public static bool? TryGetIsInstanceFromBindings(Document doc, Definition definition, Guid? sharedGuid)
    {
      try
      {
        var bm = doc?.ParameterBindings;
        if (bm == null) return null;

        var it = bm.ForwardIterator();
        it.Reset();
        while (it.MoveNext())
        {
          var d = it.Key as Definition;
          if (d == null) continue;

          bool match = false;
          if (sharedGuid.HasValue)
          {
            var ed = d as ExternalDefinition;
            if (ed != null)
              match = ed.GUID == sharedGuid.Value;
          }
          if (!match && definition != null)
          {
            if (ReferenceEquals(d, definition))
              match = true;
            else if (string.Equals(d.Name, definition.Name, StringComparison.Ordinal))
              match = true;
          }

          if (match)
          {
            var eb = it.Current as ElementBinding;
            if (eb is InstanceBinding) return true;
            if (eb is TypeBinding) return false;
          }
        }
      }
      catch { }

      return null;
    }

    /// <summary>
    /// Returns the name of the parameter behind a schedule field. A positive id gives the
    /// ParameterElement's name and a negative id the label of the built-in parameter. An invalid
    /// id, or any exception, keeps the field's own name.
    /// </summary>
    private static string GetRealParameterNameFromField(Document doc, ScheduleField f)
    {
      string name = f.GetName();
      if (f.ParameterId != ElementId.InvalidElementId)
      {
        long rawId = GetElementIdValueCompat(f.ParameterId);
        if (rawId > 0)
        {
          try
          {
            var paramElement = doc.GetElement(f.ParameterId) as ParameterElement;
            if (paramElement != null) name = paramElement.Name;
          }
          catch { }
        }
        else
        {
          try
          {
            name = LabelUtils.GetLabelFor((BuiltInParameter)rawId);
          }
          catch { }
        }
      }
      return name;
    }

    /// <summary>
    /// Single-schedule entry point; it works as ExportMultipleSchedules does with a one-item list.
    /// </summary>
    public static void ExportViewSchedule(Document doc, ViewSchedule schedule, string filePath, bool cleanMode = false, Action<int, string> reportProgress = null, bool viewOnly = false)
    {
      ExportMultipleSchedules(doc, new List<ViewSchedule> { schedule }, filePath, cleanMode, reportProgress, viewOnly);
    }

    /// <summary>
    /// Writes one sheet per schedule, named after it. Material takeoffs, key schedules, titleblock
    /// revision schedules, and every schedule when viewOnly is set are copied as rendered text; the
    /// others become element rows with ID columns. A META sheet of the element-based parameters is
    /// added unless viewOnly or cleanMode is set or there are none; for each name only the first
    /// occurrence is kept. Null or empty input returns without writing a file.
    /// </summary>
    public static void ExportMultipleSchedules(Document doc, List<ViewSchedule> schedules, string filePath, bool cleanMode = false, Action<int, string> reportProgress = null, bool viewOnly = false)
    {
      void Report(int percent, string message)
      {
        try { reportProgress?.Invoke(percent, message); }
        catch { }
      }

      if (schedules == null || schedules.Count == 0) return;

      Report(8, "[step:preparing] Preparing schedule export…");

      using (var wb = new XLWorkbook())
      {
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int scheduleIndex = 0;
        int scheduleCount = schedules.Count;

        var allCleanParams = new List<ParamDescriptor>();
        var allCleanParamNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var schedule in schedules)
        {
          scheduleIndex++;
          // Progress runs from 12 to 92: with 2 schedules the reports are 12+40=52 and 12+80=92.
          Report(12 + (int)(80.0 * scheduleIndex / scheduleCount), $"[step:writing] Writing schedule: {schedule.Name} ({scheduleIndex}/{scheduleCount})");
          var sheetName = MakeSafeSheetName(schedule.Name, usedNames);
          var ws = wb.Worksheets.Add(sheetName);

          if (viewOnly || schedule.Definition.IsMaterialTakeoff || schedule.Definition.IsKeySchedule || schedule.IsTitleblockRevisionSchedule)
          {
            WriteScheduleRendered(ws, schedule, cleanMode);
          }
          else
          {
            var paramsOut = WriteScheduleElementBased(doc, ws, schedule, cleanMode);

            if (paramsOut != null)
            {
              foreach (var p in paramsOut)
              {
                // HashSet.Add returns false for a name already present, ignoring case, so the
                // first schedule's descriptor for a name is the one recorded.
                if (p?.Name != null && allCleanParamNames.Add(p.Name))
                  allCleanParams.Add(p);
              }
            }
          }
        }

        if (!viewOnly && !cleanMode && allCleanParams.Count > 0)
        {
          Report(92, "[step:metadata] Writing metadata…");
          var meta = wb.Worksheets.Add(MetaSheet);
          WriteMetaSheet(meta, doc, allCleanParams);
        }

        Report(95, "[step:saving] Saving file…");
        try
        {
          wb.SaveAs(filePath);
        }
        catch (IOException ioEx)
        {
          throw new ExcelFileLockedException("The Excel file is open or locked.", ioEx);
        }
      }
    }

    /// <summary>
    /// Returns the parameters that were actually exported (for the meta sheet).
    /// </summary>
    private static List<ParamDescriptor> WriteScheduleElementBased(Document doc, IXLWorksheet ws, ViewSchedule schedule, bool cleanMode)
    {
      var def = schedule.Definition;
      var order = def.GetFieldOrder();
      // Collects the elements shown in the schedule view, excluding types.
      var elements = new FilteredElementCollector(doc, schedule.Id)
                     .WhereElementIsNotElementType()
                     .ToElements()
                     .ToList();

      // Filter to elements whose Category matches the schedule's primary category
      long primaryCat = GetElementIdValueCompat(def.CategoryId);
      if (primaryCat != GetElementIdValueCompat(ElementId.InvalidElementId))
      {
        elements = elements.Where(e => e?.Category != null && GetElementIdValueCompat(e.Category.Id) == primaryCat).ToList();
      }

      // The first remaining element, if any, is probed below to find parameters that are read-only
      // on real elements.
      var sampleElement = elements.FirstOrDefault();
      var outputParams = new List<ParamDescriptor>();

      bool keyIsFamilyAndType;
      // Builds one descriptor per visible field, in display order. Hidden fields are skipped, so
      // index i in outputParams is the i-th visible field.
      foreach (var fid in order)
      {
        var f = def.GetField(fid);
        if (f == null || f.IsHidden) continue;
        var raw = f.GetName();
        Guid? sguid = null;
        BuiltInParameter? bip = null;
        Definition definition = null;

        long id = GetElementIdValueCompat(f.ParameterId);

        // Negative parameter ids are built-in parameters. Positive ids point to ParameterElements,
        // whose name replaces the field heading and which supply the GUID for shared parameters.
        if (id < 0)
        {
          try { bip = (BuiltInParameter)(int)id; }
          catch { bip = null; }
        }
        else if (f.ParameterId != ElementId.InvalidElementId)
        {
          try
          {
            var el = doc.GetElement(f.ParameterId);
            var paramElement = el as ParameterElement;
            if (paramElement != null)
            {
              raw = paramElement.Name;
              definition = paramElement.GetDefinition();
            }
            var sharedEl = el as SharedParameterElement;
            if (sharedEl != null) sguid = sharedEl.GuidValue;
          }
          catch { }
        }

        var fieldType = f.FieldType;
        // A field is read-only when it is calculated, is not a plain instance or type field (such
        // as Count), or is listed by ParamReadOnlyHints.
        bool isCalcOrCount = f.IsCalculatedField
                          || (fieldType != ScheduleFieldType.Instance
                              && fieldType != ScheduleFieldType.ElementType)
                          || ParamReadOnlyHints.IsAlwaysReadOnly(bip, raw);

        // Scope comes from the field type. Other field types ask the project bindings and default
        // to instance.
        bool isInstance = (fieldType == ScheduleFieldType.ElementType)
                          ? false
                          : (fieldType == ScheduleFieldType.Instance)
                              ? true
                              : TryGetIsInstanceFromBindings(doc, definition, sguid) ?? true;

        var pd = new ParamDescriptor
        {
          Name = raw,
          IsInstance = isInstance,
          SharedGuid = sguid,
          IsShared = sguid.HasValue,
          BuiltIn = bip
        };

        // A field that looks editable is still marked read-only when the sample element's
        // parameter is read-only.
        if (!isCalcOrCount && sampleElement != null)
        {
          try
          {
            var prm = ParamAccess.FindParameter(sampleElement, pd);
            if (prm != null && prm.IsReadOnly)
              isCalcOrCount = true;
          }
          catch { }
        }

        outputParams.Add(new ParamDescriptor
        {
          Name = raw,
          IsInstance = isInstance,
          IsReadOnly = isCalcOrCount,
          IsShared = sguid.HasValue,
          SharedGuid = sguid,
          BuiltIn = bip
        });
      }

      // Finds the schedule body column used to key rows by type, and whether it holds type names
      // or family-and-type names.
      int keyColIdx = FindScheduleKeyColumnIndex(def, out var isTypeNameKey, out keyIsFamilyAndType);
      Dictionary<string, Dictionary<int, string>> bodyCache = null;
      if (keyColIdx >= 0) bodyCache = BuildScheduleBodyCache(schedule, keyColIdx);

      // Keep only elements whose type key appears in the schedule body
      if (isTypeNameKey && bodyCache != null && bodyCache.Count > 0)
      {
        var validKeys = new HashSet<string>(bodyCache.Keys, StringComparer.Ordinal);
        var filtered = elements.Where(el =>
        {
          var k = BuildTypeCacheKey(doc, el, keyIsFamilyAndType);
          return k != null && validKeys.Contains(k);
        }).ToList();
        // A filter that would remove every element is dropped, so a key mismatch never empties the
        // sheet.
        if (filtered.Count > 0)
          elements = filtered;
      }

      // Write the standard data
      WriteDataSheet(ws, doc, elements, outputParams, cleanMode, true);

      // Fill empty cells from the cached schedule body rows of the same type
      if (bodyCache != null && bodyCache.Count > 0 && elements.Count > 0)
      {
        int headerRowIndex = 2; // data starts row 2
        int bodyColIdx = cleanMode ? 1 : 3; // without clean mode, UID + ElementId occupy cols 1,2

        // The sheet row for element ei is 2 + ei, and the column for parameter pi is the first
        // parameter column + pi, matching WriteDataSheet's layout. The cached body row is read at
        // column pi, so body columns are taken to follow the visible fields in order. For example,
        // element 0 and parameter 1, with ID columns, is cell row 2, column 4, filled from body
        // column 1.
        for (int ei = 0; ei < elements.Count; ei++)
        {
          var el = elements[ei];
          var typeKey = BuildTypeCacheKey(doc, el, keyIsFamilyAndType) ?? "";
          Dictionary<int, string> cachedRow;
          if (!string.IsNullOrEmpty(typeKey) && bodyCache.TryGetValue(typeKey, out cachedRow))
          {
            for (int pi = 0; pi < outputParams.Count; pi++)
            {
              var r = headerRowIndex + ei;
              var c = bodyColIdx + pi;
              // Only write if the current value is empty
              if (string.IsNullOrEmpty(ws.Cell(r, c).GetString()))
              {
                string cachedVal;
                if (cachedRow.TryGetValue(pi, out cachedVal) && !string.IsNullOrEmpty(cachedVal))
                  ws.Cell(r, c).Value = cachedVal;
              }
            }
          }
        }
      }

      return outputParams;
    }

    /// <summary>
    /// Builds the key that matches an element to schedule body rows: its type name, or 'Family:
    /// Type' when the key column is Family and Type and the type has a family name. It returns null
    /// when the element has no type or the lookup throws.
    /// </summary>
    private static string BuildTypeCacheKey(Document doc, Element el, bool familyAndType)
    {
      try
      {
        var typeId = el.GetTypeId();
        if (typeId == null || typeId == ElementId.InvalidElementId) return null;
        var type = doc.GetElement(typeId);
        if (type == null) return null;
        var name = type.Name ?? "";
        if (!familyAndType) return name;
        var fam = (type as ElementType)?.FamilyName;
        return string.IsNullOrEmpty(fam) ? name : fam + ": " + name;
      }
      catch { return null; }
    }

    /// <summary>
    /// Returns the key column's index among visible fields. This is the first instance or type
    /// field showing Family and Type or Type, flagged as a type-name key; failing that, the first
    /// instance or type field, unflagged; otherwise -1. Hidden fields are not counted.
    /// </summary>
    private static int FindScheduleKeyColumnIndex(ScheduleDefinition def, out bool isTypeNameKey, out bool keyIsFamilyAndType)
    {
      isTypeNameKey = false;
      keyIsFamilyAndType = false;
      int header = 0;
      foreach (var fid in def.GetFieldOrder())
      {
        var f = def.GetField(fid);
        if (f == null || f.IsHidden) continue;
        if (f.FieldType == ScheduleFieldType.Instance || f.FieldType == ScheduleFieldType.ElementType)
        {
          long pid = GetElementIdValueCompat(f.ParameterId);
          if (pid == (long)BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM || pid == (long)BuiltInParameter.ELEM_TYPE_PARAM)
          {
            isTypeNameKey = true;
            keyIsFamilyAndType = (pid == (long)BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM);
            return header;
          }
        }
        header++;
      }

      header = 0;
      foreach (var fid in def.GetFieldOrder())
      {
        var f = def.GetField(fid);
        if (f == null || f.IsHidden) continue;
        if (f.FieldType == ScheduleFieldType.Instance || f.FieldType == ScheduleFieldType.ElementType)
          return header;
        header++;
      }
      return -1;
    }

    /// <summary>
    /// Maps each distinct key-column text to all the cell texts of the first body row that carries
    /// it, keyed by body column. Only rows whose key cell is a parameter cell are used, and later
    /// rows with the same key are ignored. An exception returns whatever was collected so far.
    /// </summary>
    private static Dictionary<string, Dictionary<int, string>> BuildScheduleBodyCache(ViewSchedule schedule, int keyColIdx)
    {
      var cache = new Dictionary<string, Dictionary<int, string>>(StringComparer.Ordinal);

      try
      {
        var td = schedule.GetTableData();
        var body = td?.GetSectionData(SectionType.Body);
        if (body == null) return cache;

        int numRows = body.NumberOfRows;
        int numCols = body.NumberOfColumns;
        if (keyColIdx < 0 || keyColIdx >= numCols) return cache;

        for (int r = 0; r < numRows; r++)
        {
          CellType ct;
          try { ct = body.GetCellType(r, keyColIdx); }
          catch { continue; }
          if (ct == CellType.Parameter)
          {
            String firstVal = SafeBodyCellText(schedule, r, keyColIdx);
            if (!string.IsNullOrEmpty(firstVal))
            {
              if (!cache.ContainsKey(firstVal))
              {
                var rowDict = new Dictionary<int, string>();
                for (int c = 0; c < numCols; c++)
                  rowDict[c] = SafeBodyCellText(schedule, r, c);
                cache[firstVal] = rowDict;
              }
            }
          }
        }
      }
      catch { }

      return cache;
    }

    /// <summary>
    /// Returns the body cell's text, or empty if reading it throws.
    /// </summary>
    private static string SafeBodyCellText(ViewSchedule schedule, int row, int col)
    {
      try { return schedule.GetCellText(SectionType.Body, row, col) ?? ""; }
      catch { return ""; }
    }

    /// <summary>
    /// Copies a schedule's rendered cells into the sheet without ID columns, so
    /// ParseWorkbookForImport rejects such sheets.
    /// </summary>
    private static void WriteScheduleRendered(IXLWorksheet ws, ViewSchedule schedule, bool cleanMode)
    {
      var td = schedule.GetTableData();
      var section = SectionType.Body;
      var body = td.GetSectionData(section);
      // A schedule that shows its cells in the header alone (no fields, as SheetBridge builds it) is written from there.
      if (body != null && (body.NumberOfRows <= 0 || body.NumberOfColumns <= 0)) body = td.GetSectionData(section = SectionType.Header);
      // Nothing is written when the table has no section data.
      if (body == null) return;

      int numRows = body.NumberOfRows;
      int numCols = body.NumberOfColumns;
      if (numRows <= 0 || numCols <= 0) return;

      int outRow = 1;

      for (int c = 0; c < numCols; c++)
      {
        string val = SafeGetCellText(schedule, section, 0, c);
        ws.Cell(outRow, c + 1).Value = val ?? "";
      }

      ApplyScheduleHeaderStyle(ws, numCols);

      outRow = 2;
      // Row 0 of the section is taken as the column headings. The remaining rows follow without gaps, and
      // empty cells stay blank.
      for (int r = 1; r < numRows; r++)
      {
        for (int c = 0; c < numCols; c++)
        {
          string val = SafeGetCellText(schedule, section, r, c);
          if (!string.IsNullOrEmpty(val))
          {
            ws.Cell(outRow, c + 1).Value = val;
          }
        }
        outRow++;
      }

      // Column widths fit their content but are kept between 12 and 60.
      for (int c = 1; c <= numCols; c++)
      {
        ws.Column(c).AdjustToContents();
        if (ws.Column(c).Width > 60) ws.Column(c).Width = 60;
        if (ws.Column(c).Width < 12) ws.Column(c).Width = 12;
      }

      try { ws.Range(1, 1, 1, numCols).SetAutoFilter(); }
      catch { }
    }

    /// <summary>
    /// Returns the cell text for the chosen section, or empty if reading it throws.
    /// </summary>
    private static string SafeGetCellText(ViewSchedule schedule, SectionType section, int row, int col)
    {
      try { return schedule.GetCellText(section, row, col) ?? ""; }
      catch { return ""; }
    }

    /// <summary>
    /// Gives row 1, up to lastCol, the same header band style as the data sheets, at a fixed height
    /// of 32.
    /// </summary>
    private static void ApplyScheduleHeaderStyle(IXLWorksheet ws, int lastCol)
    {
      ws.Row(1).Height = 32;
      var h = ws.Range(1, 1, 1, lastCol);
      h.Style.Font.Bold = true;
      h.Style.Font.FontColor = XLColor.White;
      h.Style.Font.FontSize = 11;
      h.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
      h.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
      h.Style.Alignment.WrapText = true;
      h.Style.Fill.PatternType = XLFillPatternValues.Solid;
      h.Style.Fill.BackgroundColor = XLColor.FromHtml("#173559");
      h.Style.Border.OutsideBorder = XLBorderStyleValues.Medium;
      h.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
      h.Style.Border.OutsideBorderColor = XLColor.White;
      h.Style.Border.InsideBorderColor = XLColor.White;
    }
  }
}
