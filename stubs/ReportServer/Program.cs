// Stand-in for the reporting server: serves ListChildren and the subscription calls from catalog.txt and Subscriptions/ in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace ReportServer
{
	public static class Program
	{
		const string Ns = "http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices";

		// ReportServer.exe <port> <folder>: the folder holds catalog.txt; subscriptions go to <folder>/Subscriptions.
		static void Main(string[] args)
		{
			Start(int.Parse(args[0]), args[1]);
			Console.WriteLine("Report server stand-in on http://127.0.0.1:" + args[0] + "/ with " + Path.GetFullPath(args[1]));
			Thread.Sleep(Timeout.Infinite);
		}

		public static HttpListener Start(int port, string folder)
		{
			HttpListener listener = new HttpListener();
			// No authentication scheme is set, so callers are served without signing in; a default
			// report server install asks for Windows authentication.
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Thread t = new Thread(delegate() { Serve(listener, folder); });
			t.IsBackground = true;
			t.Start();
			return listener;
		}

		static void Serve(HttpListener listener, string folder)
		{
			while (listener.IsListening)
			{
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); }
				catch (Exception) { return; }
				string body;
				int status = 200;
				try
				{
					XmlDocument doc = new XmlDocument();
					doc.Load(ctx.Request.InputStream);
					XmlElement req = (XmlElement)doc.SelectSingleNode("/*[local-name()='Envelope']/*[local-name()='Body']/*");
					body = Handle(req, folder);
					Console.WriteLine(req.LocalName + ": OK");
				}
				catch (Exception e)
				{
					Console.WriteLine("Fault: " + e.Message);
					status = 500;
					body = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(e.Message) + "</faultstring></soap:Fault>";
				}
				byte[] b = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
				ctx.Response.StatusCode = status;
				ctx.Response.ContentType = "text/xml; charset=utf-8";
				ctx.Response.ContentLength64 = b.Length;
				ctx.Response.OutputStream.Write(b, 0, b.Length);
				ctx.Response.Close();
			}
		}

		static string Handle(XmlElement req, string folder)
		{
			string subs = Path.Combine(folder, "Subscriptions");
			string op = req.LocalName;
			if (op == "ListChildren")
			{
				string item = Field(req, "Item").TrimEnd('/');
				bool recursive = XmlConvert.ToBoolean(Field(req, "Recursive"));
				List<string[]> catalog = Catalog(folder);
				if (item != "" && !catalog.Exists(delegate(string[] i) { return i[1] == item && i[0] == "Folder"; }))
					throw new Exception("The item '" + Field(req, "Item") + "' cannot be found.");
				// Each item carries only Path and Type; the real ListChildren also returns fields
				// such as ID and Name.
				StringBuilder sb = new StringBuilder("<ListChildrenResponse xmlns=\"" + Ns + "\"><CatalogItems>");
				foreach (string[] i in catalog)
					if (i[1].StartsWith(item + "/") && (recursive || i[1].LastIndexOf('/') == item.Length))
						sb.Append("<CatalogItem><Path>" + SecurityElement.Escape(i[1]) + "</Path><Type>" + i[0] + "</Type></CatalogItem>");
				return sb.Append("</CatalogItems></ListChildrenResponse>").ToString();
			}
			if (op == "CreateSubscription")
			{
				string report = Field(req, "Report");
				if (!Catalog(folder).Exists(delegate(string[] i) { return i[1] == report && i[0] == "Report"; }))
					throw new Exception("The item '" + report + "' cannot be found.");
				string newId = Guid.NewGuid().ToString();
				Directory.CreateDirectory(subs);
				// Subscriptions are kept as XML files in the folder rather than in the report
				// server database, and they hold only the fields Save writes.
				Save(req, report, Path.Combine(subs, newId + ".xml"));
				return "<CreateSubscriptionResponse xmlns=\"" + Ns + "\"><SubscriptionID>" + newId + "</SubscriptionID></CreateSubscriptionResponse>";
			}
			// Only ListChildren and three subscription calls are answered; every other SOAP
			// operation the real server offers ends in a fault here.
			if (op != "SetSubscriptionProperties" && op != "DeleteSubscription")
				throw new Exception("The operation '" + op + "' is not served.");
			string id = Field(req, "SubscriptionID");
			string file = Path.Combine(subs, Path.GetFileName(id ?? "") + ".xml");
			if (!File.Exists(file))
				throw new Exception("The subscription '" + id + "' cannot be found.");
			if (op == "DeleteSubscription")
				File.Delete(file);
			else
			{
				XmlDocument old = new XmlDocument();
				old.Load(file);
				Save(req, old.DocumentElement["Report"].InnerText, file);
			}
			return "<" + op + "Response xmlns=\"" + Ns + "\"/>";
		}

		// Lines "<Type> <Path>" of catalog.txt, comments (#) and blank lines left out.
		static List<string[]> Catalog(string folder)
		{
			List<string[]> items = new List<string[]>();
			foreach (string line in File.ReadAllLines(Path.Combine(folder, "catalog.txt")))
				if (line.Trim() != "" && !line.StartsWith("#"))
					items.Add(line.Trim().Split(new char[] { ' ' }, 2));
			return items;
		}

		static string Field(XmlElement e, string name)
		{
			foreach (XmlNode n in e.ChildNodes)
				if (n.LocalName == name && ((XmlElement)n).GetAttribute("nil", "http://www.w3.org/2001/XMLSchema-instance") != "true")
					return n.InnerText;
			return null;
		}

		// Checks the extension and the schedule, then writes the subscription as plain XML.
		static void Save(XmlElement req, string report, string file)
		{
			XmlElement ext = null;
			foreach (XmlNode n in req.ChildNodes)
				if (n.LocalName == "ExtensionSettings") ext = (XmlElement)n;
			string extension = ext == null ? null : Field(ext, "Extension");
			if (extension != "Report Server FileShare" && extension != "Report Server Email")
				throw new Exception("The extension '" + extension + "' is not a delivery extension.");
			XmlDocument schedule = new XmlDocument();
			try
			{
				schedule.LoadXml(Field(req, "MatchData"));
				XmlConvert.ToDateTime(schedule.SelectSingleNode("/ScheduleDefinition/StartDateTime").InnerText, XmlDateTimeSerializationMode.RoundtripKind);
			}
			catch (Exception)
			{
				throw new Exception("The schedule is not valid.");
			}
			using (XmlWriter w = XmlWriter.Create(file, new XmlWriterSettings { Indent = true }))
			{
				w.WriteStartElement("Subscription");
				w.WriteElementString("Report", report);
				w.WriteElementString("Extension", extension);
				foreach (string f in new string[] { "Description", "EventType", "MatchData" })
					w.WriteElementString(f, Field(req, f));
				foreach (XmlNode p in ext.SelectNodes("*[local-name()='ParameterValues']/*"))
				{
					string name = Field((XmlElement)p, "Name");
					if (name == null) continue;
					w.WriteStartElement("Parameter");
					w.WriteAttributeString("Name", name);
					w.WriteString(Field((XmlElement)p, "Value"));
					w.WriteEndElement();
				}
				w.WriteEndElement();
			}
		}
	}
}
