// Stand-in for the repository service: the `filter=` expressions its callers write, e.g.
// `ID eq <guid>`, `name eq 'x'`, `ServerNodeConfiguration.IsCentral eq true`,
// `ReloadTask.ID eq <guid> OR UserSyncTask.ID eq <guid>`, evaluated against JSON entities.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RepositoryService
{
    /// <summary>
    /// A parsed filter. Operators eq, ne, gt, ge, lt, le, sw (starts with), ew (ends with),
    /// so (contains); combined with and, or, not and parentheses; keywords and property names are
    /// case-insensitive. A path that crosses an array matches when any element matches.
    /// </summary>
    public sealed class Filter
    {
        private readonly Func<JsonNode, bool> _predicate;

        private Filter(Func<JsonNode, bool> predicate) { _predicate = predicate; }

        public bool Matches(JsonNode node) => _predicate(node);

        /// <summary>An empty or missing filter matches everything.</summary>
        public static Filter Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new Filter(_ => true);
            var parser = new Parser(Tokenize(text));
            var predicate = parser.ParseOr();
            if (!parser.AtEnd) throw new FormatException("Unexpected token in filter: " + parser.Peek);
            return new Filter(predicate);
        }

        private sealed class Token
        {
            public string Text;
            public bool Quoted;
            public override string ToString() => Text;
        }

        private static List<Token> Tokenize(string text)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '(' || c == ')') { tokens.Add(new Token { Text = c.ToString() }); i++; continue; }
                if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= text.Length) throw new FormatException("Unterminated string in filter");
                        if (text[i] == c)
                        {
                            // A doubled quote stands for one quote character.
                            if (i + 1 < text.Length && text[i + 1] == c) { sb.Append(c); i += 2; continue; }
                            i++;
                            break;
                        }
                        sb.Append(text[i++]);
                    }
                    tokens.Add(new Token { Text = sb.ToString(), Quoted = true });
                    continue;
                }
                int start = i;
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '(' && text[i] != ')') i++;
                tokens.Add(new Token { Text = text.Substring(start, i - start) });
            }
            return tokens;
        }

        private sealed class Parser
        {
            private readonly List<Token> _tokens;
            private int _pos;

            public Parser(List<Token> tokens) { _tokens = tokens; }

            public bool AtEnd => _pos >= _tokens.Count;
            public Token Peek => AtEnd ? null : _tokens[_pos];

            private bool IsKeyword(string keyword) =>
                !AtEnd && !Peek.Quoted && string.Equals(Peek.Text, keyword, StringComparison.OrdinalIgnoreCase);

            private Token Next()
            {
                if (AtEnd) throw new FormatException("Filter ends too early");
                return _tokens[_pos++];
            }

            public Func<JsonNode, bool> ParseOr()
            {
                var left = ParseAnd();
                while (IsKeyword("or"))
                {
                    _pos++;
                    var l = left;
                    var r = ParseAnd();
                    left = n => l(n) || r(n);
                }
                return left;
            }

            private Func<JsonNode, bool> ParseAnd()
            {
                var left = ParseUnary();
                while (IsKeyword("and"))
                {
                    _pos++;
                    var l = left;
                    var r = ParseUnary();
                    left = n => l(n) && r(n);
                }
                return left;
            }

            private Func<JsonNode, bool> ParseUnary()
            {
                if (IsKeyword("not"))
                {
                    _pos++;
                    var inner = ParseUnary();
                    return n => !inner(n);
                }
                if (!AtEnd && !Peek.Quoted && Peek.Text == "(")
                {
                    _pos++;
                    var inner = ParseOr();
                    var close = Next();
                    if (close.Quoted || close.Text != ")") throw new FormatException("Missing ) in filter");
                    return inner;
                }
                var path = Next();
                if (path.Quoted) throw new FormatException("Expected a property name in filter, got a string");
                var op = Next().Text.ToLowerInvariant();
                var value = Next();
                return Comparison(path.Text, op, value);
            }
        }

        private static Func<JsonNode, bool> Comparison(string path, string op, Token literal)
        {
            var segments = path.Split('.');
            bool isNull = !literal.Quoted && literal.Text.Equals("null", StringComparison.OrdinalIgnoreCase);
            Func<JsonNode, bool> leafMatches = op switch
            {
                "eq" => leaf => isNull ? leaf == null : Compare(leaf, literal) == 0,
                "ne" => leaf => isNull ? leaf == null : Compare(leaf, literal) == 0,
                "gt" => leaf => Compare(leaf, literal) > 0,
                "ge" => leaf => Compare(leaf, literal) >= 0,
                "lt" => leaf => Compare(leaf, literal) < 0 && leaf != null,
                "le" => leaf => Compare(leaf, literal) <= 0 && leaf != null,
                "sw" => leaf => Text(leaf)?.StartsWith(literal.Text, StringComparison.OrdinalIgnoreCase) == true,
                "ew" => leaf => Text(leaf)?.EndsWith(literal.Text, StringComparison.OrdinalIgnoreCase) == true,
                "so" => leaf => Text(leaf)?.IndexOf(literal.Text, StringComparison.OrdinalIgnoreCase) >= 0,
                _ => throw new FormatException("Unknown operator in filter: " + op)
            };
            // "ne" is true when no value on the path equals the literal.
            if (op == "ne") return node => !Resolve(node, segments).Any(leafMatches);
            return node =>
            {
                var leaves = Resolve(node, segments);
                if (leaves.Count == 0) return isNull && op == "eq";
                return leaves.Any(leafMatches);
            };
        }

        /// <summary>Every value reached by the path; arrays on the way fan out.</summary>
        internal static List<JsonNode> Resolve(JsonNode node, string[] segments)
        {
            var current = new List<JsonNode> { node };
            foreach (var segment in segments)
            {
                var next = new List<JsonNode>();
                foreach (var n in current)
                {
                    foreach (var item in n is JsonArray a ? a.ToList() : new List<JsonNode> { n })
                    {
                        if (item is JsonObject o && TryGetProperty(o, segment, out var child)) next.Add(child);
                    }
                }
                current = next;
            }
            // A final array value matches through its elements.
            return current.SelectMany(n => n is JsonArray a ? a.ToList() : new List<JsonNode> { n }).ToList();
        }

        internal static bool TryGetProperty(JsonObject o, string name, out JsonNode value)
        {
            foreach (var p in o)
            {
                if (string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = p.Value;
                    return true;
                }
            }
            value = null;
            return false;
        }

        private static string Text(JsonNode leaf)
        {
            if (leaf is not JsonValue) return null;
            return leaf.GetValueKind() switch
            {
                JsonValueKind.String => leaf.GetValue<string>(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Number => leaf.ToJsonString(),
                _ => null
            };
        }

        /// <summary>
        /// Compares a JSON value with a literal: as numbers when both are numbers, as Guids or
        /// dates when both parse as such, else as case-insensitive text. A missing value sorts
        /// first.
        /// </summary>
        private static int Compare(JsonNode leaf, Token literal)
        {
            var text = Text(leaf);
            if (text == null) return -1;
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) &&
                decimal.TryParse(literal.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                return a.CompareTo(b);
            if (Guid.TryParse(text, out var ga) && Guid.TryParse(literal.Text, out var gb))
                return ga.CompareTo(gb);
            if (literal.Text.Length >= 8 && text.Length >= 8 &&
                DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var da) &&
                DateTime.TryParse(literal.Text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var db))
                return da.CompareTo(db);
            return string.Compare(text, literal.Text, StringComparison.OrdinalIgnoreCase);
        }
    }
}
