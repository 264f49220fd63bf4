// Stand-in for the CRM's COM API: the calls the installer wizard (003) makes, answered from the GM_DATA folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace GoldMine
{
    internal static partial class Api
    {
        // TableName, KeyField and a Row of data nodes: updates the row whose KeyField matches, else adds one.
        static string WriteRecord(XmlElement root)
        {
            XmlNode table = root.SelectSingleNode("data[@name='TableName']"), key = root.SelectSingleNode("data[@name='KeyField']");
            if (table == null || table.InnerText.Trim().Length == 0) return Fail("No TableName");
            Row n = new Row();
            foreach (XmlElement e in root.SelectNodes("data[@name='Row']/data")) n[e.GetAttribute("name")] = e.InnerText;
            Table t = Table.Load(table.InnerText);
            string k = key == null ? string.Empty : key.InnerText.Trim();
            Row r = k.Length > 0 && n.ContainsKey(k) ? t.Find(k, n[k]) : null;
            if (r == null) r = t.Insert(n);
            else foreach (KeyValuePair<string, string> kv in n) t.Set(r, kv.Key, kv.Value);
            t.Save();
            return Ok(r["RECID"]);
        }

        // One alias: the database in this data folder, with the engine GM.ini names.
        static string DbAliases()
        {
            Reply r = new Reply(1, "1");
            XmlElement a = r.Add(r.Data, "name", "Alias", null);
            r.Add(a, "name", "PATH", Table.DataDir);
            r.Add(a, "name", "SERVERTYPE", Ini.Read(Path.Combine(Table.DataDir, "GM.ini"), "Database", "Engine") ?? "FIREBIRD");
            return r.ToString();
        }

        // Rebuild: every field CONTUDEF defines becomes a column of its table; the text is the number of columns added.
        static string Maintenance()
        {
            int added = 0;
            foreach (Row f in Table.Load("CONTUDEF").Rows)
            {
                string db = f.Get("DBFNAME"), field = f.Get("FIELD_NAME");
                if (field.Length == 0 || !Table.Exists(db)) continue;
                Table t = Table.Load(db);
                if (t.Has(field)) continue;
                t.AddColumn(field);
                t.Save();
                added++;
            }
            return Ok(added.ToString());
        }
    }
}
