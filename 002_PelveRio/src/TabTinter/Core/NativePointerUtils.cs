/*
 * Produces 64-bit pointer values both for Revit documents and for WPF document tabs.
 * GetAPIDocumentId reaches a native pointer from a Document by invoking two non-public methods
 * through reflection, caching each MethodInfo under one lock. GetTabDocumentId walks a tab's
 * DataContext, Content and Header chains looking for an IntPtr field or property that holds a
 * document pointer. Every failure path returns 0, which means no id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PelveRio.TabTinter.Core
{
    internal static class NativePointerUtils
    {
        /// <summary>
        /// Cached lookups are reused only while their declaring type matches the runtime type of
        /// the object being probed.
        /// </summary>
        private static MethodInfo _getMfcDocCached;
        private static MethodInfo _getPointerValueCached;

        public static long GetAPIDocumentId(Document doc)
        {
            if (doc == null) return 0L;

            try
            {
                // Documents reporting IsValidObject false get 0 without any reflection.
                if (doc.IsValidObject == false) return 0L;

                MethodInfo getMfcDoc;
                lock (_cacheLock)
                {
                    getMfcDoc = _getMfcDocCached;
                    // When the cached method's declaring type differs from the document's runtime
                    // type, the lookup is repeated. A failed lookup stores null, which forces a
                    // retry on the next call.
                    if (getMfcDoc == null || getMfcDoc.DeclaringType != doc.GetType())
                    {
                        getMfcDoc = doc.GetType().GetMethod("getMFCDoc",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        _getMfcDocCached = getMfcDoc;
                    }
                }
                if (getMfcDoc == null) return 0L;

                object mfc = getMfcDoc.Invoke(doc, null);
                if (mfc == null) return 0L;

                MethodInfo getPtr;
                lock (_cacheLock)
                {
                    getPtr = _getPointerValueCached;
                    if (getPtr == null || getPtr.DeclaringType != mfc.GetType())
                    {
                        getPtr = mfc.GetType().GetMethod("GetPointerValue",
                            BindingFlags.Instance | BindingFlags.NonPublic);
                        _getPointerValueCached = getPtr;
                    }
                }
                if (getPtr == null) return 0L;

                object raw = getPtr.Invoke(mfc, null);
                // Only an IntPtr result counts; any other return type yields 0.
                if (raw is System.IntPtr ptr)
                {
                    return ptr.ToInt64();
                }
                return 0L;
            }
            catch
            {
                return 0L;
            }
        }

        public static long GetTabDocumentId(System.Windows.Controls.TabItem tab)
        {
            if (tab == null) return 0L;
            try
            {
                // Collects up to four objects from each source, the start plus three Content
                // levels, in the order DataContext, Content, Header; the first non-zero pointer
                // wins.
                var chain = new List<object>(12);
                CollectContentChain(chain, tab.DataContext, 3);
                CollectContentChain(chain, tab.Content, 3);
                CollectContentChain(chain, tab.Header, 3);

                foreach (object host in chain)
                {
                    long id = ReadDocPointer(host);
                    if (id != 0L) return id;
                }
                return 0L;
            }
            catch
            {
                return 0L;
            }
        }

        private static void CollectContentChain(List<object> list, object start, int depth)
        {
            object cur = start;
            for (int i = 0; i <= depth && cur != null; i++)
            {
                // List.Contains uses Equals, so an object reachable from more than one source is
                // probed only once.
                if (!list.Contains(cur)) list.Add(cur);
                cur = VisualTreeWalker.TryReadProperty(cur, "Content");
            }
        }

        /// <summary>
        /// Tries a field named m_pDocument, then an IntPtr property named document, then a field
        /// named document; a zero or missing value at any step moves on to the next.
        /// </summary>
        private static long ReadDocPointer(object host)
        {
            if (host == null) return 0L;
            Type t = host.GetType();

            long direct = ReadIntPtrField(host, t, "m_pDocument");
            if (direct != 0L) return direct;

            try
            {
                PropertyInfo pi = t.GetProperty("document",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (pi != null && pi.PropertyType == typeof(System.IntPtr))
                {
                    object raw = pi.GetValue(host);
                    if (raw is System.IntPtr ptr && ptr != System.IntPtr.Zero)
                        return ptr.ToInt64();
                }
            }
            catch {}

           return ReadIntPtrField(host, t, "document");
        }

        /// <summary>
        /// Reads only fields typed exactly as IntPtr; other field types, zero pointers or
        /// reflection errors give 0.
        /// </summary>
        private static long ReadIntPtrField(object host, Type t, string fieldName)
        {
            try
            {
                FieldInfo fi = t.GetField(fieldName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi != null && fi.FieldType == typeof(System.IntPtr))
                {
                    object raw = fi.GetValue(host);
                    if (raw is System.IntPtr ptr && ptr != System.IntPtr.Zero)
                        return ptr.ToInt64();
                }
            }
            catch {}
            return 0L;
        }

        private static readonly object _cacheLock = new object();
    }
}
