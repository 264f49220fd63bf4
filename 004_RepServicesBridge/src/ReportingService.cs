/*
 * Client proxy for the reporting service's SOAP endpoint, covering creating, changing and deleting
 * subscriptions and listing catalog items. Each method packs its arguments into an array in
 * parameter order and passes it, with the operation name, to SoapHttpClientProtocol.Invoke. Invoke
 * sends a document-literal wrapped request whose action is Ns plus the operation name. For the two
 * methods that return data, the first result element is the reply. ExtensionSettings,
 * ParameterValue and CatalogItem are serialized as XML types in the same namespace.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace RepServicesBridge.ReportingServiceFolder
{
	/// <remarks/>
	[WebServiceBinding(Name="ReportingServiceSoap", Namespace=ReportingService.Ns)]
	public class ReportingService : SoapHttpClientProtocol
	{
		/// <summary>
		/// Used both as the SOAP action prefix and as the XML namespace of every request, response
		/// and type, so it has to match the server's schema exactly.
		/// </summary>
		internal const string Ns = @"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices";

		/// <remarks/>
		[SoapDocumentMethod(Ns + "/CreateSubscription", RequestNamespace=Ns, ResponseNamespace=Ns, Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		[return: XmlElement("SubscriptionID")]
		public string CreateSubscription(string Report, ExtensionSettings ExtensionSettings, string Description, string EventType, string MatchData, ParameterValue[] Parameters)
		{
			// The array must follow the method's parameter order, since Invoke pairs the values
			// with the parameters by position.
			object[] results = this.Invoke("CreateSubscription", new object[] {Report, ExtensionSettings, Description, EventType, MatchData, Parameters});
			return ((string)(results[0]));
		}

		/// <remarks/>
		[SoapDocumentMethod(Ns + "/SetSubscriptionProperties", RequestNamespace=Ns, ResponseNamespace=Ns, Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		public void SetSubscriptionProperties(string SubscriptionID, ExtensionSettings ExtensionSettings, string Description, string EventType, string MatchData, ParameterValue[] Parameters)
		{
			this.Invoke("SetSubscriptionProperties", new object[] {SubscriptionID, ExtensionSettings, Description, EventType, MatchData, Parameters});
		}

		/// <remarks/>
		[SoapDocumentMethod(Ns + "/DeleteSubscription", RequestNamespace=Ns, ResponseNamespace=Ns, Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		public void DeleteSubscription(string SubscriptionID)
		{
			this.Invoke("DeleteSubscription", new object[] {SubscriptionID});
		}

		/// <remarks/>
		[SoapDocumentMethod(Ns + "/ListChildren", RequestNamespace=Ns, ResponseNamespace=Ns, Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		[return: XmlArray("CatalogItems")]
		public CatalogItem[] ListChildren(string Item, bool Recursive)
		{
			object[] results = this.Invoke("ListChildren", new object[] {Item, Recursive});
			return ((CatalogItem[])(results[0]));
		}
	}

	/// <remarks/>
	[XmlType(Namespace=ReportingService.Ns)]
	public class ExtensionSettings
	{
		/// <remarks/>
		public string Extension;

		/// <remarks/>
		public ParameterValue[] ParameterValues;
	}

	/// <remarks/>
	[XmlType(Namespace=ReportingService.Ns)]
	public class ParameterValue
	{
		/// <remarks/>
		public string Name;

		/// <remarks/>
		public string Value;
	}

	/// <remarks/>
	[XmlType(Namespace=ReportingService.Ns)]
	public class CatalogItem
	{
		/// <remarks/>
		public string Path;

		/// <remarks/>
		public ItemTypeEnum Type;
	}
}
