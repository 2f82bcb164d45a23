// Stand-in for Revit's API (RevitAPI): the set and array collections, written from this add-in's calls.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class RevitSet<T> : IEnumerable<T>
    {
        internal readonly List<T> Items;
        public RevitSet() { Items = new List<T>(); }
        internal RevitSet(IEnumerable<T> items) { Items = items.ToList(); }
        public int Size => Items.Count;
        public bool IsEmpty => Items.Count == 0;
        public bool Insert(T item) { if (Items.Contains(item)) return false; Items.Add(item); return true; }
        public bool Contains(T item) => Items.Contains(item);
        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RevitArray<T> : List<T>
    {
        public int Size => Count;
        public void Append(T item) => Add(item);
    }
}
