/*
 * Stores formwork history inside the Revit document as one JSON string, produced by
 * FormworkHistoryJsonIO, in an extensible-storage entity on a named DataStorage element. LoadAll
 * reads and parses that string and returns the entries newest first. Append, Delete, ClearAll and
 * ImportEntries each build the new list in memory and rewrite the whole string through SaveAll.
 * SaveAll opens its own transaction only when the document is not already modifiable. The schema
 * is found by a fixed GUID and is created on the first write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace PelveRio.Commands.Formwork
{
    public static class FormworkHistoryStorage
    {
        /// <summary>
        /// LoadAll finds the schema only by this GUID, so with a different value, history stored
        /// earlier would read back as empty.
        /// </summary>
        private static readonly Guid SchemaGuid =
            new Guid("A8B4D3E1-9C25-47F8-8C3D-5B9E2F6A4C18");

        private const string SchemaName = "VELMETIX_Formwork_History_v2";
        private const string EntriesFieldName = "EntriesJson";
        /// <summary>
        /// The storage element is found by this name, not by id, so renaming it in code hides
        /// existing history.
        /// </summary>
        private const string StorageElementName = "VELMETIX_Formwork_HistoryStorage";

        public const int DefaultMaxRecords = 50;

        /// <summary>
        /// A null document, a missing element, schema, entity or field, or an exception returns an
        /// empty or partial list instead of throwing. Entries are sorted by TimestampUtc, newest
        /// first.
        /// </summary>
        public static IList<FormworkHistoryEntry> LoadAll(Document doc)
        {
            List<FormworkHistoryEntry> result = new List<FormworkHistoryEntry>();
            if (doc == null) return result;
            try
            {
                DataStorage storage = FindStorageElement(doc);
                if (storage == null) return result;
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return result;
                Entity entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid()) return result;
                Field field = schema.GetField(EntriesFieldName);
                if (field == null) return result;
                string json = entity.Get<string>(field);
                if (string.IsNullOrEmpty(json)) return result;
                IList<FormworkHistoryEntry> parsed = FormworkHistoryJsonIO.DeserializeImport(json);
                if (parsed != null) foreach (FormworkHistoryEntry e in parsed) result.Add(e);
            }
            catch { }
            result.Sort(delegate(FormworkHistoryEntry a, FormworkHistoryEntry b)
            {
                return b.TimestampUtc.CompareTo(a.TimestampUtc);
            });
            return result;
        }

        /// <summary>
        /// Drops the oldest entries until fewer than maxRecords remain, then inserts the new one at
        /// the front. With 50 stored and a limit of 50, one is removed and the count stays at 50.
        /// The entry goes first whatever its timestamp; the next LoadAll sorts it again.
        /// </summary>
        public static bool Append(Document doc, FormworkHistoryEntry entry, int maxRecords = DefaultMaxRecords)
        {
            if (doc == null || entry == null) return false;
            try
            {
                List<FormworkHistoryEntry> all = LoadAll(doc).ToList();
                while (all.Count >= maxRecords) all.RemoveAt(all.Count - 1);
                all.Insert(0, entry);
                return SaveAll(doc, all);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns false without writing when no entry has this Id. Every entry with a matching Id
        /// is removed.
        /// </summary>
        public static bool Delete(Document doc, string entryId)
        {
            if (doc == null || string.IsNullOrEmpty(entryId)) return false;
            List<FormworkHistoryEntry> all = LoadAll(doc).ToList();
            int before = all.Count;
            all.RemoveAll(e => e.Id == entryId);
            if (all.Count == before) return false;
            return SaveAll(doc, all);
        }

        /// <summary>
        /// Writes an empty records array; the storage element itself stays.
        /// </summary>
        public static bool ClearAll(Document doc)
        {
            return SaveAll(doc, new List<FormworkHistoryEntry>());
        }

        /// <summary>
        /// Skips null entries and Ids already in the target, including Ids repeated within
        /// incoming. The list is then sorted newest first and cut to maxRecords. The returned count
        /// is taken before the cut, so it can exceed the number that remain, and the SaveAll result
        /// is not used.
        /// </summary>
        public static int ImportEntries(Document doc, IList<FormworkHistoryEntry> incoming,
            bool replaceAll, int maxRecords = DefaultMaxRecords)
        {
            if (doc == null || incoming == null) return 0;

            List<FormworkHistoryEntry> target = replaceAll
                ? new List<FormworkHistoryEntry>()
                : LoadAll(doc).ToList();

            HashSet<string> existing = new HashSet<string>(target.Select(e => e.Id));
            int added = 0;

            foreach (FormworkHistoryEntry e in incoming)
            {
                if (e == null) continue;
                if (existing.Contains(e.Id)) continue;
                target.Add(e);
                existing.Add(e.Id);
                added++;
            }

            target.Sort(delegate(FormworkHistoryEntry a, FormworkHistoryEntry b)
            {
                return b.TimestampUtc.CompareTo(a.TimestampUtc);
            });
            while (target.Count > maxRecords) target.RemoveAt(target.Count - 1);

            SaveAll(doc, target);
            return added;
        }

        /// <summary>
        /// Inside a transaction the caller already opened, it writes without committing and leaves
        /// the commit to the caller. It rolls back only a transaction it started itself.
        /// </summary>
        private static bool SaveAll(Document doc, IList<FormworkHistoryEntry> entries)
        {
            if (doc == null) return false;
            bool started = false;
            Transaction tx = null;
            try
            {
                if (!doc.IsModifiable)
                {
                    tx = new Transaction(doc, "Update Formwork History");
                    tx.Start();
                    started = true;
                }

                DataStorage storage = FindOrCreateStorageElement(doc);
                Schema schema = GetOrCreateSchema();
                Field entriesField = schema.GetField(EntriesFieldName);
                if (entriesField == null) throw new Exception("Field '" + EntriesFieldName + "' not found in schema");

                string json = FormworkHistoryJsonIO.SerializeExport(entries, "");
                // A new entity replaces the one already on the element, so the stored string
                // always holds the complete list.
                Entity entity = new Entity(schema);
                entity.Set<string>(entriesField, json);
                storage.SetEntity(entity);

                if (started) tx.Commit();
                return true;
            }
            catch
            {
                if (started && tx != null && tx.HasStarted())
                {
                    try { tx.RollBack(); } catch { }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the first DataStorage whose Name matches; any other element with the same name
        /// is ignored.
        /// </summary>
        private static DataStorage FindStorageElement(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(DataStorage))
                .Cast<DataStorage>()
                .FirstOrDefault(d => d.Name == StorageElementName);
        }

        private static DataStorage FindOrCreateStorageElement(Document doc)
        {
            DataStorage existing = FindStorageElement(doc);
            if (existing != null) return existing;
            DataStorage created = DataStorage.Create(doc);
            created.Name = StorageElementName;
            return created;
        }

        /// <summary>
        /// Schema.Lookup returns a schema already registered in the session; otherwise the builder
        /// defines one string field, with public read and write access, and registers it.
        /// </summary>
        private static Schema GetOrCreateSchema()
        {
            Schema existing = Schema.Lookup(SchemaGuid);
            if (existing != null) return existing;

            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetDocumentation("VELMETIX Tools - Formwork calculation history records (v2)");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.SetVendorId("PELVERIO");
            builder.AddSimpleField(EntriesFieldName, typeof(string))
                .SetDocumentation("All history entries serialized as JSON array");
            return builder.Finish();
        }
    }
}
