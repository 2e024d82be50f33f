// Stand-in for the WMI repository of a Configuration Manager site server (the SMS Provider) and
// of any other server the code reaches: instances of classes held in memory, one repository per
// server name, shared by every connection in the process. The SCCM SDK stand-in
// (ManagementProvider.cs) and the System.Management stand-in (SystemManagement.cs) both read and
// write it, and both query it through the WQL evaluator below.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace StandIn
{
    /// <summary>
    /// One instance: a class name and its named values. Names ignore case, as in WMI. An embedded
    /// object is held as a WmiData value.
    /// </summary>
    internal sealed class WmiData
    {
        public readonly string ClassName;
        public readonly Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public WmiData(string className)
        {
            ClassName = className;
        }

        public object this[string name]
        {
            get
            {
                object value;
                return Values.TryGetValue(name, out value) ? value : null;
            }
        }

        public WmiData Clone()
        {
            var copy = new WmiData(ClassName);
            copy.CopyFrom(this);
            return copy;
        }

        public void CopyFrom(WmiData other)
        {
            Values.Clear();
            foreach (var pair in other.Values)
            {
                Values[pair.Key] = CopyValue(pair.Value);
            }
        }

        private static object CopyValue(object value)
        {
            var data = value as WmiData;
            if (data != null)
            {
                return data.Clone();
            }
            var array = value as Array;
            if (array == null)
            {
                return value;
            }
            var copy = (Array)array.Clone();
            for (int i = 0; i < copy.Length; i++)
            {
                data = copy.GetValue(i) as WmiData;
                if (data != null)
                {
                    copy.SetValue(data.Clone(), i);
                }
            }
            return copy;
        }
    }

    /// <summary>An object of either client that carries instance data.</summary>
    internal interface IHasData
    {
        WmiData Data { get; }
    }

    internal sealed class WqlException : Exception
    {
        public WqlException(string message) : base(message)
        {
        }
    }

    internal static class Repository
    {
        /// <summary>Guards every repository of the process.</summary>
        public static readonly object Sync = new object();

        private static readonly Dictionary<string, Dictionary<string, List<WmiData>>> servers =
            new Dictionary<string, Dictionary<string, List<WmiData>>>();

        /// <summary>".", "localhost" and this machine's name are one server.</summary>
        public static string ServerKey(string server)
        {
            server = (server ?? string.Empty).TrimStart('\\');
            if (server.Length == 0 || server == "." || string.Equals(server, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                server = Environment.MachineName;
            }
            return server.ToUpperInvariant();
        }

        public static bool IsLocal(string server)
        {
            return ServerKey(server) == ServerKey(null);
        }

        /// <summary>The instances of one namespace; call under Sync.</summary>
        public static List<WmiData> Namespace(string server, string path)
        {
            Dictionary<string, List<WmiData>> spaces;
            if (!servers.TryGetValue(ServerKey(server), out spaces))
            {
                servers[ServerKey(server)] = spaces = new Dictionary<string, List<WmiData>>(StringComparer.OrdinalIgnoreCase);
            }
            List<WmiData> instances;
            if (!spaces.TryGetValue(path.Trim('\\'), out instances))
            {
                spaces[path.Trim('\\')] = instances = new List<WmiData>();
            }
            return instances;
        }

        public static bool IsClass(WmiData data, string className)
        {
            return string.Equals(data.ClassName, className, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The site code of a site server, from the SMS_ProviderLocation instances of its root\sms
        /// (the provider for the local site first); null for a server that is no site server.
        /// </summary>
        public static string SiteCode(string server)
        {
            lock (Sync)
            {
                WmiData location = Namespace(server, @"root\sms")
                    .Where(i => IsClass(i, "SMS_ProviderLocation"))
                    .OrderBy(i => true.Equals(i["ProviderForLocalSite"]) ? 0 : 1)
                    .FirstOrDefault();
                return location == null ? null : Convert.ToString(location["SiteCode"], CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Runs a query; gives each selected stored instance (Key) with a copy of it (Value), in
        /// order. Throws WqlException.
        /// </summary>
        public static List<KeyValuePair<WmiData, WmiData>> Query(string server, string path, string wql)
        {
            return Select(server, path, Wql.Parse(wql));
        }

        public static List<KeyValuePair<WmiData, WmiData>> Select(string server, string path, WqlQuery query)
        {
            // Any INNER JOIN fails here, unlike the SMS Provider, which evaluates joined queries;
            // the ON condition is parsed only for syntax, and its result is never used.
            if (query.HasJoin)
            {
                throw new WqlException("Joined queries are not evaluated by this stand-in");
            }
            lock (Sync)
            {
                var rows = Namespace(server, path).Where(i => IsClass(i, query.ClassName) && query.Where(i)).ToList();
                if (query.OrderBy != null)
                {
                    var ordered = rows.OrderBy(i => i[query.OrderBy], Wql.ValueComparer);
                    rows = (query.Descending ? ordered.Reverse() : ordered).ToList();
                }
                return rows.Select(i => new KeyValuePair<WmiData, WmiData>(i, i.Clone())).ToList();
            }
        }

        /// <summary>A copy of a stored instance as it is now.</summary>
        public static WmiData Load(string server, string path, WmiData stored)
        {
            lock (Sync)
            {
                if (stored == null || !Namespace(server, path).Contains(stored))
                {
                    throw new WqlException("Not found");
                }
                return stored.Clone();
            }
        }

        /// <summary>
        /// Inserts a new instance or updates the stored one, and returns the stored instance. A new
        /// SMS_Collection without CollectionID gets the next one of the site.
        /// </summary>
        public static WmiData Save(string server, string path, WmiData stored, WmiData values)
        {
            lock (Sync)
            {
                var instances = Namespace(server, path);
                if (stored == null || !instances.Contains(stored))
                {
                    stored = new WmiData(values.ClassName);
                    instances.Add(stored);
                }
                stored.CopyFrom(values);
                if (IsClass(stored, "SMS_Collection") && string.IsNullOrEmpty(stored["CollectionID"] as string))
                {
                    string siteCode = path.Substring(path.LastIndexOf('_') + 1).ToUpperInvariant();
                    int last = instances.Where(i => IsClass(i, "SMS_Collection"))
                        .Select(i => i["CollectionID"] as string)
                        .Where(id => id != null && id.Length == siteCode.Length + 5 && id.StartsWith(siteCode, StringComparison.OrdinalIgnoreCase))
                        .Select(id => { int n; return int.TryParse(id.Substring(siteCode.Length), out n) ? n : 0; })
                        .DefaultIfEmpty(0).Max();
                    stored.Values["CollectionID"] = siteCode + (last + 1).ToString("D5", CultureInfo.InvariantCulture);
                }
                return stored;
            }
        }

        public static void Delete(string server, string path, WmiData stored)
        {
            lock (Sync)
            {
                if (stored == null || !Namespace(server, path).Remove(stored))
                {
                    throw new WqlException("Not found");
                }
            }
        }

        /// <summary>An embedded object given by either client becomes a copy of its data.</summary>
        public static object Unwrap(object value)
        {
            var holder = value as IHasData;
            if (holder != null && holder.Data != null)
            {
                return holder.Data.Clone();
            }
            var array = value as Array;
            if (array != null && array.Cast<object>().Any(e => e is IHasData))
            {
                return array.Cast<object>().Select(Unwrap).ToArray();
            }
            return value;
        }

        public static string Text(object value)
        {
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    internal sealed class WqlQuery
    {
        public string ClassName;
        public bool HasJoin;
        public Func<WmiData, bool> Where = i => true;
        public string OrderBy;
        public bool Descending;
    }

    /// <summary>
    /// The WQL the project uses: SELECT * FROM class [INNER JOIN class ON (...)] [WHERE ...]
    /// [ORDER BY prop [ASC|DESC]]; =, !=, &lt;&gt;, LIKE, IS [NOT] NULL, [NOT] IN (...), AND, OR,
    /// NOT and parentheses; string literals in single or double quotes with backslash escapes, and
    /// numbers. Comparisons ignore case, and an array value matches when any element does.
    /// </summary>
    internal static class Wql
    {
        private enum Kind { Word, Text, Number, Symbol, End }

        private struct Token
        {
            public Kind Kind;
            public string Value;
        }

        public static WqlQuery Parse(string text)
        {
            return new Parser(Tokenize(text ?? string.Empty)).Query();
        }

        /// <summary>An object path such as SMS_Collection.CollectionID='ABC00001'.</summary>
        public static WqlQuery ParsePath(string path)
        {
            int dot = (path ?? string.Empty).IndexOf('.');
            if (dot <= 0)
            {
                throw new WqlException("Invalid object path: " + path);
            }
            return new Parser(Tokenize(path.Substring(dot + 1))).Keys(path.Substring(0, dot));
        }

        public static readonly IComparer<object> ValueComparer = Comparer<object>.Create((a, b) =>
        {
            if (a == null || b == null)
            {
                return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            }
            double x, y;
            if (Number(a, out x) && Number(b, out y))
            {
                return x.CompareTo(y);
            }
            return string.Compare(Repository.Text(a), Repository.Text(b), StringComparison.OrdinalIgnoreCase);
        });

        private static List<Token> Tokenize(string s)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    var value = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length)
                        {
                            throw new WqlException("Unterminated string literal");
                        }
                        if (s[i] == '\\' && i + 1 < s.Length)
                        {
                            value.Append(s[++i]);
                        }
                        else if (s[i] == c)
                        {
                            break;
                        }
                        else
                        {
                            value.Append(s[i]);
                        }
                    }
                    i++;
                    tokens.Add(new Token { Kind = Kind.Text, Value = value.ToString() });
                }
                else if (char.IsDigit(c) || (c == '-' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    int start = i++;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
                    {
                        i++;
                    }
                    tokens.Add(new Token { Kind = Kind.Number, Value = s.Substring(start, i - start) });
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.'))
                    {
                        i++;
                    }
                    tokens.Add(new Token { Kind = Kind.Word, Value = s.Substring(start, i - start) });
                }
                else if (i + 1 < s.Length && (s.Substring(i, 2) == "!=" || s.Substring(i, 2) == "<>"))
                {
                    tokens.Add(new Token { Kind = Kind.Symbol, Value = "!=" });
                    i += 2;
                }
                else if ("=(),*".IndexOf(c) >= 0)
                {
                    tokens.Add(new Token { Kind = Kind.Symbol, Value = c.ToString() });
                    i++;
                }
                else
                {
                    // The only comparison symbols here are =, != and <>. The <, >, <= and >= that
                    // WQL accepts all end in this "Unexpected character" error.
                    throw new WqlException("Unexpected character '" + c + "'");
                }
            }
            tokens.Add(new Token { Kind = Kind.End, Value = string.Empty });
            return tokens;
        }

        private sealed class Parser
        {
            private readonly List<Token> tokens;
            private int position;

            public Parser(List<Token> tokens)
            {
                this.tokens = tokens;
            }

            private Token Peek
            {
                get { return tokens[position]; }
            }

            private bool IsWord(string keyword)
            {
                return Peek.Kind == Kind.Word && string.Equals(Peek.Value, keyword, StringComparison.OrdinalIgnoreCase);
            }

            private bool Accept(string keywordOrSymbol)
            {
                if (IsWord(keywordOrSymbol) || (Peek.Kind == Kind.Symbol && Peek.Value == keywordOrSymbol))
                {
                    position++;
                    return true;
                }
                return false;
            }

            private void Expect(string keywordOrSymbol)
            {
                if (!Accept(keywordOrSymbol))
                {
                    throw new WqlException("Expected " + keywordOrSymbol + " but found '" + Peek.Value + "'");
                }
            }

            private void End()
            {
                if (Peek.Kind != Kind.End)
                {
                    throw new WqlException("Unexpected '" + Peek.Value + "'");
                }
            }

            private string Name()
            {
                if (Peek.Kind != Kind.Word)
                {
                    throw new WqlException("Expected a name but found '" + Peek.Value + "'");
                }
                return tokens[position++].Value;
            }

            public WqlQuery Query()
            {
                var query = new WqlQuery();
                Expect("SELECT");
                // Only SELECT * is read here. A property list, which WQL allows, fails with
                // "Expected * but found" and the first property name.
                Expect("*");
                Expect("FROM");
                query.ClassName = Name();
                while (Accept("INNER"))
                {
                    Expect("JOIN");
                    Name();
                    Expect("ON");
                    Condition();
                    query.HasJoin = true;
                }
                if (Accept("WHERE"))
                {
                    query.Where = Condition();
                }
                if (Accept("ORDER"))
                {
                    Expect("BY");
                    query.OrderBy = Property(Name());
                    query.Descending = !Accept("ASC") && Accept("DESC");
                }
                End();
                return query;
            }

            public WqlQuery Keys(string className)
            {
                var query = new WqlQuery { ClassName = className };
                do
                {
                    string key = Name();
                    Expect("=");
                    object value = Literal();
                    var previous = query.Where;
                    query.Where = i => previous(i) && Match(i[key], value, Equal);
                }
                while (Accept(","));
                End();
                return query;
            }

            private Func<WmiData, bool> Condition()
            {
                var left = Conjunction();
                while (Accept("OR"))
                {
                    var first = left;
                    var second = Conjunction();
                    left = i => first(i) || second(i);
                }
                return left;
            }

            private Func<WmiData, bool> Conjunction()
            {
                var left = Negation();
                while (Accept("AND"))
                {
                    var first = left;
                    var second = Negation();
                    left = i => first(i) && second(i);
                }
                return left;
            }

            private Func<WmiData, bool> Negation()
            {
                if (Accept("NOT"))
                {
                    var inner = Negation();
                    return i => !inner(i);
                }
                if (Accept("("))
                {
                    var inner = Condition();
                    Expect(")");
                    return inner;
                }
                return Predicate();
            }

            private Func<WmiData, bool> Predicate()
            {
                var left = Operand();
                if (Accept("="))
                {
                    var right = Operand();
                    return i => Match(left(i), right(i), Equal);
                }
                if (Accept("!="))
                {
                    var right = Operand();
                    return i => right(i) != null && Match(left(i), right(i), (a, b) => !Equal(a, b));
                }
                if (Accept("IS"))
                {
                    bool not = Accept("NOT");
                    Expect("NULL");
                    return i => (left(i) == null) != not;
                }
                bool negate = Accept("NOT");
                if (Accept("LIKE"))
                {
                    if (Peek.Kind != Kind.Text)
                    {
                        throw new WqlException("LIKE needs a string pattern");
                    }
                    // WQL's bracketed character sets such as [a-c] are escaped here, so they match
                    // only literal brackets; % and _ are the only wildcards.
                    var pattern = new Regex("^" + Regex.Escape(tokens[position++].Value).Replace("%", ".*").Replace("_", ".") + "$",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return i => Match(left(i), string.Empty, (a, b) => pattern.IsMatch(Repository.Text(a))) != negate;
                }
                if (Accept("IN"))
                {
                    Expect("(");
                    var values = new List<object> { Literal() };
                    while (Accept(","))
                    {
                        values.Add(Literal());
                    }
                    Expect(")");
                    return i => values.Any(v => Match(left(i), v, Equal)) != negate;
                }
                throw new WqlException("Expected an operator but found '" + Peek.Value + "'");
            }

            private Func<WmiData, object> Operand()
            {
                // A bare word is always read as a property name. So TRUE and FALSE, which WQL
                // takes as Boolean constants, read unset properties of those names, give null and
                // never match.
                if (Peek.Kind == Kind.Word)
                {
                    string property = Property(Name());
                    return i => i[property];
                }
                object value = Literal();
                return i => value;
            }

            private object Literal()
            {
                Token token = Peek;
                if (token.Kind == Kind.Text)
                {
                    position++;
                    return token.Value;
                }
                double number;
                if (token.Kind == Kind.Number && double.TryParse(token.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    position++;
                    return number;
                }
                throw new WqlException("Expected a value but found '" + token.Value + "'");
            }

            /// <summary>Class.Property names the property of the one class queried.</summary>
            private static string Property(string name)
            {
                return name.Substring(name.LastIndexOf('.') + 1);
            }
        }

        /// <summary>Nulls never match; an array matches when any of its elements does.</summary>
        private static bool Match(object left, object right, Func<object, object, bool> test)
        {
            if (left == null)
            {
                return false;
            }
            var array = left as Array;
            if (array != null)
            {
                return array.Cast<object>().Any(e => Match(e, right, test));
            }
            array = right as Array;
            if (array != null)
            {
                return array.Cast<object>().Any(e => Match(left, e, test));
            }
            return test(left, right);
        }

        private static bool Equal(object a, object b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            double x, y;
            if ((!(a is string) || !(b is string)) && Number(a, out x) && Number(b, out y))
            {
                return x == y;
            }
            return string.Equals(Repository.Text(a), Repository.Text(b), StringComparison.OrdinalIgnoreCase);
        }

        private static bool Number(object value, out double number)
        {
            number = 0;
            if (value is bool)
            {
                // WMI's WQL compares a Boolean with 1 and 0 as true and false.
                number = (bool)value ? 1 : 0;
                return true;
            }
            if (value == null || value is Array)
            {
                return false;
            }
            return double.TryParse(Repository.Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }
}
