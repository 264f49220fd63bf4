// Stand-in for the CRM's COM API: the calls ExecuteCommand answers, each computed from the GM_DATA folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace GoldMine
{
    // A reply: <GMAPI><status code="n">text</status><data>...</data></GMAPI>
    internal class Reply
    {
        public readonly XmlDocument Doc = new XmlDocument();
        XmlElement data;

        public Reply(int code, string text)
        {
            Doc.LoadXml("<GMAPI/>");
            XmlElement st = Doc.CreateElement("status");
            st.SetAttribute("code", code.ToString());
            st.InnerText = text ?? string.Empty;
            Doc.DocumentElement.AppendChild(st);
        }

        public XmlElement Data { get { return data ?? (data = (XmlElement)Doc.DocumentElement.AppendChild(Doc.CreateElement("data"))); } }

        public XmlElement Add(XmlElement parent, string attr, string name, string value)
        {
            XmlElement e = Doc.CreateElement("data");
            e.SetAttribute(attr, name);
            if (value != null) e.InnerText = value;
            return (XmlElement)parent.AppendChild(e);
        }

        public Reply Fields(XmlElement parent, Row r, IEnumerable<string> cols)
        {
            foreach (string c in cols) Add(parent, "name", c.ToUpperInvariant(), r.Get(c));
            return this;
        }

        public override string ToString() { return Doc.OuterXml; }
    }

    internal static partial class Api
    {
        static readonly object Sync = new object();
        class Area { public string Table, RecId; }
        static readonly Dictionary<int, Area> Areas = new Dictionary<int, Area>();
        static int lastArea, lastCreate = -999999999;

        static string Ok(string text) { return new Reply(1, text).ToString(); }
        static string Fail(string text) { return new Reply(0, text).ToString(); }
        static string Code(bool ok) { return new Reply(ok ? 1 : 0, string.Empty).ToString(); }

        internal static string Execute(string xml, UIClass ui)
        {
            lock (Sync)
            {
                try
                {
                    XmlDocument q = new XmlDocument();
                    q.LoadXml(xml);
                    XmlElement root = q.DocumentElement;
                    Row d = new Row();
                    foreach (XmlElement e in root.SelectNodes("data")) d[e.GetAttribute("name")] = e.InnerText;
                    string text = d.Count == 0 ? root.InnerText : string.Empty;
                    switch (root.GetAttribute("call"))
                    {
                        case "UserAccess": return UserAccess();
                        case "getDbEngineType": return DbEngine();
                        case "ReadContact": return ReadContact(d);
                        case "ReadRecord": return ReadRecord(d.Get("TableName"), d.Get("RecID"));
                        case "SQLSTREAM": return SqlStream(text);
                        case "WriteHistory": return WriteHistory(d);
                        case "GetFields": return GetFields();
                        case "WriteContact": return WriteContact(d);
                        case "RegisterWordMerge": if (ui == null) return Fail("Needs the UI object"); ui.Listen(text.Trim() != "0"); return Ok(string.Empty);
                        case "Open": return Open(text.Trim());
                        case "Move": return Move(d);
                        case "Read": return Read(d);
                        case "Close": return Code(Areas.Remove(AreaNo(d)));
                        case "Delete": return Delete(d);
                        case "LinkDoc": return LinkDoc(d);
                        case "Macro": return Ok(Expr.Eval(text, Ctx.Current()));
                        case "RecordObj": return RecordObj(d);
                        case "MsgBox": return MsgBox(d);
                        case "NewForm": return NewForm(d);
                        case "FormGetFieldName": return FormGetFieldName(d);
                        case "FormCloseForm": return Code(Form(d) != null);
                        case "FormClearFields": return FormFields(d, false);
                        case "FormAddFields": return FormFields(d, true);
                        case "FormCreateFile": return FormCreateFile(d);
                        case "FormQueryCreate": return Ok(lastCreate.ToString());
                        case "FormPrintedDoc": return Code(Table.Load("CONTSUPP").Find("RECID", d.Get("RecID")) != null);
                        case "Login": return Login(d);
                        case "WriteRecord": return WriteRecord(root);
                        case "GetDBAliases": return DbAliases();
                        case "Maintenance": return Maintenance();
                        default: return Fail("Unknown call " + root.GetAttribute("call"));
                    }
                }
                catch (Exception ex)
                {
                    return Fail(ex.Message);
                }
            }
        }

        static string UserAccess()
        {
            Row u = Table.Load("USERS").Find("USERNAME", Ini.User);
            if (u == null) return Fail("No user");
            Reply r = new Reply(1, string.Empty);
            r.Add(r.Data, "name", "MASTER", u.Get("MASTER") == "1" ? "1" : "0");
            return r.ToString();
        }

        static string DbEngine()
        {
            string ini = Path.Combine(Table.DataDir, "GM.ini");
            Reply r = new Reply(1, string.Empty);
            r.Add(r.Data, "name", "TYPE", Ini.Read(ini, "Database", "Engine") ?? "FIREBIRD");
            r.Add(r.Data, "name", "DBNAME", Ini.Read(ini, "Database", "DBName") ?? string.Empty);
            r.Add(r.Data, "name", "DBOWNER", Ini.Read(ini, "Database", "DBOwner") ?? string.Empty);
            return r.ToString();
        }

        static string ReadContact(Row d)
        {
            Table c1 = Table.Load("CONTACT1");
            Row r = d.ContainsKey("RecID") ? c1.Find("RECID", d["RecID"]) : c1.Find("ACCOUNTNO", d.Get("AccountNo"));
            if (r == null) return Fail("Contact not found");
            Table c2 = Table.Load("CONTACT2");
            Row r2 = c2.Find("ACCOUNTNO", r.Get("ACCOUNTNO")) ?? new Row();
            Reply rep = new Reply(1, string.Empty);
            rep.Fields(rep.Data, r, c1.Columns);
            rep.Fields(rep.Data, r2, c2.Columns.FindAll(delegate (string c) { return !c1.Has(c); }));
            return rep.ToString();
        }

        static string ReadRecord(string table, string recId)
        {
            if (!Table.Exists(table)) return Fail("No table " + table);
            Table t = Table.Load(table);
            Row r = t.Find("RECID", recId);
            if (r == null) return Fail("Record not found");
            Reply rep = new Reply(1, string.Empty);
            return rep.Fields(rep.Data, r, t.Columns).ToString();
        }

        static string SqlStream(string sql)
        {
            List<string> cols;
            List<Row> rows = Sql.Select(sql, out cols);
            Reply rep = new Reply(1, rows.Count.ToString());
            XmlElement set = rep.Add(rep.Data, "name", "Rows", null);
            foreach (Row r in rows) rep.Fields(rep.Add(set, "Name", "Row", null), r, cols);
            return rep.ToString();
        }

        static string WriteHistory(Row d)
        {
            Table t = Table.Load("CONTHIST");
            Row r = d.Get("RECID").Length > 0 ? t.Find("RECID", d["RECID"]) : null;
            if (r == null)
            {
                if (d.Get("AccountNo").Length == 0) return Fail("History needs a RECID or an AccountNo");
                Row n = new Row();
                n["ONDATE"] = DateTime.Today.ToString("yyyyMMdd");
                n["USERID"] = Ini.User;
                r = t.Insert(n);
            }
            foreach (KeyValuePair<string, string> kv in d) if (!kv.Key.Equals("RECID", StringComparison.OrdinalIgnoreCase)) t.Set(r, kv.Key, kv.Value);
            t.Save();
            return Ok(r["RECID"]);
        }

        static string GetFields()
        {
            Reply rep = new Reply(1, string.Empty);
            foreach (Row f in Table.Load("CONTUDEF").Rows)
            {
                string db = f.Get("DBFNAME").ToUpperInvariant();
                if (db != "CONTACT1" && db != "CONTACT2") continue;
                XmlElement e = rep.Add(rep.Data, "name", "Field", null);
                rep.Add(e, "name", "Field_Name", f.Get("FIELD_NAME"));
                rep.Add(e, "name", "Field_Type", f.Get("FIELD_TYPE"));
                rep.Add(e, "name", "FieldDesc", f.Get("FIELDDESC"));
                rep.Add(e, "name", "DBFName", db);
            }
            return rep.ToString();
        }

        static string WriteContact(Row d)
        {
            Table c1 = Table.Load("CONTACT1"), c2 = Table.Load("CONTACT2"), cs = Table.Load("CONTSUPP");
            Row n1 = new Row(), n2 = new Row();
            string acc = Table.NewId(20);
            foreach (KeyValuePair<string, string> kv in d)
            {
                string k = kv.Key.ToUpperInvariant();
                if (k == "EMAIL" || k == "WEBSITE") continue;
                if (k == "RECID" || k == "ACCOUNTNO" || !c1.Has(k) && !c2.Has(k)) return Fail("Cannot write field " + kv.Key);
                (c1.Has(k) ? n1 : n2)[k] = kv.Value;
            }
            n1["ACCOUNTNO"] = n2["ACCOUNTNO"] = acc;
            Row r = c1.Insert(n1);
            c2.Insert(n2);
            foreach (string k in new string[] { "Email", "WebSite" })
            {
                string v = d.Get(k);
                if (v.Length == 0) continue;
                Row p = new Row();
                p["ACCOUNTNO"] = acc;
                p["RECTYPE"] = "P";
                p["CONTACT"] = k == "Email" ? "E-mail Address" : "Web Site";
                p["U_CONTACT"] = p["CONTACT"].ToUpperInvariant();
                p["CONTSUPREF"] = v.Substring(0, Math.Min(35, v.Length));
                p["ADDRESS1"] = v.Substring(Math.Min(35, v.Length));
                cs.Insert(p);
            }
            c1.Save();
            c2.Save();
            cs.Save();
            return Ok(r["RECID"]);
        }

        static int AreaNo(Row d) { int n; return int.TryParse(d.Get("Area"), out n) ? n : -1; }

        static string Open(string table)
        {
            if (!Table.Exists(table)) return Fail("No table " + table);
            Area a = new Area();
            a.Table = table;
            Areas[++lastArea] = a;
            return Ok(lastArea.ToString());
        }

        static string Move(Row d)
        {
            Area a;
            if (!Areas.TryGetValue(AreaNo(d), out a)) return Fail("No area");
            Table t = Table.Load(a.Table);
            string cmd = d.Get("Command").ToUpperInvariant();
            Row r = cmd == "GOTO" ? t.Find("RECID", d.Get("Parameter")) : cmd == "TOP" && t.Rows.Count > 0 ? t.Rows[0] : null;
            if (cmd != "GOTO" && cmd != "TOP") return Fail("Unknown move " + cmd);
            a.RecId = r == null ? null : r["RECID"];
            return Ok(r == null ? "0" : "1");
        }

        static Row Current(Row d, out Table t)
        {
            Area a;
            t = null;
            if (!Areas.TryGetValue(AreaNo(d), out a) || a.RecId == null) return null;
            t = Table.Load(a.Table);
            return t.Find("RECID", a.RecId);
        }

        static string Read(Row d)
        {
            Table t;
            Row r = Current(d, out t);
            if (r == null || !r.ContainsKey(d.Get("Field"))) return Fail("No such record or field");
            return Ok(r[d.Get("Field")]);
        }

        static string Delete(Row d)
        {
            Table t;
            Row r = Current(d, out t);
            if (r == null) return Fail("No record");
            t.Rows.Remove(r);
            t.Save();
            Areas[AreaNo(d)].RecId = null;
            return Ok(string.Empty);
        }

        static string LinkDoc(Row d)
        {
            Ctx c = Ctx.Current();
            Table t = Table.Load("CONTSUPP");
            Row r = d.Get("RecNo").Length >= 14 ? t.Find("RECID", d["RecNo"]) : null;
            if (r == null)
            {
                Row n = new Row();
                n["ACCOUNTNO"] = c.C1["ACCOUNTNO"];
                n["RECTYPE"] = "L";
                r = t.Insert(n);
            }
            string file = d.Get("File");
            t.Set(r, "CONTACT", d.Get("Description").Length > 0 ? d["Description"] : Path.GetFileName(file.Replace('\\', '/')));
            t.Set(r, "LINKEDDOC", "Filename=" + file + "~Sync=" + d.Get("Sync") + "~User=" + d.Get("User"));
            if (d.ContainsKey("Notes")) t.Set(r, "NOTES", d["Notes"]);
            t.Save();
            return Ok(r["RECID"]);
        }

        // goto / SetObject make a contact (or an additional contact and its parent) the CRM program's current one.
        static string RecordObj(Row d)
        {
            string cmd = d.Get("Command").ToLowerInvariant();
            if (cmd == "closewindow") return Ok("1");
            if (cmd != "goto" && cmd != "setobject") return Fail("Unknown command " + cmd);
            string id = d.Get("Argument");
            Row cs = Table.Load("CONTSUPP").Find("RECID", id);
            Row c1 = Table.Load("CONTACT1").Find(cs == null ? "RECID" : "ACCOUNTNO", cs == null ? id : cs["ACCOUNTNO"]);
            if (c1 == null) return Fail("0");
            Ini.SetSession("CONTACT1", c1["RECID"]);
            Ini.SetSession("CONTSUPP", cs == null ? string.Empty : id);
            return Ok("1");
        }

        // The CRM program shows the box; the answer (a DialogResult number) comes back in msgbox/<id>.ans.
        static string MsgBox(Row d)
        {
            if (!Ini.CrmRunning()) return Fail("0");
            string dir = Path.Combine(Table.DataDir, "msgbox");
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, DateTime.UtcNow.Ticks.ToString("D20"));
            Table.WriteAtomic(f + ".req", d.Get("Style") + "\n" + d.Get("Msg"));
            // Waits at most 300 polls of 100 ms, about 30 seconds, for the answer file and then
            // fails with "0". In GoldMine itself the box is modal, and the call returns only once
            // the user answers it.
            for (int i = 0; i < 300 && !File.Exists(f + ".ans"); i++) Thread.Sleep(100);
            string ans = File.Exists(f + ".ans") ? File.ReadAllText(f + ".ans").Trim() : null;
            File.Delete(f + ".req");
            File.Delete(f + ".ans");
            return ans == null ? Fail("0") : Ok(ans);
        }

        static string NewForm(Row d)
        {
            Table t = Table.Load("FORMS");
            Row n = new Row();
            foreach (string k in new string[] { "AppName", "Template", "Desc", "Macro", "Flags", "Type" }) n[k.ToUpperInvariant()] = d.Get(k);
            Row r = t.Insert(n);
            t.Save();
            return Ok(r["RECID"]);
        }

        static Row Form(Row d) { return Table.Load("FORMS").Find("RECID", d.Get("FormNo")); }

        static string FormGetFieldName(Row d)
        {
            if (Form(d) == null) return Fail(string.Empty);
            Row f = Table.Load("FORMFLDS").FindAll("FORMID", d.Get("FormNo")).Find(delegate (Row r) { return r.Get("MACRO").Equals(d.Get("Field").Trim(), StringComparison.OrdinalIgnoreCase); });
            return Ok(f == null ? string.Empty : f["FIELDNAME"]);
        }

        // FormClearFields empties the form's field list; FormAddFields adds "a;b;c;" with a DBF column name each.
        static string FormFields(Row d, bool add)
        {
            if (Form(d) == null) return Fail("No form");
            Table t = Table.Load("FORMFLDS");
            string id = d.Get("FormNo");
            if (!add) t.Rows.RemoveAll(delegate (Row r) { return r.Get("FORMID") == id; });
            foreach (string m in add ? d.Get("FieldList").Split(';') : new string[0])
            {
                string macro = m.Trim();
                List<Row> mine = t.FindAll("FORMID", id);
                if (macro.Length == 0 || mine.Exists(delegate (Row r) { return r.Get("MACRO").Equals(macro, StringComparison.OrdinalIgnoreCase); })) continue;
                string name = macro.Substring(Math.Max(macro.LastIndexOf("->") < 0 ? 0 : macro.LastIndexOf("->") + 2, macro.LastIndexOf('.') + 1));
                StringBuilder sb = new StringBuilder();
                foreach (char c in name.ToUpperInvariant()) if (c < 128 && (char.IsLetterOrDigit(c) || c == '_')) sb.Append(c);
                name = sb.Length == 0 || char.IsDigit(sb[0]) ? "F" + sb : sb.ToString();
                name = name.Substring(0, Math.Min(10, name.Length));
                for (int n = 1; mine.Exists(delegate (Row r) { return r.Get("FIELDNAME") == name; }); n++) name = name.Substring(0, Math.Min(8, name.Length)) + n.ToString("D2");
                Row nr = new Row();
                nr["FORMID"] = id;
                nr["MACRO"] = macro;
                nr["FIELDNAME"] = name;
                t.Insert(nr);
            }
            t.Save();
            return Ok(string.Empty);
        }

        // Flags: 16 + scope (1 = additional contacts) + 4 (current contact) or 8 (all contacts); MergeCode filters MERGECODES.
        static string FormCreateFile(Row d)
        {
            if (Form(d) == null) return Fail("No form");
            int flags;
            int.TryParse(d.Get("Flags"), out flags);
            string code = d.Get("MergeCode").Trim();
            List<Row> fields = Table.Load("FORMFLDS").FindAll("FORMID", d.Get("FormNo"));
            List<Ctx> recs = new List<Ctx>();
            Table cs = Table.Load("CONTSUPP");
            foreach (Row c1 in (flags & 8) != 0 ? Table.Load("CONTACT1").Rows : new List<Row>(new Row[] { Ctx.Current().C1 }))
            {
                if ((flags & 1) == 0) { if (Coded(c1, code)) recs.Add(Ctx.For(c1, null, false)); continue; }
                foreach (Row r in cs.FindAll("ACCOUNTNO", c1["ACCOUNTNO"]))
                    if (r.Get("RECTYPE") == "C" && Coded(r, code)) recs.Add(Ctx.For(c1, r, true));
            }
            List<string[]> rows = new List<string[]>();
            foreach (Ctx c in recs)
            {
                string[] v = new string[fields.Count];
                for (int i = 0; i < v.Length; i++) { try { v[i] = Expr.Eval(fields[i]["MACRO"], c); } catch (Exception) { v[i] = string.Empty; } }
                rows.Add(v);
            }
            WriteDbf(d.Get("File").Replace('\\', Path.DirectorySeparatorChar), fields.ConvertAll(delegate (Row f) { return f["FIELDNAME"]; }), rows);
            lastCreate = rows.Count > 0 ? -rows.Count : -999999999;
            return Ok(rows.Count + " records");
        }

        static bool Coded(Row r, string code) { return code.Length == 0 || r.Get("MERGECODES").IndexOf(code, StringComparison.OrdinalIgnoreCase) >= 0; }

        // dBase III file with one character column per form field.
        static void WriteDbf(string file, List<string> names, List<string[]> rows)
        {
            Encoding enc = Encoding.GetEncoding(28591);
            int[] w = new int[names.Count];
            int len = 1;
            for (int i = 0; i < w.Length; i++)
            {
                w[i] = 1;
                foreach (string[] r in rows) w[i] = Math.Min(254, Math.Max(w[i], enc.GetByteCount(r[i])));
                len += w[i];
            }
            using (BinaryWriter b = new BinaryWriter(File.Create(file)))
            {
                DateTime now = DateTime.Now;
                b.Write(new byte[] { 3, (byte)(now.Year - 1900), (byte)now.Month, (byte)now.Day });
                b.Write(rows.Count);
                b.Write((short)(33 + 32 * names.Count));
                b.Write((short)len);
                b.Write(new byte[20]);
                for (int i = 0; i < w.Length; i++)
                {
                    byte[] nm = new byte[11];
                    enc.GetBytes(names[i]).CopyTo(nm, 0);
                    b.Write(nm);
                    b.Write((byte)'C');
                    b.Write(0);
                    b.Write(new byte[] { (byte)w[i], 0 });
                    b.Write(new byte[14]);
                }
                b.Write((byte)0x0D);
                foreach (string[] r in rows)
                {
                    b.Write((byte)' ');
                    for (int i = 0; i < w.Length; i++) b.Write(enc.GetBytes(r[i].PadRight(w[i]).Substring(0, w[i])));
                }
                b.Write((byte)0x1A);
            }
        }

        static string Login(Row d)
        {
            Row u = Table.Load("USERS").Find("USERNAME", d.Get("User").ToUpperInvariant());
            if (u == null || u.Get("PASSWORD") != d.Get("pass")) return Fail("Login failed");
            Ini.SetSession("USER", u["USERNAME"]);
            return Ok(string.Empty);
        }
    }
}
