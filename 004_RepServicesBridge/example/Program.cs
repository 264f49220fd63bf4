/*
 * Exercises Bridge end to end: lists the reports, subscribes the first to a file share and the
 * second to e-mail, reschedules the file-share subscription, then deletes the e-mail one.
 */
using System;
using RepServicesBridge;

namespace RepServicesBridgeExample
{
	/// <summary>
	/// Calls each job of Bridge against the reporting service whose URL is the first argument.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			string url = args[0];
			Bridge bridge = new Bridge();
			string reports = bridge.GetReports(url);
			Console.WriteLine("GetReports: " + reports);
			// The reports come back as one semicolon-separated string, and at least two paths are
			// needed because paths[1] is used below.
			string[] paths = reports.Split(';');
			string fileId = bridge.CreateSubscription(false, url, paths[0], "2030-01-07T08:00:00", "PDF", "totals", @"\\fileserver\reports", @"OFFICE\reports", "secret", 1, true, false);
			Console.WriteLine("CreateSubscription (file share): " + fileId);
			string mailId = bridge.CreateSubscription(true, url, paths[1], "2030-01-07T09:00:00", "MHTML", "sales@example.com", "", "Weekly figures", null, 0, true, true);
			Console.WriteLine("CreateSubscription (e-mail): " + mailId);
			// A null return is printed as "done".
			Console.WriteLine("UpdateSubscription " + fileId + ": " + (bridge.UpdateSubscription(false, url, "2030-02-04T08:00:00", "EXCEL", "totals", @"\\fileserver\archive", @"OFFICE\reports", "secret", 2, true, false, fileId) ?? "done"));
			Console.WriteLine("DelSubscription " + mailId + ": " + (bridge.DelSubscription(url, mailId) ?? "done"));
		}
	}
}
