// Stand-in for the CRM's macro and dBase expression evaluator (&Macros, TABLE->FIELD, functions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace GoldMine
{
    // The record an expression reads: a primary contact, its CONTACT2 row and an additional contact.
    internal class Ctx
    {
        public Row C1, C2, CS;
        public bool Additional;

        public static Ctx Current()
        {
            Table t = Table.Load("CONTACT1");
            Row c1 = t.Find("RECID", Ini.Session("CONTACT1"));
            if (c1 == null && t.Rows.Count > 0) c1 = t.Rows[0];
            if (c1 == null) throw new InvalidOperationException("No contact");
            Row cs = Table.Load("CONTSUPP").Find("RECID", Ini.Session("CONTSUPP"));
            return For(c1, cs != null && cs.Get("ACCOUNTNO") == c1.Get("ACCOUNTNO") ? cs : null, false);
        }

        public static Ctx For(Row c1, Row cs, bool additional)
        {
            Ctx c = new Ctx();
            c.C1 = c1;
            c.C2 = Table.Load("CONTACT2").Find("ACCOUNTNO", c1.Get("ACCOUNTNO")) ?? Empty("CONTACT2");
            c.CS = cs ?? Empty("CONTSUPP");
            c.Additional = additional && cs != null;
            return c;
        }

        static Row Empty(string table)
        {
            Row r = new Row();
            foreach (string col in Table.Load(table).Columns) r[col] = string.Empty;
            return r;
        }
    }

    internal class Expr
    {
        string s;
        int p;
        Ctx ctx;

        public static string Eval(string text, Ctx ctx)
        {
            Expr e = new Expr();
            e.s = text ?? string.Empty;
            e.ctx = ctx;
            object v = e.Sum();
            e.Ws();
            if (e.p < e.s.Length) throw new FormatException("Unexpected '" + e.s.Substring(e.p) + "'");
            return Str(v);
        }

        char Peek { get { return p < s.Length ? s[p] : '\0'; } }
        void Ws() { while (p < s.Length && char.IsWhiteSpace(s[p])) p++; }
        bool Match(string t) { Ws(); if (string.Compare(s, p, t, 0, t.Length, StringComparison.Ordinal) != 0) return false; p += t.Length; return true; }
        void Expect(string t) { if (!Match(t)) throw new FormatException("Expected " + t); }

        string Ident()
        {
            Ws();
            int b = p;
            while (p < s.Length && (char.IsLetterOrDigit(s[p]) || s[p] == '_')) p++;
            return s.Substring(b, p - b);
        }

        /// <summary>
        /// Unlike dBase expressions, this grammar has no comparison or logical operators (=, &lt;,
        /// $, .AND., .OR., .NOT.). Only + and - are accepted here, with * and / in Term.
        /// </summary>
        object Sum()
        {
            object a = Term();
            while (true)
            {
                if (Match("+")) { object b = Term(); a = a is double && b is double ? (object)((double)a + (double)b) : a is DateTime ? (object)((DateTime)a).AddDays(Num(b)) : Str(a) + Str(b); }
                else if (Match("-")) { object b = Term(); a = a is string || b is string ? (object)(Str(a).TrimEnd() + Str(b)) : a is DateTime && b is DateTime ? (object)((DateTime)a - (DateTime)b).TotalDays : (object)(Num(a) - Num(b)); }
                else return a;
            }
        }

        object Term()
        {
            object a = Unary();
            while (true)
            {
                if (Match("*")) a = Num(a) * Num(Unary());
                else if (Match("/")) a = Num(a) / Num(Unary());
                else return a;
            }
        }

        object Unary() { return Match("-") ? (object)(-Num(Unary())) : Atom(); }

        object Atom()
        {
            Ws();
            char c = Peek;
            // Only double and single quotes delimit strings here. dBase also accepts square
            // brackets, which this stub does not recognise as a string literal.
            if (c == '"' || c == '\'')
            {
                int e = s.IndexOf(c, p + 1);
                if (e < 0) throw new FormatException("Unterminated string");
                string v = s.Substring(p + 1, e - p - 1);
                p = e + 1;
                return v;
            }
            if (Match("(")) { object v = Sum(); Expect(")"); return v; }
            if (char.IsDigit(c) || c == '.')
            {
                int b = p;
                while (p < s.Length && (char.IsDigit(s[p]) || s[p] == '.')) p++;
                return double.Parse(s.Substring(b, p - b), CultureInfo.InvariantCulture);
            }
            bool amp = Match("&");
            string id = Ident();
            if (id.Length == 0) throw new FormatException("Unexpected '" + s.Substring(p) + "'");
            if (Match("->")) return Field(id, Ident());
            if (amp && id.Equals("User_Var", StringComparison.OrdinalIgnoreCase) && Match("."))
            {
                string v = Ini.Read(Path.Combine(Table.DataDir, Ini.User + ".ini"), "user_var", Ident());
                return v ?? string.Empty;
            }
            if (!amp && Match("("))
            {
                List<object> a = new List<object>();
                if (!Match(")")) { do a.Add(Sum()); while (Match(",")); Expect(")"); }
                return Call(id.ToUpperInvariant(), a);
            }
            return Macro(id);
        }

        object Macro(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "SYSDIR":
                case "GOLDDIR": return Table.DataDir;
                case "EXEDIR": string e = Ini.Session("EXEDIR"); return e.Length > 0 ? e : Table.DataDir;
                case "USERNAME": return Ini.User;
                case "DIALFAX":
                    StringBuilder sb = new StringBuilder();
                    foreach (char ch in Str(Macro("FAX"))) if (char.IsDigit(ch) || ch == '+' && sb.Length == 0) sb.Append(ch);
                    return sb.ToString();
                case "CITYSTATEZIP": string st = Str(Macro("STATE")); return (Str(Macro("CITY")) + (st.Length > 0 ? ", " + st : string.Empty) + "  " + Str(Macro("ZIP"))).Trim();
            }
            if (ctx.Additional && ctx.CS.ContainsKey(name)) return ctx.CS[name];
            if (ctx.C1.ContainsKey(name)) return ctx.C1[name];
            if (ctx.C2.ContainsKey(name)) return ctx.C2[name];
            throw new ArgumentException("Unknown macro &" + name);
        }

        object Field(string table, string field)
        {
            Row r = null;
            switch (table.ToUpperInvariant())
            {
                case "CONTACT1": r = ctx.C1; break;
                case "CONTACT2": r = ctx.C2; break;
                case "CONTSUPP": r = ctx.CS; break;
            }
            if (r == null || !r.ContainsKey(field)) throw new ArgumentException("Unknown field " + table + "->" + field);
            return r[field];
        }

        object Call(string f, List<object> a)
        {
            string s0 = a.Count > 0 ? Str(a[0]) : string.Empty;
            int n1 = a.Count > 1 ? (int)Num(a[1]) : 0;
            switch (f)
            {
                case "UPPER": return s0.ToUpperInvariant();
                case "LOWER": return s0.ToLowerInvariant();
                case "PROPER": return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s0.ToLowerInvariant());
                case "TRIM":
                case "RTRIM": return s0.TrimEnd();
                case "LTRIM": return s0.TrimStart();
                case "ALLTRIM": return s0.Trim();
                case "LEFT": return s0.Substring(0, Math.Max(0, Math.Min(n1, s0.Length)));
                case "RIGHT": return s0.Substring(s0.Length - Math.Max(0, Math.Min(n1, s0.Length)));
                case "SUBSTR":
                case "MID":
                    int b = Math.Max(0, Math.Min(n1 - 1, s0.Length));
                    return s0.Substring(b, a.Count > 2 ? Math.Max(0, Math.Min((int)Num(a[2]), s0.Length - b)) : s0.Length - b);
                case "LEN":
                case "LENGTH": return (double)s0.Length;
                case "STR":
                    int dec = a.Count > 2 ? (int)Num(a[2]) : 0, len = a.Count > 1 ? n1 : 10;
                    string t = Num(a[0]).ToString("F" + dec, CultureInfo.InvariantCulture);
                    return t.Length > len ? new string('*', len) : t.PadLeft(len);
                case "VAL": return Num(s0);
                case "AT": return (double)(Str(a[1]).IndexOf(s0, StringComparison.Ordinal) + 1);
                case "RAT": return (double)(Str(a[1]).LastIndexOf(s0, StringComparison.Ordinal) + 1);
                case "STRTRAN": return Str(a[1]).Length == 0 ? s0 : s0.Replace(Str(a[1]), a.Count > 2 ? Str(a[2]) : string.Empty);
                case "PAD":
                case "PADR": return s0.PadRight(n1).Substring(0, n1);
                case "PADL": return s0.PadLeft(n1).Substring(s0.PadLeft(n1).Length - n1);
                case "CHR": return ((char)(int)Num(a[0])).ToString();
                case "ASC": return s0.Length > 0 ? (double)s0[0] : 0d;
                case "EMPTY": return s0.Trim().Length == 0 || s0 == "0";
                case "DATE": return DateTime.Today;
                case "TIME": return DateTime.Now.ToString("HH:mm:ss");
                case "CTOD":
                case "STOD": return Date(a[0]);
                case "DTOC": return s0.Trim().Length == 0 ? string.Empty : Str(Date(a[0]));
                case "DTOS": return s0.Trim().Length == 0 ? string.Empty : Date(a[0]).ToString("yyyyMMdd");
                case "DAY": return (double)Date(a[0]).Day;
                case "MONTH": return (double)Date(a[0]).Month;
                case "YEAR": return (double)Date(a[0]).Year;
                case "DOW": return (double)Date(a[0]).DayOfWeek + 1;
                case "INT": return Math.Truncate(Num(a[0]));
                case "CEILING": return Math.Ceiling(Num(a[0]));
                case "FLOOR": return Math.Floor(Num(a[0]));
            }
            // Any dBase function missing from this switch throws here instead of being evaluated.
            // IIF, for example, is one such function.
            throw new ArgumentException("Unknown function " + f);
        }

        static DateTime Date(object v)
        {
            if (v is DateTime) return (DateTime)v;
            string t = Str(v).Trim();
            DateTime d;
            if (DateTime.TryParseExact(t, new string[] { "yyyyMMdd", "MM/dd/yy", "MM/dd/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            throw new FormatException("Not a date: " + t);
        }

        static double Num(object v)
        {
            if (v is double) return (double)v;
            if (v is bool) return (bool)v ? 1 : 0;
            double d;
            string t = Str(v).Trim();
            int e = 0;
            while (e < t.Length && (char.IsDigit(t[e]) || t[e] == '.' || e == 0 && (t[e] == '-' || t[e] == '+'))) e++;
            return double.TryParse(t.Substring(0, e), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
        }

        internal static string Str(object v)
        {
            if (v is double) return ((double)v).ToString(CultureInfo.InvariantCulture);
            if (v is DateTime) return ((DateTime)v).ToString("MM/dd/yy", CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? ".T." : ".F.";
            return Convert.ToString(v);
        }
    }
}
