/*
 * Persists all bridge links of a Revit document as one JSON array string inside an
 * extensible-storage entity on a named DataStorage element. LoadAll parses that array element by
 * element and turns relative source paths back into full paths against the model's folder; SaveAll
 * does the reverse and rewrites the whole array. Upsert and Remove read, change and rewrite the
 * list, carrying along raw entries that failed to parse so the save does not drop them. SaveAll
 * opens its own transaction only when the document is not already modifiable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelveRio.SheetBridge.Core;
using PelveRio.SheetBridge.Models;

namespace PelveRio.SheetBridge.Persistence
{
    public static class LinkStorage
    {
        /// <summary>
        /// Schema lookup and creation both key on this Guid; changing it makes Schema.Lookup miss
        /// any entity saved under the old value, so LoadAll would return an empty list.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("B7E4F1D2-5A93-4C8E-9F1D-2B8A7C6E5D43");
        private const string SchemaName = "VELMETIX_SheetBridge_Links_v1";
        private const string LinksFieldName = "LinksJson";
        /// <summary>
        /// Only the first DataStorage element carrying this exact name is read or written.
        /// </summary>
        private const string StorageElementName = "VELMETIX_SheetBridge_LinkStorage";

        public static IList<BridgeLink> LoadAll(Document doc)
        {
            return LoadAll(doc, null);
        }

        /// <summary>
        /// Never throws: a missing element, schema, entity, field or text, or an array that fails
        /// to parse, returns whatever was gathered so far, and a single bad element is logged,
        /// skipped and kept as its raw token when skipped is supplied.
        /// </summary>
        private static IList<BridgeLink> LoadAll(Document doc, List<JToken> skipped)
        {
            var result = new List<BridgeLink>();
            if (doc == null) return result;

            try
            {
                var storage = FindStorageElement(doc);
                if (storage == null) return result;

                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return result;

                var entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return result;

                var field = schema.GetField(LinksFieldName);
                if (field == null) return result;

                var json = entity.Get<string>(field);
                if (string.IsNullOrEmpty(json)) return result;

                JArray arr;
                try { arr = JArray.Parse(json); }
                catch (Exception ex)
                {
                    SheetBridgeLog.Exception("LinkStorage.LoadAll (array parse)", ex);
                    return result;
                }

                // A null base folder, as for an unsaved or non-rooted model, leaves relative paths
                // exactly as stored, because Resolve returns them unchanged.
                var baseDir = RelativePathUtil.ModelDirectory(doc);
                foreach (var token in arr)
                {
                    try
                    {
                        var link = token.ToObject<BridgeLink>();
                        if (link == null) continue;
                        if (link.IsRelativePath)
                            link.SourcePath = RelativePathUtil.Resolve(baseDir, link.SourcePath);
                        result.Add(link);
                    }
                    catch (Exception exInner)
                    {
                        SheetBridgeLog.Write("LinkStorage.LoadAll", "skipped an unparseable link element: " + exInner.Message);
                        skipped?.Add(token);
                    }
                }
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("LinkStorage.LoadAll", ex);
            }
            return result;
        }

        public static bool SaveAll(Document doc, IList<BridgeLink> links)
        {
            return SaveAll(doc, links, null);
        }

        private static bool SaveAll(Document doc, IList<BridgeLink> links, IList<JToken> preserved)
        {
            if (doc == null) return false;
            // When the caller already has a transaction open, the write joins it, and committing
            // or rolling back is left to the caller.
            bool ownsTransaction = false;
            Transaction t = null;
            try
            {
                if (!doc.IsModifiable)
                {
                    t = new Transaction(doc, "SheetBridge — update links");
                    t.Start();
                    ownsTransaction = true;
                }

                var storage = FindOrCreateStorageElement(doc);
                var schema = GetOrCreateSchema();
                var field = schema.GetField(LinksFieldName);
                if (field == null) throw new InvalidOperationException("LinksJson field missing from schema.");

                // A null list is saved as an empty array, the same result ClearAll gets by passing
                // an empty list.
                var list = links ?? new List<BridgeLink>();
                var outgoing = ToStorageForm(doc, list);

                // Preserved raw tokens are appended after the known links, so Upsert and Remove
                // keep entries LoadAll could not parse, while plain SaveAll and ClearAll drop
                // them.
                var json = (preserved != null && preserved.Count > 0)
                    ? JsonConvert.SerializeObject(outgoing.Cast<object>().Concat(preserved).ToList(), Formatting.None)
                    : JsonConvert.SerializeObject(outgoing, Formatting.None);

                // A new entity replaces the old one whole, so the stored array is exactly the
                // outgoing links plus the preserved tokens.
                var entity = new Entity(schema);
                entity.Set(field, json);

                storage.SetEntity(entity);

                if (ownsTransaction) t.Commit();
                return true;
            }
            catch (Exception ex)
            {
                SheetBridgeLog.Exception("LinkStorage.SaveAll", ex);
                if (ownsTransaction && t != null && t.HasStarted())
                {
                    try { t.RollBack(); } catch { }
                }
                return false;
            }
        }

        public static bool Upsert(Document doc, BridgeLink link)
        {
            if (doc == null || link == null || string.IsNullOrEmpty(link.Id)) return false;

            var skipped = new List<JToken>();
            var all = LoadAll(doc, skipped).ToList();
            // Matching is by Id: an existing link is replaced at the same position, and an unknown
            // Id is appended.
            int idx = all.FindIndex(l => l.Id == link.Id);
            if (idx >= 0) all[idx] = link; else all.Add(link);
            return SaveAll(doc, all, skipped);
        }

        public static bool Remove(Document doc, string linkId)
        {
            if (doc == null || string.IsNullOrEmpty(linkId)) return false;
            var skipped = new List<JToken>();
            var all = LoadAll(doc, skipped).ToList();
            int before = all.Count;
            all.RemoveAll(l => l.Id == linkId);
            // Returns false without writing when no link had that Id.
            if (all.Count == before) return false;
            return SaveAll(doc, all, skipped);
        }

        public static bool ClearAll(Document doc)
        {
            return SaveAll(doc, new List<BridgeLink>());
        }

        /// <summary>
        /// Builds a new list in which links marked relative, whose path can be made relative, are
        /// replaced by shallow copies holding the relative path, so the caller's objects keep their
        /// full paths. Other links are stored unchanged with full paths, and that applies to every
        /// link when the model has no folder.
        /// </summary>
        private static List<BridgeLink> ToStorageForm(Document doc, IList<BridgeLink> links)
        {
            var src = links ?? new List<BridgeLink>();
            var forward = new List<BridgeLink>(src.Count);
            var baseDir = RelativePathUtil.ModelDirectory(doc);

            foreach (var l in src)
            {
                // Null entries are dropped from what gets saved.
                if (l == null) continue;
                if (l.IsRelativePath && !string.IsNullOrEmpty(baseDir))
                {
                    var rel = RelativePathUtil.MakeRelative(baseDir, l.SourcePath);
                    if (!string.IsNullOrEmpty(rel))
                    {
                        var copy = l.ShallowCopy();
                        copy.SourcePath = rel;
                        forward.Add(copy);
                        continue;
                    }
                }
                forward.Add(l);
            }
            return forward;
        }

        private static DataStorage FindStorageElement(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .FirstOrDefault(d => d.Name == StorageElementName);
        }

        private static DataStorage FindOrCreateStorageElement(Document doc)
        {
            var existing = FindStorageElement(doc);
            if (existing != null) return existing;

            var created = DataStorage.Create(doc);
            created.Name = StorageElementName;
            return created;
        }

        /// <summary>
        /// Builder settings apply only when no schema with this Guid is loaded yet; an existing
        /// schema is returned as it is.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            var existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetDocumentation("VELMETIX Tools — SheetBridge link metadata (v1).");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("PELVERIO");

            // This single string field holds the entire JSON array.
            var linksField = builder.AddSimpleField(LinksFieldName, typeof(string));
            linksField.SetDocumentation("All bridge links serialised as a JSON array.");

            return builder.Finish();
        }
    }
}
