// Stand-in helpers for Word and Excel: the CRM stand-in's macro values (DDE server, GMMacro) and plain-file escaping.
using System.Security;
using System.Text;
using System.Xml;

namespace Microsoft.Office
{
    internal static class Crm
    {
        /// <summary>The macro's value, or null when the CRM does not answer with code 1.</summary>
        internal static string Macro(string macro)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(new GoldMine.UIClass().ExecuteCommand("<GMAPI call=\"Macro\">" + SecurityElement.Escape(macro) + "</GMAPI>"));
                XmlNode status = doc.DocumentElement.FirstChild;
                if (status != null && status.Attributes["code"] != null && status.Attributes["code"].Value == "1") return status.InnerText;
            }
            catch (System.Exception) { }
            return null;
        }
    }

    internal static class Plain
    {
        internal static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r"); }
        internal static string Unesc(string s)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }
}
