// Stand-in for the CRM's SQL engine: SELECT [FIRST n|TOP n] cols FROM t [WHERE ...] [ORDER BY ...] over the tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GoldMine
{
    internal class Sql
    {
        List<string> t = new List<string>();
        int i;
        Table tab;

        public static List<Row> Select(string sql, out List<string> cols)
        {
            Sql q = new Sql();
            q.Tokens(sql);
            q.Need("SELECT");
            int limit = -1;
            if (q.Is("FIRST") || q.Is("TOP")) limit = int.Parse(q.Next());
            // Unlike a SQL engine, the select list takes only plain column names or a lone *, so
            // expressions, aliases and aggregates such as COUNT(*) fail to parse. JOIN and GROUP
            // BY are not accepted either.
            cols = new List<string>();
            do cols.Add(q.Next()); while (q.Is(","));
            q.Need("FROM");
            string name = q.Next();
            name = name.Substring(name.LastIndexOf('.') + 1);
            if (!Table.Exists(name)) throw new ArgumentException("No table " + name);
            q.tab = Table.Load(name);
            if (cols.Count == 1 && cols[0] == "*") cols = new List<string>(q.tab.Columns);
            for (int c = 0; c < cols.Count; c++) cols[c] = q.Column(cols[c]);
            IEnumerable<Row> rows = q.tab.Rows;
            if (q.Is("WHERE")) { Func<Row, bool> w = q.Or(); rows = rows.Where(w); }
            if (q.Is("ORDER"))
            {
                q.Need("BY");
                IOrderedEnumerable<Row> o = null;
                do
                {
                    string col = q.Column(q.Next());
                    bool desc = q.Is("DESC");
                    if (!desc) q.Is("ASC");
                    Func<Row, string> key = delegate (Row r) { return r.Get(col); };
                    // Every key is ordered as text by ordinal comparison, so "10" sorts before
                    // "9". A SQL engine orders numeric and date columns by value.
                    o = o == null ? (desc ? rows.OrderByDescending(key, StringComparer.Ordinal) : rows.OrderBy(key, StringComparer.Ordinal))
                        : (desc ? o.ThenByDescending(key, StringComparer.Ordinal) : o.ThenBy(key, StringComparer.Ordinal));
                } while (q.Is(","));
                rows = o;
            }
            if (q.i < q.t.Count) throw new FormatException("Unexpected " + q.t[q.i]);
            if (limit >= 0) rows = rows.Take(limit);
            return rows.ToList();
        }

        string Column(string name)
        {
            if (!tab.Has(name)) throw new ArgumentException("No column " + name + " in " + tab.Name);
            return name.ToUpperInvariant();
        }

        string Next() { if (i >= t.Count) throw new FormatException("Unexpected end of SQL"); return t[i++]; }
        bool Is(string w) { if (i < t.Count && t[i].Equals(w, StringComparison.OrdinalIgnoreCase)) { i++; return true; } return false; }
        void Need(string w) { if (!Is(w)) throw new FormatException("Expected " + w); }

        Func<Row, bool> Or()
        {
            Func<Row, bool> a = And();
            while (Is("OR")) { Func<Row, bool> l = a, r = And(); a = delegate (Row x) { return l(x) || r(x); }; }
            return a;
        }

        Func<Row, bool> And()
        {
            Func<Row, bool> a = Not();
            while (Is("AND")) { Func<Row, bool> l = a, r = Not(); a = delegate (Row x) { return l(x) && r(x); }; }
            return a;
        }

        Func<Row, bool> Not()
        {
            if (Is("NOT")) { Func<Row, bool> n = Not(); return delegate (Row x) { return !n(x); }; }
            if (Is("(")) { Func<Row, bool> o = Or(); Need(")"); return o; }
            Func<Row, string> l = Operand();
            string op = Next().ToUpperInvariant();
            Func<Row, string> r = Operand();
            // Only these comparison operators and LIKE are understood. IN, BETWEEN and IS NULL,
            // which standard SQL supports, end in the "Unknown operator" FormatException.
            switch (op)
            {
                case "=": return delegate (Row x) { return l(x) == r(x); };
                case "<>":
                case "!=": return delegate (Row x) { return l(x) != r(x); };
                case "<": return delegate (Row x) { return Cmp(l(x), r(x)) < 0; };
                case ">": return delegate (Row x) { return Cmp(l(x), r(x)) > 0; };
                case "<=": return delegate (Row x) { return Cmp(l(x), r(x)) <= 0; };
                case ">=": return delegate (Row x) { return Cmp(l(x), r(x)) >= 0; };
                case "LIKE": return delegate (Row x) { return Regex.IsMatch(l(x), "^" + Regex.Escape(r(x)).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.Singleline); };
            }
            throw new FormatException("Unknown operator " + op);
        }

        static int Cmp(string a, string b)
        {
            double x, y;
            if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return x.CompareTo(y);
            return string.CompareOrdinal(a, b);
        }

        Func<Row, string> Operand()
        {
            string tok = Next();
            if (tok[0] == '\'' || char.IsDigit(tok[0])) { string v = tok[0] == '\'' ? tok.Substring(1) : tok; return delegate (Row x) { return v; }; }
            string col = Column(tok);
            return delegate (Row x) { return x.Get(col); };
        }

        // Tokens: names (dotted), 'strings' (kept with a leading quote), numbers, operators.
        void Tokens(string sql)
        {
            int p = 0;
            while (p < sql.Length)
            {
                char c = sql[p];
                if (char.IsWhiteSpace(c)) { p++; continue; }
                int b = p;
                if (c == '\'')
                {
                    StringBuilder sb = new StringBuilder("'");
                    for (p++; ; p++)
                    {
                        if (p >= sql.Length) throw new FormatException("Unterminated string");
                        if (sql[p] == '\'') { if (p + 1 < sql.Length && sql[p + 1] == '\'') { sb.Append('\''); p++; } else { p++; break; } }
                        else sb.Append(sql[p]);
                    }
                    t.Add(sb.ToString());
                    continue;
                }
                if (char.IsLetterOrDigit(c) || c == '_') { while (p < sql.Length && (char.IsLetterOrDigit(sql[p]) || sql[p] == '_' || sql[p] == '.')) p++; }
                else if (p + 1 < sql.Length && (sql.Substring(p, 2) == "<>" || sql.Substring(p, 2) == "<=" || sql.Substring(p, 2) == ">=" || sql.Substring(p, 2) == "!=")) p += 2;
                else p++;
                t.Add(sql.Substring(b, p - b));
            }
        }
    }
}
