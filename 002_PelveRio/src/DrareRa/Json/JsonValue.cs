// JsonValue.cs - one JSON value of any kind. Objects keep their member order.
using System.Collections.Generic;
using System.Globalization;

namespace DrareRa.Json
{
    /// <summary>
    /// One class holds every kind, and Kind decides which private fields are used. Strings and
    /// numbers use _text, Bool uses _bool, Object uses _keys with _map, Array uses _items, and the
    /// unused fields stay null.
    /// </summary>
    public sealed class JsonValue
    {
        /// <summary>
        /// One shared instance stands for every JSON null. Str(null), Add(null), setting null
        /// through the indexer, and the lookups that miss all hand back this same object.
        /// </summary>
        public static readonly JsonValue Null = new JsonValue(JsonKind.Null, null, false, null, null, null);

        /// <summary>
        /// _keys keeps insertion order and _map gives lookup. The indexer setter and Remove change
        /// both, so the two always hold the same names.
        /// </summary>
        private readonly List<string> _keys;
        private readonly Dictionary<string, JsonValue> _map;
        private readonly List<JsonValue> _items;
        private readonly string _text;
        private readonly bool _bool;

        public JsonKind Kind { get; private set; }

        private JsonValue(JsonKind kind, string text, bool boolValue, List<string> keys,
            Dictionary<string, JsonValue> map, List<JsonValue> items)
        {
            Kind = kind;
            _text = text;
            _bool = boolValue;
            _keys = keys;
            _map = map;
            _items = items;
        }

        // -------- Construction ---------------------------------------------

        public static JsonValue Bool(bool v)
        {
            return new JsonValue(JsonKind.Bool, null, v, null, null, null);
        }

        public static JsonValue Str(string v)
        {
            if (v == null) return Null;
            return new JsonValue(JsonKind.String, v, false, null, null, null);
        }

        public static JsonValue Num(long v)
        {
            // Invariant culture keeps the minus sign and digits independent of the machine's
            // locale.
            return new JsonValue(JsonKind.Number, v.ToString(CultureInfo.InvariantCulture), false, null, null, null);
        }

        public static JsonValue Num(double v)
        {
            // "R" gives text that parses back to the same double.
            return new JsonValue(JsonKind.Number, v.ToString("R", CultureInfo.InvariantCulture), false, null, null, null);
        }

        // The number token exactly as it appeared in the text.
        internal static JsonValue RawNumber(string token)
        {
            return new JsonValue(JsonKind.Number, token, false, null, null, null);
        }

        public static JsonValue NewObject()
        {
            // The comparer is ordinal, so names are compared case-sensitively by code unit, and
            // "a" and "A" are two different members.
            return new JsonValue(JsonKind.Object, null, false, new List<string>(),
                new Dictionary<string, JsonValue>(System.StringComparer.Ordinal), null);
        }

        public static JsonValue NewArray()
        {
            return new JsonValue(JsonKind.Array, null, false, null, null, new List<JsonValue>());
        }

        public static JsonValue Array(params JsonValue[] values)
        {
            JsonValue array = NewArray();
            // A null params array gives an empty array, and null elements become Null through Add.
            if (values != null)
                foreach (JsonValue v in values)
                    array.Add(v);
            return array;
        }

        // -------- Kind tests -----------------------------------------------

        public bool IsNull { get { return Kind == JsonKind.Null; } }
        public bool IsObject { get { return Kind == JsonKind.Object; } }
        public bool IsArray { get { return Kind == JsonKind.Array; } }
        public bool IsString { get { return Kind == JsonKind.String; } }
        public bool IsNumber { get { return Kind == JsonKind.Number; } }
        public bool IsBool { get { return Kind == JsonKind.Bool; } }

        // -------- Scalar reads (never throw) -------------------------------

        public string AsString { get { return Kind == JsonKind.String ? _text : null; } }

        /// <summary>
        /// Non-bool values read as false.
        /// </summary>
        public bool AsBool { get { return Kind == JsonKind.Bool && _bool; } }

        /// <summary>
        /// For strings this is the content, and for numbers the text as parsed or formatted. It is
        /// null for every other kind.
        /// </summary>
        public string RawText { get { return _text; } }

        public long AsLong
        {
            get
            {
                long l;
                // Integer text is tried first so that large whole numbers keep full precision.
                // NumberStyles.Integer rejects '.' and exponents, so "12.9" and "1e3" fall through
                // to the double path.
                if (Kind == JsonKind.Number
                    && long.TryParse(_text, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                    return l;
                double d;
                if (Kind == JsonKind.Number
                    && double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return (long)d;
                // Non-numbers read as 0, so a real zero cannot be told from a missing value
                // without checking IsNumber first.
                return 0L;
            }
        }

        public double AsDouble
        {
            get
            {
                double d;
                if (Kind == JsonKind.Number
                    && double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    return d;
                return 0d;
            }
        }

        // -------- Arrays ---------------------------------------------------

        public IList<JsonValue> Items
        {
            get
            {
                // Non-arrays get a fresh empty array. Arrays get the live list, so edits made
                // through it change this value and skip Add's mapping of null to Null.
                if (_items == null) return new JsonValue[0];
                return _items;
            }
        }

        public int Count
        {
            get
            {
                // Arrays count items and objects count names. Every other kind counts as 0.
                if (Kind == JsonKind.Array) return _items.Count;
                if (Kind == JsonKind.Object) return _keys.Count;
                return 0;
            }
        }

        public JsonValue Add(JsonValue value)
        {
            if (Kind != JsonKind.Array)
                throw new System.InvalidOperationException("Add on a " + Kind.ToString());
            // A null argument is stored as Null. The method returns this so that calls can be
            // chained.
            _items.Add(value ?? Null);
            return this;
        }

        public JsonValue this[int index]
        {
            get
            {
                // An index that is negative or out of range, or a value that is not an array,
                // gives Null rather than an exception.
                if (Kind == JsonKind.Array && index >= 0 && index < _items.Count) return _items[index];
                return Null;
            }
        }

        // -------- Objects --------------------------------------------------

        public IList<string> Keys
        {
            get
            {
                // Non-objects get a fresh empty array. Objects get the live ordered name list.
                if (_keys == null) return new string[0];
                return _keys;
            }
        }

        public bool Has(string key)
        {
            return Kind == JsonKind.Object && key != null && _map.ContainsKey(key);
        }

        public JsonValue this[string key]
        {
            get
            {
                JsonValue value;
                // A missing key, a null key or a non-object all read as Null, so chained lookups
                // such as v["a"]["b"] never throw.
                if (Kind == JsonKind.Object && key != null && _map.TryGetValue(key, out value)) return value;
                return Null;
            }
            set
            {
                if (Kind != JsonKind.Object)
                    throw new System.InvalidOperationException("Indexer set on a " + Kind.ToString());
                if (key == null) throw new System.ArgumentNullException("key");
                // Only a new name is appended, so replacing a value keeps the member at its
                // original position.
                if (!_map.ContainsKey(key)) _keys.Add(key);
                _map[key] = value ?? Null;
            }
        }

        public bool Remove(string key)
        {
            if (Kind != JsonKind.Object || key == null) return false;
            if (!_map.Remove(key)) return false;
            // This is a linear search over the ordered names, and it runs only after the map has
            // confirmed the key was present.
            _keys.Remove(key);
            return true;
        }

        // Members in insertion order; safe to modify the object while enumerating.
        public IEnumerable<KeyValuePair<string, JsonValue>> Members()
        {
            if (Kind != JsonKind.Object) yield break;
            // The loop walks a snapshot of the names. A member removed during enumeration is
            // skipped by TryGetValue, and a member added during enumeration is not visited.
            foreach (string key in _keys.ToArray())
            {
                JsonValue value;
                if (_map.TryGetValue(key, out value))
                    yield return new KeyValuePair<string, JsonValue>(key, value);
            }
        }

        public JsonValue EnsureObject(string key)
        {
            // On a non-object, this reads Null, and the setter below then throws
            // InvalidOperationException. A null key reads Null, and the setter then throws
            // ArgumentNullException.
            JsonValue existing = this[key];
            // An existing object is reused. Any other value under the key is replaced by a new
            // empty object, and the key keeps its position.
            if (existing.IsObject) return existing;
            JsonValue created = NewObject();
            this[key] = created;
            return created;
        }

        // -------- Text -----------------------------------------------------

        public static JsonValue Parse(string text) { return JsonParser.Parse(text); }

        public static bool TryParse(string text, out JsonValue value)
        {
            try
            {
                // Only JsonException is caught, and that includes null input. On failure, value is
                // C# null, not the Null value.
                value = JsonParser.Parse(text);
                return true;
            }
            catch (JsonException)
            {
                value = null;
                return false;
            }
        }

        /// <summary>
        /// Hands this value to JsonWriter.Write; ToJsonIndented below passes true instead of false.
        /// </summary>
        public string ToJson() { return JsonWriter.Write(this, false); }

        public string ToJsonIndented() { return JsonWriter.Write(this, true); }

        public override string ToString() { return ToJson(); }
    }
}
