// Stand-in helpers for Word and Excel: the CRM stand-in's macro values (DDE server, GMMacro) and plain-file escaping.
using System.Security;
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
        internal static string Esc(string s) { return GoldMine.Table.Escape(s ?? ""); }
        internal static string Unesc(string s) { return GoldMine.Table.Unescape(s); }
    }
}
