// Replacement of the SimpleJSON library (Bunny83's JSON parser/writer): the node types, JSON.Parse and the members the project's code calls.
// The enums JSONNodeType and JSONTextMode come from the project's own file IxdeTo/src/SimpleJSON/SimpleJSONEnums.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
    public abstract class JSONNode
    {
        #region Enumerators
        public struct Enumerator
        {
            private readonly IEnumerator<KeyValuePair<string, JSONNode>> m_Inner;

            internal Enumerator(IEnumerator<KeyValuePair<string, JSONNode>> inner)
            {
                m_Inner = inner;
            }

            public bool IsValid { get { return m_Inner != null; } }

            public KeyValuePair<string, JSONNode> Current
            {
                get { return m_Inner == null ? default(KeyValuePair<string, JSONNode>) : m_Inner.Current; }
            }

            public bool MoveNext()
            {
                return m_Inner != null && m_Inner.MoveNext();
            }
        }

        public struct ValueEnumerator
        {
            private Enumerator m_Enumerator;

            public ValueEnumerator(Enumerator enumerator)
            {
                m_Enumerator = enumerator;
            }

            public JSONNode Current { get { return m_Enumerator.Current.Value; } }

            public bool MoveNext()
            {
                return m_Enumerator.MoveNext();
            }

            public ValueEnumerator GetEnumerator()
            {
                return this;
            }
        }

        public struct KeyEnumerator
        {
            private Enumerator m_Enumerator;

            public KeyEnumerator(Enumerator enumerator)
            {
                m_Enumerator = enumerator;
            }

            public string Current { get { return m_Enumerator.Current.Key; } }

            public bool MoveNext()
            {
                return m_Enumerator.MoveNext();
            }

            public KeyEnumerator GetEnumerator()
            {
                return this;
            }
        }
        #endregion

        #region Common interface
        public abstract JSONNodeType Tag { get; }

        public virtual JSONNode this[int aIndex]
        {
            get { return null; }
            set { }
        }

        public virtual JSONNode this[string aKey]
        {
            get { return null; }
            set { }
        }

        public virtual string Value
        {
            get { return ""; }
            set { }
        }

        public virtual int Count { get { return 0; } }

        public virtual bool IsNumber { get { return false; } }
        public virtual bool IsString { get { return false; } }
        public virtual bool IsBoolean { get { return false; } }
        public virtual bool IsNull { get { return false; } }
        public virtual bool IsArray { get { return false; } }
        public virtual bool IsObject { get { return false; } }

        public virtual void Add(string aKey, JSONNode aItem)
        {
        }

        public virtual void Add(JSONNode aItem)
        {
            Add("", aItem);
        }

        public virtual bool HasKey(string aKey)
        {
            return false;
        }

        public abstract Enumerator GetEnumerator();

        public KeyEnumerator Keys { get { return new KeyEnumerator(GetEnumerator()); } }

        public ValueEnumerator Values { get { return new ValueEnumerator(GetEnumerator()); } }

        public override string ToString()
        {
            var sb = new StringBuilder();
            WriteTo(sb, 0, 0, JSONTextMode.Compact);
            return sb.ToString();
        }

        public virtual string ToString(int aIndent)
        {
            var sb = new StringBuilder();
            WriteTo(sb, 0, aIndent, JSONTextMode.Indent);
            return sb.ToString();
        }

        internal abstract void WriteTo(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode);
        #endregion

        #region Typed access
        public virtual double AsDouble
        {
            get
            {
                double v;
                if (double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    return v;
                }
                return 0.0;
            }
            set { Value = value.ToString("R", CultureInfo.InvariantCulture); }
        }

        public virtual int AsInt
        {
            get { return (int)AsDouble; }
            set { AsDouble = value; }
        }

        public virtual float AsFloat
        {
            get { return (float)AsDouble; }
            set { AsDouble = value; }
        }

        public virtual bool AsBool
        {
            get
            {
                bool v;
                if (bool.TryParse(Value, out v))
                {
                    return v;
                }
                return !string.IsNullOrEmpty(Value);
            }
            set { Value = value ? "true" : "false"; }
        }

        public virtual JSONArray AsArray { get { return this as JSONArray; } }

        public virtual JSONObject AsObject { get { return this as JSONObject; } }
        #endregion

        #region Conversions and operators
        public static implicit operator JSONNode(string s)
        {
            return s == null ? (JSONNode)JSONNull.CreateOrGet() : new JSONString(s);
        }

        public static implicit operator string(JSONNode d)
        {
            return d == null ? null : d.Value;
        }

        public static implicit operator JSONNode(double n)
        {
            return new JSONNumber(n);
        }

        public static implicit operator double(JSONNode d)
        {
            return d == null ? 0 : d.AsDouble;
        }

        public static implicit operator JSONNode(float n)
        {
            return new JSONNumber(n);
        }

        public static implicit operator float(JSONNode d)
        {
            return d == null ? 0 : d.AsFloat;
        }

        public static implicit operator JSONNode(int n)
        {
            return new JSONNumber(n);
        }

        public static implicit operator int(JSONNode d)
        {
            return d == null ? 0 : d.AsInt;
        }

        public static implicit operator JSONNode(bool b)
        {
            return new JSONBool(b);
        }

        public static implicit operator bool(JSONNode d)
        {
            return d == null ? false : d.AsBool;
        }

        public static implicit operator JSONNode(KeyValuePair<string, JSONNode> aKeyValue)
        {
            return aKeyValue.Value;
        }

        // A JSONNull, a missing key (JSONLazyCreator) and a null reference all compare equal to null.
        public static bool operator ==(JSONNode a, object b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            bool aIsNull = a is JSONNull || ReferenceEquals(a, null) || a is JSONLazyCreator;
            bool bIsNull = b is JSONNull || ReferenceEquals(b, null) || b is JSONLazyCreator;
            if (aIsNull && bIsNull)
            {
                return true;
            }
            return !aIsNull && a.Equals(b);
        }

        public static bool operator !=(JSONNode a, object b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        #endregion

        #region Text
        internal static string Escape(string aText)
        {
            var sb = new StringBuilder(aText.Length + 8);
            foreach (char c in aText)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        public static JSONNode Parse(string aJSON)
        {
            if (aJSON == null)
            {
                return null;
            }
            var parser = new JSONParser(aJSON);
            return parser.ParseDocument();
        }
        #endregion
    }

    // Recursive-descent reader of a JSON text.
    internal sealed class JSONParser
    {
        private readonly string m_Text;
        private int m_Pos;

        internal JSONParser(string text)
        {
            m_Text = text;
        }

        internal JSONNode ParseDocument()
        {
            SkipWhite();
            if (m_Pos >= m_Text.Length)
            {
                return null;
            }
            JSONNode result = ParseValue();
            SkipWhite();
            if (m_Pos < m_Text.Length)
            {
                throw Error("unexpected text after the value");
            }
            return result;
        }

        private Exception Error(string what)
        {
            return new Exception("JSON Parse: " + what + " at position " + m_Pos);
        }

        private void SkipWhite()
        {
            while (m_Pos < m_Text.Length)
            {
                char c = m_Text[m_Pos];
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\uFEFF')
                {
                    m_Pos++;
                }
                else if (c == '/' && m_Pos + 1 < m_Text.Length && m_Text[m_Pos + 1] == '/')
                {
                    while (m_Pos < m_Text.Length && m_Text[m_Pos] != '\n')
                    {
                        m_Pos++;
                    }
                }
                else
                {
                    break;
                }
            }
        }

        private JSONNode ParseValue()
        {
            SkipWhite();
            if (m_Pos >= m_Text.Length)
            {
                throw Error("unexpected end of text");
            }
            char c = m_Text[m_Pos];
            switch (c)
            {
                case '{': return ParseObject();
                case '[': return ParseArray();
                case '"':
                case '\'':
                    return new JSONString(ParseString());
                default:
                    return ParseLiteral();
            }
        }

        private JSONObject ParseObject()
        {
            var obj = new JSONObject();
            m_Pos++;
            SkipWhite();
            if (m_Pos < m_Text.Length && m_Text[m_Pos] == '}')
            {
                m_Pos++;
                return obj;
            }
            while (true)
            {
                SkipWhite();
                if (m_Pos >= m_Text.Length)
                {
                    throw Error("unterminated object");
                }
                string key;
                char c = m_Text[m_Pos];
                if (c == '"' || c == '\'')
                {
                    key = ParseString();
                }
                else
                {
                    key = ParseBareWord();
                }
                SkipWhite();
                if (m_Pos >= m_Text.Length || m_Text[m_Pos] != ':')
                {
                    throw Error("':' expected");
                }
                m_Pos++;
                obj.Add(key, ParseValue());
                SkipWhite();
                if (m_Pos >= m_Text.Length)
                {
                    throw Error("unterminated object");
                }
                c = m_Text[m_Pos++];
                if (c == '}')
                {
                    return obj;
                }
                if (c != ',')
                {
                    throw Error("',' or '}' expected");
                }
            }
        }

        private JSONArray ParseArray()
        {
            var array = new JSONArray();
            m_Pos++;
            SkipWhite();
            if (m_Pos < m_Text.Length && m_Text[m_Pos] == ']')
            {
                m_Pos++;
                return array;
            }
            while (true)
            {
                array.Add(ParseValue());
                SkipWhite();
                if (m_Pos >= m_Text.Length)
                {
                    throw Error("unterminated array");
                }
                char c = m_Text[m_Pos++];
                if (c == ']')
                {
                    return array;
                }
                if (c != ',')
                {
                    throw Error("',' or ']' expected");
                }
            }
        }

        private string ParseString()
        {
            char quote = m_Text[m_Pos++];
            var sb = new StringBuilder();
            while (true)
            {
                if (m_Pos >= m_Text.Length)
                {
                    throw Error("unterminated string");
                }
                char c = m_Text[m_Pos++];
                if (c == quote)
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (m_Pos >= m_Text.Length)
                {
                    throw Error("unterminated string");
                }
                char e = m_Text[m_Pos++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (m_Pos + 4 > m_Text.Length)
                        {
                            throw Error("bad \\u escape");
                        }
                        sb.Append((char)int.Parse(m_Text.Substring(m_Pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
                        m_Pos += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
        }

        private string ParseBareWord()
        {
            int start = m_Pos;
            while (m_Pos < m_Text.Length)
            {
                char c = m_Text[m_Pos];
                if (c == ',' || c == '}' || c == ']' || c == ':' || char.IsWhiteSpace(c))
                {
                    break;
                }
                m_Pos++;
            }
            if (m_Pos == start)
            {
                throw Error("value expected");
            }
            return m_Text.Substring(start, m_Pos - start);
        }

        /// <summary>
        /// The real SimpleJSON matches true, false and null in any letter case and turns any other
        /// unquoted token that is not a number into a string. This stub matches only the lower-case
        /// words and throws on any other token, so input such as True or an unquoted word fails
        /// here.
        /// </summary>
        private JSONNode ParseLiteral()
        {
            string word = ParseBareWord();
            switch (word)
            {
                case "true": return new JSONBool(true);
                case "false": return new JSONBool(false);
                case "null": return JSONNull.CreateOrGet();
            }
            double number;
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return new JSONNumber(number);
            }
            throw Error("unknown token '" + word + "'");
        }
    }

    public partial class JSONArray : JSONNode
    {
        private readonly List<JSONNode> m_List = new List<JSONNode>();

        public override JSONNodeType Tag { get { return JSONNodeType.Array; } }
        public override bool IsArray { get { return true; } }

        public override Enumerator GetEnumerator()
        {
            return new Enumerator(Pairs());
        }

        private IEnumerator<KeyValuePair<string, JSONNode>> Pairs()
        {
            for (int i = 0; i < m_List.Count; i++)
            {
                yield return new KeyValuePair<string, JSONNode>(string.Empty, m_List[i]);
            }
        }

        public override JSONNode this[int aIndex]
        {
            get
            {
                if (aIndex < 0 || aIndex >= m_List.Count)
                {
                    return new JSONLazyCreator(this);
                }
                return m_List[aIndex];
            }
            set
            {
                if (value == null)
                {
                    value = JSONNull.CreateOrGet();
                }
                if (aIndex < 0 || aIndex >= m_List.Count)
                {
                    m_List.Add(value);
                }
                else
                {
                    m_List[aIndex] = value;
                }
            }
        }

        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this); }
            set
            {
                Add(aKey, value);
            }
        }

        public override int Count { get { return m_List.Count; } }

        public override void Add(string aKey, JSONNode aItem)
        {
            if (aItem == null)
            {
                aItem = JSONNull.CreateOrGet();
            }
            m_List.Add(aItem);
        }

        public void WriteToStringBuilder(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode)
        {
            aSB.Append('[');
            int count = m_List.Count;
            for (int i = 0; i < count; i++)
            {
                if (i > 0)
                {
                    aSB.Append(',');
                }
                if (aMode == JSONTextMode.Indent)
                {
                    aSB.AppendLine();
                    aSB.Append(' ', aIndent + aIndentInc);
                }
                m_List[i].WriteTo(aSB, aIndent + aIndentInc, aIndentInc, aMode);
            }
            if (aMode == JSONTextMode.Indent && count > 0)
            {
                aSB.AppendLine();
                aSB.Append(' ', aIndent);
            }
            aSB.Append(']');
        }

        internal override void WriteTo(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode)
        {
            WriteToStringBuilder(aSB, aIndent, aIndentInc, aMode);
        }
    }

    public partial class JSONObject : JSONNode
    {
        private readonly Dictionary<string, JSONNode> m_Dict = new Dictionary<string, JSONNode>();

        public override JSONNodeType Tag { get { return JSONNodeType.Object; } }
        public override bool IsObject { get { return true; } }

        public override Enumerator GetEnumerator()
        {
            return new Enumerator(m_Dict.GetEnumerator());
        }

        public override JSONNode this[string aKey]
        {
            get
            {
                JSONNode node;
                if (aKey != null && m_Dict.TryGetValue(aKey, out node))
                {
                    return node;
                }
                return new JSONLazyCreator(this, aKey);
            }
            set
            {
                if (value == null)
                {
                    value = JSONNull.CreateOrGet();
                }
                m_Dict[aKey] = value;
            }
        }

        public override JSONNode this[int aIndex]
        {
            get
            {
                if (aIndex < 0 || aIndex >= m_Dict.Count)
                {
                    return null;
                }
                int i = 0;
                foreach (var pair in m_Dict)
                {
                    if (i++ == aIndex)
                    {
                        return pair.Value;
                    }
                }
                return null;
            }
            set
            {
                if (value == null)
                {
                    value = JSONNull.CreateOrGet();
                }
                if (aIndex < 0 || aIndex >= m_Dict.Count)
                {
                    return;
                }
                string key = null;
                int i = 0;
                foreach (var pair in m_Dict)
                {
                    if (i++ == aIndex)
                    {
                        key = pair.Key;
                        break;
                    }
                }
                m_Dict[key] = value;
            }
        }

        public override int Count { get { return m_Dict.Count; } }

        public override void Add(string aKey, JSONNode aItem)
        {
            if (aItem == null)
            {
                aItem = JSONNull.CreateOrGet();
            }
            if (aKey == null)
            {
                aKey = Guid.NewGuid().ToString();
            }
            m_Dict[aKey] = aItem;
        }

        public override bool HasKey(string aKey)
        {
            return aKey != null && m_Dict.ContainsKey(aKey);
        }

        public void WriteToStringBuilder(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode)
        {
            aSB.Append('{');
            bool first = true;
            foreach (var pair in m_Dict)
            {
                if (!first)
                {
                    aSB.Append(',');
                }
                first = false;
                if (aMode == JSONTextMode.Indent)
                {
                    aSB.AppendLine();
                    aSB.Append(' ', aIndent + aIndentInc);
                }
                aSB.Append('\"').Append(Escape(pair.Key)).Append('\"');
                aSB.Append(aMode == JSONTextMode.Compact ? ":" : " : ");
                pair.Value.WriteTo(aSB, aIndent + aIndentInc, aIndentInc, aMode);
            }
            if (aMode == JSONTextMode.Indent && m_Dict.Count > 0)
            {
                aSB.AppendLine();
                aSB.Append(' ', aIndent);
            }
            aSB.Append('}');
        }

        internal override void WriteTo(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode)
        {
            WriteToStringBuilder(aSB, aIndent, aIndentInc, aMode);
        }
    }

    public partial class JSONString : JSONNode
    {
        private string m_Data;

        public JSONString(string aData)
        {
            m_Data = aData ?? "";
        }

        public override JSONNodeType Tag { get { return JSONNodeType.String; } }
        public override bool IsString { get { return true; } }

        public override Enumerator GetEnumerator()
        {
            return new Enumerator();
        }

        public override string Value
        {
            get { return m_Data; }
            set { m_Data = value ?? ""; }
        }

        internal override void WriteTo(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode)
        {
            aSB.Append('\"').Append(Escape(m_Data)).Append('\"');
        }

        public override bool Equals(object obj)
        {
            if (base.Equals(obj))
            {
                return true;
            }
            string s = obj as string;
            if (s != null)
            {
                return m_Data == s;
            }
            JSONString other = obj as JSONString;
            return (object)other != null && m_Data == other.m_Data;
        }

        public override int GetHashCode()
        {
            return m_Data.GetHashCode();
        }
    }

    public partial class JSONNumber : JSONNode
    {
        private double m_Data;

        public JSONNumber(double aData)
        {
            m_Data = aData;
        }

        public override JSONNodeType Tag { get { return JSONNodeType.Number; } }
        public override bool IsNumber { get { return true; } }

        public override Enumerator GetEnumerator()
        {
            return new Enumerator();
        }

        public override string Value
        {
            get { return m_Data.ToString("R", CultureInfo.InvariantCulture); }
            set
            {
                double v;
                if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    m_Data = v;
                }
            }
        }

        public override double AsDouble
        {
            get { return m_Data; }
            set { m_Data = value; }
        }

        internal override void WriteTo(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode)
        {
            aSB.Append(Value);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (base.Equals(obj))
            {
                return true;
            }
            JSONNumber other = obj as JSONNumber;
            if ((object)other != null)
            {
                return m_Data == other.m_Data;
            }
            if (obj is double || obj is float || obj is int || obj is long || obj is decimal || obj is short || obj is uint || obj is ulong)
            {
                return Convert.ToDouble(obj, CultureInfo.InvariantCulture) == m_Data;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return m_Data.GetHashCode();
        }
    }

    public partial class JSONBool : JSONNode
    {
        private bool m_Data;

        public JSONBool(bool aData)
        {
            m_Data = aData;
        }

        public override JSONNodeType Tag { get { return JSONNodeType.Boolean; } }
        public override bool IsBoolean { get { return true; } }

        public override Enumerator GetEnumerator()
        {
            return new Enumerator();
        }

        public override string Value
        {
            get { return m_Data ? "true" : "false"; }
            set
            {
                bool v;
                if (bool.TryParse(value, out v))
                {
                    m_Data = v;
                }
            }
        }

        public override bool AsBool
        {
            get { return m_Data; }
            set { m_Data = value; }
        }

        internal override void WriteTo(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode)
        {
            aSB.Append(m_Data ? "true" : "false");
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj is bool)
            {
                return m_Data == (bool)obj;
            }
            JSONBool other = obj as JSONBool;
            return (object)other != null && other.m_Data == m_Data;
        }

        public override int GetHashCode()
        {
            return m_Data.GetHashCode();
        }
    }

    public partial class JSONNull : JSONNode
    {
        private static readonly JSONNull s_Instance = new JSONNull();

        public static JSONNull CreateOrGet()
        {
            return s_Instance;
        }

        private JSONNull()
        {
        }

        public override JSONNodeType Tag { get { return JSONNodeType.NullValue; } }
        public override bool IsNull { get { return true; } }

        public override Enumerator GetEnumerator()
        {
            return new Enumerator();
        }

        public override string Value
        {
            get { return "null"; }
            set { }
        }

        public override bool AsBool
        {
            get { return false; }
            set { }
        }

        internal override void WriteTo(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode)
        {
            aSB.Append("null");
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) || obj is JSONNull;
        }

        public override int GetHashCode()
        {
            return 0;
        }
    }

    // What a missing key or index returns: equal to null, and turned into a real node in its
    // parent as soon as something is written through it.
    internal partial class JSONLazyCreator : JSONNode
    {
        private JSONNode m_Node;
        private readonly string m_Key;

        public JSONLazyCreator(JSONNode aNode)
        {
            m_Node = aNode;
            m_Key = null;
        }

        public JSONLazyCreator(JSONNode aNode, string aKey)
        {
            m_Node = aNode;
            m_Key = aKey;
        }

        public override JSONNodeType Tag { get { return JSONNodeType.None; } }

        public override Enumerator GetEnumerator()
        {
            return new Enumerator();
        }

        private T Set<T>(T aVal) where T : JSONNode
        {
            if (m_Key == null)
            {
                m_Node.Add(aVal);
            }
            else
            {
                m_Node.Add(m_Key, aVal);
            }
            m_Node = null;
            return aVal;
        }

        public override JSONNode this[int aIndex]
        {
            get { return new JSONLazyCreator(this); }
            set { Set(new JSONArray()).Add(value); }
        }

        public override JSONNode this[string aKey]
        {
            get { return new JSONLazyCreator(this, aKey); }
            set { Set(new JSONObject()).Add(aKey, value); }
        }

        public override void Add(JSONNode aItem)
        {
            Set(new JSONArray()).Add(aItem);
        }

        public override void Add(string aKey, JSONNode aItem)
        {
            Set(new JSONObject()).Add(aKey, aItem);
        }

        /// <summary>
        /// Here, reading AsInt, AsFloat, AsDouble or AsBool on a missing key only returns the
        /// default and leaves the parent unchanged. The real SimpleJSON getters also write that
        /// default (0 or false) into the parent.
        /// </summary>
        public override int AsInt
        {
            get { return 0; }
            set { Set(new JSONNumber(value)); }
        }

        public override float AsFloat
        {
            get { return 0.0f; }
            set { Set(new JSONNumber(value)); }
        }

        public override double AsDouble
        {
            get { return 0.0; }
            set { Set(new JSONNumber(value)); }
        }

        public override bool AsBool
        {
            get { return false; }
            set { Set(new JSONBool(value)); }
        }

        public override JSONArray AsArray
        {
            get { return Set(new JSONArray()); }
        }

        public override JSONObject AsObject
        {
            get { return Set(new JSONObject()); }
        }

        public override bool Equals(object obj)
        {
            return obj == null || ReferenceEquals(this, obj) || obj is JSONNull || obj is JSONLazyCreator;
        }

        public override int GetHashCode()
        {
            return 0;
        }

        internal override void WriteTo(StringBuilder aSB, int aIndent, int aIndentInc, JSONTextMode aMode)
        {
            aSB.Append("null");
        }
    }

    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            return JSONNode.Parse(aJSON);
        }
    }
}
