// Stand-in for Microsoft Graph: the OData query parts the program sends: $filter (eq, and, or, NOT, parentheses),
// $top with absolute @odata.nextLink paging, $count. $select and $expand are not applied: answers carry every property.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace M365Stub
{
    internal static class OData
    {
        const int DefaultPageSize = 100;

        /// <summary>A collection answer: $filter, then one page of $top items from $skiptoken on, with a nextLink.</summary>
        public static Result Page(Req r, IEnumerable<JsonObject> items)
        {
            List<JsonObject> all = items.ToList();
            string filter = r.Q("$filter");
            if (!string.IsNullOrEmpty(filter))
            {
                Func<JsonObject, bool> test;
                try
                {
                    test = new FilterParser(filter).Parse();
                }
                catch (Exception ex)
                {
                    return Result.Error(400, "BadRequest", "Invalid filter clause: " + ex.Message);
                }
                all = all.Where(test).ToList();
            }
            int top = int.TryParse(r.Q("$top"), out int t) && t > 0 ? t : DefaultPageSize;
            int skip = int.TryParse(r.Q("$skiptoken"), out int s) && s > 0 ? s : 0;
            JsonObject answer = new JsonObject();
            if (string.Equals(r.Q("$count"), "true", StringComparison.OrdinalIgnoreCase))
                answer["@odata.count"] = all.Count;
            answer["value"] = new JsonArray(all.Skip(skip).Take(top).Select(o => o.Parent == null ? (JsonNode)o : o.DeepClone()).ToArray());
            if (skip + top < all.Count)
            {
                StringBuilder q = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in r.Query.Where(kv => !kv.Key.Equals("$skiptoken", StringComparison.OrdinalIgnoreCase)))
                    q.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value)).Append('&');
                q.Append("$skiptoken=").Append(skip + top);
                answer["@odata.nextLink"] = "https://" + r.Host + string.Join("/", r.Path.Split('/').Select(Uri.EscapeDataString)) + "?" + q;
            }
            return Result.Ok(answer);
        }

        /// <summary>A property of a JSON object, by name in any case.</summary>
        static JsonNode Prop(JsonObject o, string name)
        {
            foreach (KeyValuePair<string, JsonNode> kv in o)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    return kv.Value;
            return null;
        }

        /// <summary>expr := and ('or' and)*; and := unary ('and' unary)*; unary := 'not' unary | '(' expr ')' | name 'eq'|'ne' literal.</summary>
        sealed class FilterParser
        {
            readonly List<string> tokens;
            int pos;

            public FilterParser(string text)
            {
                // a quoted string ('' inside it is one quote), a parenthesis, or a word
                tokens = Regex.Matches(text, @"'(?:[^']|'')*'|[()]|[^\s()]+").Select(m => m.Value.StartsWith("'") ? m.Value.Substring(0, m.Value.Length - 1).Replace("''", "'") : m.Value).ToList();
            }

            string Peek => pos < tokens.Count ? tokens[pos] : null;

            string Next() => pos < tokens.Count ? tokens[pos++] : throw new FormatException("the clause ends too early");

            bool Take(string word)
            {
                if (Peek != null && string.Equals(Peek, word, StringComparison.OrdinalIgnoreCase)) { pos++; return true; }
                return false;
            }

            public Func<JsonObject, bool> Parse()
            {
                Func<JsonObject, bool> f = Or();
                if (Peek != null)
                    throw new FormatException("unexpected '" + Peek + "'");
                return f;
            }

            Func<JsonObject, bool> Or()
            {
                Func<JsonObject, bool> left = And();
                while (Take("or"))
                {
                    Func<JsonObject, bool> l = left, right = And();
                    left = o => l(o) || right(o);
                }
                return left;
            }

            Func<JsonObject, bool> And()
            {
                Func<JsonObject, bool> left = Unary();
                while (Take("and"))
                {
                    Func<JsonObject, bool> l = left, right = Unary();
                    left = o => l(o) && right(o);
                }
                return left;
            }

            Func<JsonObject, bool> Unary()
            {
                if (Take("not"))
                {
                    Func<JsonObject, bool> inner = Unary();
                    return o => !inner(o);
                }
                if (Take("("))
                {
                    Func<JsonObject, bool> inner = Or();
                    if (!Take(")"))
                        throw new FormatException("')' expected");
                    return inner;
                }
                string name = Next();
                bool ne = Take("ne");
                if (!ne && !Take("eq"))
                    throw new FormatException("'eq' expected after " + name);
                string lit = Next();
                return o => Equal(Prop(o, name), lit) != ne;
            }

            static bool Equal(JsonNode value, string literal)
            {
                if (literal == "null")
                    return value == null;
                if (value == null)
                    return false;
                if (literal.StartsWith("'"))
                    return value is JsonValue v && v.TryGetValue(out string s) && string.Equals(s, literal.Substring(1), StringComparison.OrdinalIgnoreCase);
                return string.Equals(value.ToJsonString().Trim('"'), literal, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
