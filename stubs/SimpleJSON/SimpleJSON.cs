// Stand-in for the SimpleJSON library, written for this project from how src/ calls it.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text)
        {
            text = text?.TrimStart('\uFEFF');
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            using (JsonDocument doc = JsonDocument.Parse(text))
            {
                return From(doc.RootElement);
            }
        }

        static JSONNode From(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    JSONObject obj = new JSONObject();
                    foreach (JsonProperty p in e.EnumerateObject())
                    {
                        obj[p.Name] = From(p.Value);
                    }
                    return obj;
                case JsonValueKind.Array:
                    JSONArray arr = new JSONArray();
                    foreach (JsonElement item in e.EnumerateArray())
                    {
                        arr.Items.Add(From(item));
                    }
                    return arr;
                case JsonValueKind.String:
                    return new JSONValue(e.ValueKind, e.GetString());
                default:
                    return new JSONValue(e.ValueKind, e.GetRawText());
            }
        }
    }

    public abstract class JSONNode
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public virtual JSONNode this[string key] { get => new JSONLazy(this, key, 0); set { } }
        public virtual JSONNode this[int index] { get => new JSONLazy(this, null, index); set { } }
        public virtual string Value { get => ""; set { } }

        public int AsInt
        {
            get
            {
                if (int.TryParse(Value, NumberStyles.Integer, Inv, out int i))
                {
                    return i;
                }
                return double.TryParse(Value, NumberStyles.Float, Inv, out double d) ? (int)d : 0;
            }
            set => SetNumber(value.ToString(Inv));
        }

        public float AsFloat
        {
            get => float.TryParse(Value, NumberStyles.Float, Inv, out float f) ? f : 0f;
            set
            {
                if (float.IsFinite(value))
                {
                    SetNumber(value.ToString(Inv));
                }
                else
                {
                    Value = value.ToString(Inv);
                }
            }
        }

        internal virtual bool IsNull => false;
        internal virtual void SetNumber(string text) { }
        internal abstract void Write(StringBuilder sb, string indent, int depth);

        public override string ToString() => ToString(null);

        public string ToString(string indent)
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, indent, 0);
            return sb.ToString();
        }

        public static implicit operator JSONNode(string s) => new JSONValue(s == null ? JsonValueKind.Null : JsonValueKind.String, s);
        /// <summary>
        /// The conversion here only tests presence, so a missing member or a JSON null gives false
        /// and a JSON false gives true; SimpleJSON's own conversion returns the node's AsBool, so a
        /// JSON false gives false there.
        /// </summary>
        public static implicit operator bool(JSONNode n) => n != null;

        public static bool operator ==(JSONNode a, object b)
        {
            bool an = a is null || a.IsNull, bn = b is null || (b is JSONNode n && n.IsNull);
            return an || bn ? an == bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(JSONNode a, object b) => !(a == b);
        public override bool Equals(object obj) => this == obj;
        public override int GetHashCode() => base.GetHashCode();

        internal static void NewLine(StringBuilder sb, string indent, int depth)
        {
            if (indent != null)
            {
                sb.Append('\n');
                for (int i = 0; i < depth; i++)
                {
                    sb.Append(indent);
                }
            }
        }

        internal static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        internal static JSONNode OrNull(JSONNode n) => n ?? new JSONValue(JsonValueKind.Null, null);
    }

    public class JSONArray : JSONNode
    {
        internal readonly List<JSONNode> Items = new List<JSONNode>();

        public override JSONNode this[int index]
        {
            get => index >= 0 && index < Items.Count ? Items[index] : base[index];
            set
            {
                if (index >= 0 && index < Items.Count)
                {
                    Items[index] = OrNull(value);
                }
                else if (index >= 0)
                {
                    Items.Add(OrNull(value));
                }
            }
        }

        internal override void Write(StringBuilder sb, string indent, int depth)
        {
            sb.Append('[');
            for (int i = 0; i < Items.Count; i++)
            {
                sb.Append(i > 0 ? "," : "");
                NewLine(sb, indent, depth + 1);
                Items[i].Write(sb, indent, depth + 1);
            }
            if (Items.Count > 0)
            {
                NewLine(sb, indent, depth);
            }
            sb.Append(']');
        }
    }

    public class JSONObject : JSONNode
    {
        readonly List<KeyValuePair<string, JSONNode>> items = new List<KeyValuePair<string, JSONNode>>();

        int Find(string key) => items.FindIndex(p => p.Key == key);

        public override JSONNode this[string key]
        {
            get
            {
                int i = Find(key);
                return i >= 0 ? items[i].Value : base[key];
            }
            set
            {
                int i = Find(key);
                KeyValuePair<string, JSONNode> pair = new KeyValuePair<string, JSONNode>(key, OrNull(value));
                if (i >= 0)
                {
                    items[i] = pair;
                }
                else
                {
                    items.Add(pair);
                }
            }
        }

        public override JSONNode this[int index]
        {
            get => index >= 0 && index < items.Count ? items[index].Value : base[index];
            set
            {
                if (index >= 0 && index < items.Count)
                {
                    items[index] = new KeyValuePair<string, JSONNode>(items[index].Key, OrNull(value));
                }
                else
                {
                    this[index.ToString(CultureInfo.InvariantCulture)] = value;
                }
            }
        }

        internal override void Write(StringBuilder sb, string indent, int depth)
        {
            sb.Append('{');
            for (int i = 0; i < items.Count; i++)
            {
                sb.Append(i > 0 ? "," : "");
                NewLine(sb, indent, depth + 1);
                Quote(sb, items[i].Key ?? "");
                sb.Append(indent == null ? ":" : ": ");
                items[i].Value.Write(sb, indent, depth + 1);
            }
            if (items.Count > 0)
            {
                NewLine(sb, indent, depth);
            }
            sb.Append('}');
        }
    }

    // A string, number, bool or null; Text holds the string or the literal JSON text.
    internal sealed class JSONValue : JSONNode
    {
        JsonValueKind kind;
        string text;

        public JSONValue(JsonValueKind kind, string text)
        {
            this.kind = kind;
            this.text = kind == JsonValueKind.Null ? "null" : text;
        }

        public override string Value
        {
            get => kind == JsonValueKind.Null ? "" : text;
            set
            {
                kind = value == null ? JsonValueKind.Null : JsonValueKind.String;
                text = value ?? "null";
            }
        }

        internal override bool IsNull => kind == JsonValueKind.Null;

        internal override void SetNumber(string t)
        {
            kind = JsonValueKind.Number;
            text = t;
        }

        internal override void Write(StringBuilder sb, string indent, int depth)
        {
            if (kind == JsonValueKind.String)
            {
                Quote(sb, text);
            }
            else
            {
                sb.Append(text);
            }
        }
    }

    // A missing member or element: reads as null; writing through it creates it (and any missing parents).
    internal sealed class JSONLazy : JSONNode
    {
        readonly JSONNode parent;
        readonly string key;
        readonly int index;
        JSONNode made;

        public JSONLazy(JSONNode parent, string key, int index)
        {
            this.parent = parent;
            this.key = key;
            this.index = index;
        }

        JSONNode Make(JSONNode fresh)
        {
            if (made == null)
            {
                made = fresh;
                if (key != null)
                {
                    parent[key] = fresh;
                }
                else
                {
                    parent[index] = fresh;
                }
            }
            return made;
        }

        public override JSONNode this[string k]
        {
            get => made != null ? made[k] : base[k];
            set => Make(new JSONObject())[k] = value;
        }

        public override JSONNode this[int i]
        {
            get => made != null ? made[i] : base[i];
            set => Make(new JSONArray())[i] = value;
        }

        public override string Value
        {
            get => made != null ? made.Value : "";
            set => Make(new JSONValue(JsonValueKind.String, "")).Value = value;
        }

        internal override bool IsNull => made == null || made.IsNull;
        internal override void SetNumber(string t) => Make(new JSONValue(JsonValueKind.Number, "0")).SetNumber(t);

        internal override void Write(StringBuilder sb, string indent, int depth)
        {
            if (made != null)
            {
                made.Write(sb, indent, depth);
            }
            else
            {
                sb.Append("null");
            }
        }
    }
}
