// Stand-in for SimpleJSON: JSON nodes (values kept as strings), objects, arrays, a parser and ToString().
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SimpleJSON
{
    public class JSONNode
    {
        public virtual JSONNode this[string key] { get => null; set { } }
        public virtual JSONNode this[int index] { get => null; set { } }
        public virtual string Value { get => ""; set { } }
        public virtual int Count => 0;
        public virtual void Add(string key, JSONNode item) { }
        public JSONArray AsArray => this as JSONArray;
        public JSONClass AsObject => this as JSONClass;
        public float AsFloat => float.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0;
        /// <summary>
        /// Text that is not a boolean counts as true here only when it parses to a nonzero number,
        /// unlike SimpleJSON, which treats any non-empty text as true.
        /// </summary>
        public bool AsBool => bool.TryParse(Value, out var b) ? b : AsFloat != 0;

        public static implicit operator JSONNode(string s) => new JSONData(s);
        public static implicit operator string(JSONNode n) => n?.Value;

        internal static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
    }

    public class JSONData : JSONNode
    {
        string data;
        public JSONData(string data) { this.data = data; }
        public JSONData(float f) { data = f.ToString(CultureInfo.InvariantCulture); }
        public JSONData(bool b) { data = b ? "true" : "false"; }
        public override string Value { get => data; set => data = value; }
        public override string ToString() => Quote(data);
    }

    public class JSONArray : JSONNode
    {
        readonly List<JSONNode> list = new List<JSONNode>();
        /// <summary>
        /// An index past the end gives null and a negative one throws, and the setter throws when
        /// the index is out of range. SimpleJSON returns a lazy-creator node for both reads, and
        /// its setter appends instead.
        /// </summary>
        public override JSONNode this[int index] { get => index < list.Count ? list[index] : null; set => list[index] = value; }
        public override int Count => list.Count;
        public override void Add(string key, JSONNode item) => list.Add(item);
        public void Add(JSONNode item) => list.Add(item);
        public IEnumerable<JSONNode> Childs => list;
        public override string ToString() => "[" + string.Join(",", list.Select(n => n.ToString())) + "]";
    }

    public class JSONClass : JSONNode
    {
        readonly Dictionary<string, JSONNode> dict = new Dictionary<string, JSONNode>();
        /// <summary>
        /// A missing key gives null here, unlike SimpleJSON, which returns a lazy-creator node that
        /// compares equal to null and adds the key when something is assigned through it.
        /// </summary>
        public override JSONNode this[string key] { get => dict.TryGetValue(key, out var n) ? n : null; set => dict[key] = value; }
        public override int Count => dict.Count;
        public override void Add(string key, JSONNode item) => dict[key] = item;
        public bool HasKey(string key) => dict.ContainsKey(key);
        public IEnumerable<string> Keys => dict.Keys;
        public override string ToString() => "{" + string.Join(",", dict.Select(kv => Quote(kv.Key) + ":" + kv.Value.ToString())) + "}";
    }

    public static class JSON
    {
        /// <summary>Parses JSON text; malformed text throws FormatException.</summary>
        public static JSONNode Parse(string text)
        {
            int pos = 0;
            var node = ParseValue(text, ref pos);
            SkipSpace(text, ref pos);
            if (pos != text.Length) throw new FormatException("trailing text at " + pos);
            return node;
        }

        static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
        }

        static void Expect(string s, ref int pos, char c)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length || s[pos] != c) throw new FormatException($"'{c}' expected at {pos}");
            pos++;
        }

        static JSONNode ParseValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length) throw new FormatException("value expected");
            if (s[pos] == '{')
            {
                var obj = new JSONClass();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == '}') { pos++; return obj; }
                do
                {
                    SkipSpace(s, ref pos);
                    var key = ParseString(s, ref pos);
                    Expect(s, ref pos, ':');
                    obj[key] = ParseValue(s, ref pos);
                    SkipSpace(s, ref pos);
                } while (pos < s.Length && s[pos] == ',' && ++pos > 0);
                Expect(s, ref pos, '}');
                return obj;
            }
            if (s[pos] == '[')
            {
                var arr = new JSONArray();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == ']') { pos++; return arr; }
                do
                {
                    arr.Add(ParseValue(s, ref pos));
                    SkipSpace(s, ref pos);
                } while (pos < s.Length && s[pos] == ',' && ++pos > 0);
                Expect(s, ref pos, ']');
                return arr;
            }
            if (s[pos] == '"') return new JSONData(ParseString(s, ref pos));
            int start = pos;
            while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || "+-.".IndexOf(s[pos]) >= 0)) pos++;
            var word = s.Substring(start, pos - start);
            if (word == "true" || word == "false" || word == "null" || double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                return new JSONData(word);
            throw new FormatException($"bad value at {start}");
        }

        static string ParseString(string s, ref int pos)
        {
            Expect(s, ref pos, '"');
            var sb = new StringBuilder();
            while (pos < s.Length && s[pos] != '"')
            {
                char c = s[pos++];
                if (c == '\\' && pos < s.Length)
                {
                    c = s[pos++];
                    c = c == 'n' ? '\n' : c == 't' ? '\t' : c;
                }
                sb.Append(c);
            }
            Expect(s, ref pos, '"');
            return sb.ToString();
        }
    }
}
