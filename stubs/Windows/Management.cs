/*
 * Stand-in for System.Management (WMI), which only Windows provides and which Mono leaves
 * unimplemented. It serves the WMI instances of the sample machine from machine/wmi.txt and
 * evaluates the WQL the program sends: the SELECT list, FROM class and a WHERE clause with =, <>,
 * !=, <, >, LIKE, IS [NOT] NULL, AND, OR, NOT and parentheses, in the namespace of the scope.
 *
 * wmi.txt: a line "[namespace Class]" starts an instance; "Name=value" lines follow. A value is a
 * string unless it starts with a type: u8: u16: u32: u64: i32: i64: bool: u16[]: str[] (comma
 * separated), or is exactly "null". "__id" names an instance and "__rel" lists the ids it is
 * associated with, which GetRelated follows both ways.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// Answers WMI queries from a fixed list of instances rather than the live system.
    /// ManagementObjectSearcher.Get turns the scope path into a lowercase namespace, and Wql.Run
    /// matches the query against one regular expression and keeps the instances of that namespace
    /// and class. It then filters them with a predicate that Parser builds by recursive descent,
    /// where OR binds loosest, then AND, then NOT and parentheses. Store reads wmi.txt once and
    /// caches the list for the life of the process, so later edits to the file are not seen. Each
    /// result is a copy that carries the SELECT list, and the indexer rejects any property outside
    /// that list.
    /// </summary>
    public class ManagementException : Exception { public ManagementException(string m) : base(m) { } }

    public class ManagementScope
    {
        public string Path;
        public ManagementScope(string path) { Path = path; }
        internal string Ns()
        {
            string p = (Path ?? @"root\cimv2").Replace('/', '\\');
            if (p.StartsWith(@"\\")) { int i = p.IndexOf('\\', 2); p = i < 0 ? "" : p.Substring(i + 1); }
            return p.Trim('\\').ToLowerInvariant();
        }
    }

    public class ObjectQuery
    {
        public string QueryString;
        public ObjectQuery(string query) { QueryString = query; }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal string Ns, Class;
        internal Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> Selected;

        public object this[string name]
        {
            get
            {
                if (name == null || !Values.ContainsKey(name) && !Store.HasProperty(Ns, Class, name) || Selected != null && !Selected.Contains(name))
                    throw new ManagementException("Not found");
                object v; Values.TryGetValue(name, out v); return v;
            }
        }
        /// <summary>
        /// Dispose does nothing here, whereas in System.Management it releases the underlying WMI
        /// object; no object in this stub holds one.
        /// </summary>
        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject
    {
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            object id; Values.TryGetValue("__id", out id);
            string[] mine = Rel(this);
            var list = Store.All().Where(o => o.Ns == Ns && string.Equals(o.Class, relatedClass, StringComparison.OrdinalIgnoreCase) &&
                (id != null && Rel(o).Contains((string)id) || mine.Contains(Id(o)))).Select(o => Store.Copy(o, null));
            return new ManagementObjectCollection(list.ToList());
        }
        static string Id(ManagementBaseObject o) { object v; return o.Values.TryGetValue("__id", out v) ? (string)v : null; }
        static string[] Rel(ManagementBaseObject o) { object v; return o.Values.TryGetValue("__rel", out v) && v != null ? ((string)v).Split(',') : new string[0]; }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            readonly List<ManagementObject> items; int i = -1;
            internal ManagementObjectEnumerator(List<ManagementObject> items) { this.items = items; }
            public ManagementBaseObject Current { get { return items[i]; } }
            object IEnumerator.Current { get { return Current; } }
            public bool MoveNext() { return ++i < items.Count; }
            public void Reset() { i = -1; }
            public void Dispose() { }
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope scope; readonly string query;
        public ManagementObjectSearcher(string query) : this(new ManagementScope(@"root\cimv2"), new ObjectQuery(query)) { }
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.scope = scope; this.query = query.QueryString; }
        public ManagementObjectCollection Get() { return new ManagementObjectCollection(Wql.Run(scope.Ns(), query)); }
        public void Dispose() { }
    }

    static class Store
    {
        static List<ManagementBaseObject> all;
        internal static List<ManagementBaseObject> All()
        {
            if (all != null) return all;
            var list = new List<ManagementBaseObject>();
            ManagementBaseObject cur = null;
            foreach (string raw in File.ReadAllLines(Stubs.Machine.File("wmi.txt")))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[')
                {
                    string[] h = line.Trim('[', ']').Split(' ');
                    cur = new ManagementBaseObject { Ns = h[0].ToLowerInvariant(), Class = h[1] };
                    list.Add(cur);
                    continue;
                }
                int eq = line.IndexOf('=');
                cur.Values[line.Substring(0, eq).Trim()] = Parse(line.Substring(eq + 1).Trim());
            }
            return all = list;
        }
        internal static bool HasProperty(string ns, string cls, string name)
        {
            return All().Any(o => o.Ns == ns && string.Equals(o.Class, cls, StringComparison.OrdinalIgnoreCase) && o.Values.ContainsKey(name));
        }
        internal static ManagementObject Copy(ManagementBaseObject o, HashSet<string> selected)
        {
            var m = new ManagementObject { Ns = o.Ns, Class = o.Class, Selected = selected };
            foreach (var kv in o.Values) m.Values[kv.Key] = kv.Value;
            return m;
        }
        static object Parse(string v)
        {
            if (v == "null") return null;
            int c = v.IndexOf(':');
            string t = c > 0 ? v.Substring(0, c) : "", s = c > 0 ? v.Substring(c + 1) : v;
            var inv = CultureInfo.InvariantCulture;
            switch (t)
            {
                case "u8": return byte.Parse(s, inv);
                case "u16": return ushort.Parse(s, inv);
                case "u32": return uint.Parse(s, inv);
                case "u64": return ulong.Parse(s, inv);
                case "i32": return int.Parse(s, inv);
                case "i64": return long.Parse(s, inv);
                case "bool": return bool.Parse(s);
                case "u16[]": return s.Length == 0 ? new ushort[0] : s.Split(',').Select(x => ushort.Parse(x, inv)).ToArray();
                case "str[]": return s.Length == 0 ? new string[0] : s.Split(',');
                default: return v;
            }
        }
    }

    /// <summary>Parses and runs one WQL SELECT against the store.</summary>
    static class Wql
    {
        internal static List<ManagementObject> Run(string ns, string query)
        {
            var m = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) throw new ManagementException("Invalid query");
            string props = m.Groups[1].Value.Trim(), cls = m.Groups[2].Value;
            HashSet<string> sel = props == "*" ? null
                : new HashSet<string>(props.Split(',').Select(p => p.Trim()), StringComparer.OrdinalIgnoreCase);
            var objs = Store.All().Where(o => o.Ns == ns && string.Equals(o.Class, cls, StringComparison.OrdinalIgnoreCase)).ToList();
            if (objs.Count == 0 && !Store.All().Any(o => o.Ns == ns)) throw new ManagementException("Invalid namespace");
            if (objs.Count == 0) throw new ManagementException("Invalid class");
            Func<ManagementBaseObject, bool> where = o => true;
            if (m.Groups[3].Success) { var p = new Parser(m.Groups[3].Value); where = p.Or(); p.End(); }
            return objs.Where(where).Select(o => Store.Copy(o, sel)).ToList();
        }

        class Parser
        {
            readonly List<string> toks = new List<string>(); int i;
            public Parser(string s)
            {
                foreach (Match t in Regex.Matches(s, @"'[^']*'|""[^""]*""|<>|!=|<=|>=|[=<>()]|[^\s=<>()!]+"))
                    toks.Add(t.Value);
            }
            string Peek() { return i < toks.Count ? toks[i] : ""; }
            bool Take(string w) { if (string.Equals(Peek(), w, StringComparison.OrdinalIgnoreCase)) { i++; return true; } return false; }
            public void End() { if (i < toks.Count) throw new ManagementException("Invalid query"); }

            public Func<ManagementBaseObject, bool> Or()
            {
                var l = And();
                while (Take("OR")) { var a = l; var b = And(); l = o => a(o) || b(o); }
                return l;
            }
            Func<ManagementBaseObject, bool> And()
            {
                var l = Not();
                while (Take("AND")) { var a = l; var b = Not(); l = o => a(o) && b(o); }
                return l;
            }
            Func<ManagementBaseObject, bool> Not()
            {
                if (Take("NOT")) { var a = Not(); return o => !a(o); }
                if (Take("(")) { var e = Or(); if (!Take(")")) throw new ManagementException("Invalid query"); return e; }
                string prop = toks[i++];
                if (Take("IS"))
                {
                    bool not = Take("NOT");
                    if (!Take("NULL")) throw new ManagementException("Invalid query");
                    return o => (Get(o, prop) == null) != not;
                }
                string op = toks[i++].ToUpperInvariant();
                string lit = toks[i++];
                object val = lit.StartsWith("'") || lit.StartsWith("\"") ? lit.Substring(1, lit.Length - 2)
                    : string.Equals(lit, "TRUE", StringComparison.OrdinalIgnoreCase) ? (object)true
                    : string.Equals(lit, "FALSE", StringComparison.OrdinalIgnoreCase) ? (object)false
                    : (object)double.Parse(lit, CultureInfo.InvariantCulture);
                if (op == "LIKE")
                {
                    var re = new Regex("^" + Regex.Escape((string)val).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return o => { object v = Get(o, prop); return v != null && re.IsMatch(Convert.ToString(v, CultureInfo.InvariantCulture)); };
                }
                return o =>
                {
                    object v = Get(o, prop);
                    if (v == null) return false;
                    int c = Compare(v, val);
                    switch (op)
                    {
                        case "=": return c == 0;
                        case "<>": case "!=": return c != 0;
                        case "<": return c < 0;
                        case ">": return c > 0;
                        case "<=": return c <= 0;
                        case ">=": return c >= 0;
                        default: throw new ManagementException("Invalid query");
                    }
                };
            }
            static object Get(ManagementBaseObject o, string p) { object v; return o.Values.TryGetValue(p, out v) ? v : null; }
            static int Compare(object v, object lit)
            {
                if (lit is bool) return v is bool && (bool)v == (bool)lit ? 0 : 1;
                if (lit is double) return Convert.ToDouble(v, CultureInfo.InvariantCulture).CompareTo((double)lit);
                return string.Compare(Convert.ToString(v, CultureInfo.InvariantCulture), (string)lit, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
