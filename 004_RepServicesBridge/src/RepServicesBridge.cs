using System;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Web.Services.Protocols;
using System.Net;
using System.Xml.Serialization;
using System.Web.Services;
using System.Web.Services.Configuration;
using System.Xml.Schema;

[assembly: CLSCompliant(false)]
namespace RepServicesBridge
{
	/// <summary>
	/// The ProgId is the name that web pages use to create this object. AutoDual exposes the public
	/// methods to late-bound script callers.
	/// </summary>
	[ProgId("RepServicesBridge.Bridge")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class Bridge:IDisposable
	{
		public Bridge()
		{
		}
		#region IDisposable Members

		public void Dispose()
		{
		}

		#endregion
		
		/// <summary> 
		/// ComRegisterFunction: LLama a esta funcion cuando hace regasm o regsvr32 sobre la libreria 
		///                      Aqui se añaden las entradas en el registro necesarias para poder 
		///  realizar una llamada esta libreria desde asp.
		/// </summary> 
		/// <param name="key"></param> 
		[ComRegisterFunction]
		public static void RegisterClass(string key) 
		{ 
			// The key arrives as a full path that starts with HKEY_CLASSES_ROOT, so the prefix is
			// stripped before the path is opened relative to ClassesRoot.
			StringBuilder sb = new StringBuilder(key); 
			sb.Replace(@"HKEY_CLASSES_ROOT\", "");
		 
			//Abrimos la ruta 
			RegistryKey rk = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true); 
		 
			//Creamos la clave 'Control' en la ruta anterior y la cerramos 
			RegistryKey ctrl = rk.CreateSubKey("Control"); 
			ctrl.Close(); 
			RegistryKey inprocServer32 = rk.OpenSubKey("InprocServer32",true); 
			// CodeBase tells COM where to load the assembly from when it is not in the global
			// assembly cache.
			inprocServer32.SetValue("CodeBase",System.Reflection.Assembly.GetExecutingAssembly().CodeBase); 
			inprocServer32.Close(); 
			rk.Close(); 
		} 
	 
		//------------------------------------------------------------------------------------------------- 
		//Funcion de desinstalacion 
		//------------------------------------------------------------------------------------------------- 
		/// <summary> 
		/// ComUnregisterFunction: LLama a esta funcion cuando hacemos regasm o regsvr32 
		///                        para desregistrar al componente.
		/// </summary> 
		/// <param name="key"></param> 
		[ComUnregisterFunction]
		public static void UnregisterClass(string key) 
		{ 
			StringBuilder sb = new StringBuilder(key); 
			sb.Replace(@"HKEY_CLASSES_ROOT\", ""); 
	 
			//Abrimos la ruta de registro
			RegistryKey rk = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true); 
	 
			//Eliminamos las claves que habiamos creado anteriormente y cerramos 
			rk.DeleteSubKey(@"Control", false); 
			RegistryKey inprocServer32 = rk.OpenSubKey("InprocServer32",true); 
			inprocServer32.DeleteValue(@"CodeBase", false); inprocServer32.Close(); 
			rk.Close(); 
		}
		
		/// <summary>
		/// Envia una petición a  Reporting Services para que cree una nueva suscripción
		/// </summary>
		/// <param name="byEmail">Entrega por correo en lugar de carpeta compartida</param>
		/// <param name="var0">URL</param>
		/// <param name="var1">ruta del informe</param>
		/// <param name="var2">Fecha o rango de fecha</param>
		/// <param name="var3">Rendering</param>
		/// <param name="var4">Filename</param>
		/// <param name="var5">Ruta de salida</param>
		/// <param name="var6">Usuario</param>
		/// <param name="var7">Contraseña</param>
		/// <param name="var8">Modo de escritura</param>
		/// <param name="var9">Extensión automatica.</param>
		/// <param name="var10">Incluir enlace (correo)</param>
		/// <returns>La id. de la suscripción</returns>
		public string CreateSubscription(bool byEmail,string var0,string var1,string var2,string var3,string var4,string var5,string var6,string var7,short var8,bool var9,bool var10)
		{	
			// A new proxy is created for each call and the URL is taken from the caller, so one
			// component instance can serve several servers.
			RepServicesBridge.ReportingServiceFolder.ReportingService rs = new RepServicesBridge.ReportingServiceFolder.ReportingService();
			// The call runs under the identity of the calling process, which is the web page's
			// worker account when called from ASP. That account needs subscription rights on the
			// server.
			rs.Credentials = System.Net.CredentialCache.DefaultCredentials;
			
			rs.Url =var0;

			// Setup the configuration information and subscription values.
			
			RepServicesBridge.ReportingServiceFolder.ExtensionSettings configInfo = new RepServicesBridge.ReportingServiceFolder.ExtensionSettings();
			string report = var1;
			string subscriptionDescription = null;
			string eventName = "TimedSubscription"; 
			// The schedule holds only a start time and no recurrence element.
			string eventData = "<ScheduleDefinition>";
			// var2 is placed into the XML as it is, without escaping. It must be text that is
			// valid inside the StartDateTime element, or the server rejects the schedule.
			eventData += "<StartDateTime>" + var2 + "</StartDateTime>";
			eventData += "</ScheduleDefinition>";
  
			if (!byEmail)
			{
				// Example: with var5 "\\srv\out" and var4 "sales", the description is "Save in
				// \\srv\out as sales".
				subscriptionDescription = "Save in " + var5 + " as " + var4;

				// Create parameter values

				RepServicesBridge.ReportingServiceFolder.ParameterValue[] param = new RepServicesBridge.ReportingServiceFolder.ParameterValue[7];
				param[0] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[0].Name = "FILENAME";
				param[0].Value = var4;
				param[1] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[1].Name = "FILEEXTN";
				// The delivery settings are all strings, so the flag is sent as "True" or "False".
				param[1].Value = (var9) ? "True" : "False";
				param[2] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[2].Name = "PATH";
				param[2].Value = var5;
				param[3] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[3].Name = "RENDER_FORMAT";
				param[3].Value = var3;
				param[4] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[4].Name = "USERNAME";
				param[4].Value = var6;
				param[5] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[5].Name = "PASSWORD";
				param[5].Value = var7;
				param[6] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[6].Name = "WRITEMODE";
				// Any value other than 0 or 1, including negative numbers, selects AutoIncrement.
				switch (var8)
				{
					case 0:
						param[6].Value ="None";
						break;
					case 1:
						param[6].Value ="OverWrite";
						break;
					default: // O por defecto
						param[6].Value ="AutoIncrement";
						break;
				}

				// Set up the configuration information
				configInfo.ParameterValues = param;
				configInfo.Extension = "Report Server FileShare";
			}
			else
			{
				// In e-mail mode var5 serves as both the description and the subject. var4 holds
				// the recipient and var6 holds the comment, not a file name and a user.
				subscriptionDescription = var5;

				// Create parameter values
				RepServicesBridge.ReportingServiceFolder.ParameterValue[] emailparam = new RepServicesBridge.ReportingServiceFolder.ParameterValue[8];
				emailparam[0] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[0].Name = "TO";
				emailparam[0].Value = var4;
				emailparam[2] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[2].Name = "IncludeReport";
				// In e-mail mode var9 controls whether the report is attached to the message, not
				// the file extension.
				emailparam[2].Value = (var9) ? "True" : "False";
				emailparam[3] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[3].Name = "RenderFormat";
				emailparam[3].Value = var3;
				emailparam[4] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[4].Name = "Subject";
				// Only an exact empty string selects the default subject. A null var5 fails this
				// test, so null is passed on as the subject.
				if (var5 == String.Empty)
					emailparam[4].Value = "@ReportName was executed at @ExecutionTime";
				else
					emailparam[4].Value = var5;

				emailparam[5] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[5].Name = "Comment";
				emailparam[5].Value = var6;
				emailparam[6] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[6].Name = "IncludeLink";
				emailparam[6].Value = (var10) ? "True" : "False";
				emailparam[7] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[7].Name = "Priority";
				emailparam[7].Value = "NORMAL";
    
				configInfo.ParameterValues = emailparam;
				configInfo.Extension = "Report Server Email";
			}

			//Create an instance of the subscription
			string subscriptionID;
			try
			{
				// The last argument, the report parameter values, is null, so no report parameters
				// are sent with the subscription.
				subscriptionID = rs.CreateSubscription(report, configInfo,subscriptionDescription, eventName, eventData, null);
			}
			catch (SoapException e)
			{
				// A SOAP fault is returned through the same string as a successful id, prefixed
				// with "Error:". Callers tell the two apart only by that prefix.
				subscriptionID ="Error:" + e.Message.ToString();
			}
			return subscriptionID;
		}

		/// <summary>
		/// Obtiene la lista de informes accesible desde la URL pasada como
		/// parámetro.
		/// </summary>
		/// <param name="var0">Una cadena con la url del servicio reporting.</param>
		/// <returns></returns>
		public string  GetReports(String var0)
		{
			RepServicesBridge.ReportingServiceFolder.ReportingService rs = new RepServicesBridge.ReportingServiceFolder.ReportingService();
			rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

			rs.Url = var0;
			string val=null;
			try
			{
					
				// The second argument is true, so the listing covers the whole catalog below the
				// root, including the contents of subfolders.
				RepServicesBridge.ReportingServiceFolder.CatalogItem[] folders = rs.ListChildren(@"/", true);
				if (folders!=null)
				{
					foreach (RepServicesBridge.ReportingServiceFolder.CatalogItem var in folders)
					{
						switch (var.Type)
						{
							// Only items of type Report are kept. Folders, linked reports,
							// resources and data sources are skipped.
							case RepServicesBridge.ReportingServiceFolder.ItemTypeEnum.Report:
								// Appending to a null string is allowed in C#, so the first report
								// yields just "path;". With reports "/Sales/Q1" and "/HR/Staff"
								// the result is "/Sales/Q1;/HR/Staff;", always ending in a
								// semicolon. If no report is found, the method returns null rather
								// than an empty string.
								val +=var.Path + ";";
								break;
						}
					}
				}
			}
			catch (SoapException e)
			{
				// A SOAP fault replaces any partial list with "Error:" plus the message, so
				// callers must check the prefix before splitting on semicolons. Other exception
				// types are not caught and reach the COM caller as a failure.
				val="Error:" + e.Message.ToString();
			}
			return val;
		}

		/// <summary>
		/// Elimina una suscripción
		/// </summary>
		/// <param name="var0">URL</param>
		/// <param name="var1">Id. de la suscripción</param>
		/// <returns></returns>
		public string DelSubscription(string var0,string var1)
		{
			string ret=null;
			RepServicesBridge.ReportingServiceFolder.ReportingService rs = new RepServicesBridge.ReportingServiceFolder.ReportingService();
			rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

			rs.Url = var0;
			try
			{
				// A null return means the deletion succeeded. Any other value is "Error:" followed
				// by the server's message.
				rs.DeleteSubscription(var1);
			}
			catch (SoapException e)
			{
				ret="Error:"+e.Message.ToString();
			}
			return ret;
		}


		// Método para actualizar la información necesaria de una suscripción existente.
		/// <summary>
		/// Actualiza la información de una suscripción.
		/// </summary>
		/// <param name="byEmail">Entrega por correo en lugar de carpeta compartida</param>
		/// <param name="var0">URL</param>
		/// <param name="var2">Fecha o rango de fecha</param>
		/// <param name="var3">Rendering</param>
		/// <param name="var4">Filename</param>
		/// <param name="var5">Ruta de salida</param>
		/// <param name="var6">Usuario</param>
		/// <param name="var7">Contraseña</param>
		/// <param name="var8">Modo de escritura</param>
		/// <param name="var9">Extensión automatica.</param>
		/// <param name="var10">Incluir enlace (correo)</param>
		/// <param name="var11">SubscriptionId</param>
		/// <returns></returns>
		public string UpdateSubscription(bool byEmail,string var0,string var2,string var3,string var4,string var5,string var6,string var7,short var8,bool var9,bool var10,string var11)
		{
			RepServicesBridge.ReportingServiceFolder.ReportingService rs = new RepServicesBridge.ReportingServiceFolder.ReportingService();
			rs.Credentials = System.Net.CredentialCache.DefaultCredentials;
			
			rs.Url = var0;
			RepServicesBridge.ReportingServiceFolder.ExtensionSettings configInfo = new RepServicesBridge.ReportingServiceFolder.ExtensionSettings();
			// var11 is the id that CreateSubscription returned, without the "Error:" prefix.
			string subscriptionId = var11;
			string subscriptionDescription = null;
			string eventName = "TimedSubscription";
			string eventData = "<ScheduleDefinition>";
			// The schedule and extension settings are rebuilt in full, the same way as in
			// CreateSubscription. Every field is replaced, so the caller must pass all values
			// again, not only the ones that changed.
			eventData = eventData + "<StartDateTime>" + var2 + "</StartDateTime>";
			eventData += "</ScheduleDefinition>";

			if (!byEmail)
			{
				subscriptionDescription = "Save in " + var5 + " as " + var4;
				// Create parameter values
				RepServicesBridge.ReportingServiceFolder.ParameterValue[] param = new RepServicesBridge.ReportingServiceFolder.ParameterValue[7];
				param[0] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[0].Name = "FILENAME";
				param[0].Value = var4;
				param[1] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[1].Name = "FILEEXTN";
				param[1].Value = (var9) ? "True" : "False";
				param[2] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[2].Name = "PATH";
				param[2].Value = var5;
				param[3] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[3].Name = "RENDER_FORMAT";
				param[3].Value = var3;
				param[4] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[4].Name = "USERNAME";
				param[4].Value = var6;
				param[5] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[5].Name = "PASSWORD";
				param[5].Value = var7;
				param[6] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[6].Name = "WRITEMODE";
				switch (var8)
				{
					case 0:
						param[6].Value ="None";
						break;
					case 1:
						param[6].Value ="OverWrite";
						break;
					default: // O por defecto
						param[6].Value ="AutoIncrement";
						break;
				}
	    	
				// Set up the configuration information
				configInfo.ParameterValues = param;
				configInfo.Extension = "Report Server FileShare";
			}
			else
			{
				subscriptionDescription = var5;

				// Create parameter values
				RepServicesBridge.ReportingServiceFolder.ParameterValue[] emailparam = new RepServicesBridge.ReportingServiceFolder.ParameterValue[8];
				emailparam[0] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[0].Name = "TO";
				emailparam[0].Value = var4;
				emailparam[2] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[2].Name = "IncludeReport";
				emailparam[2].Value = (var9) ? "True" : "False";
				emailparam[3] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[3].Name = "RenderFormat";
				emailparam[3].Value = var3;
				emailparam[4] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[4].Name = "Subject";
				if (var5 == String.Empty)
					emailparam[4].Value = "@ReportName was executed at @ExecutionTime";
				else
					emailparam[4].Value = var5;

				emailparam[5] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[5].Name = "Comment";
				emailparam[5].Value = var6;
				emailparam[6] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[6].Name = "IncludeLink";
				emailparam[6].Value = (var10) ? "True" : "False";
				emailparam[7] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[7].Name = "Priority";
				emailparam[7].Value = "NORMAL";
    
				configInfo.ParameterValues = emailparam;
				configInfo.Extension = "Report Server Email";
			}

			// Actualizamos...
			string Status=null;
			try
			{
			// As in the other methods, the result is null on success and "Error:" plus the message
			// when the server returns a SOAP fault.
			rs.SetSubscriptionProperties(subscriptionId, configInfo,subscriptionDescription, eventName, eventData, null);
			}
			catch (SoapException e)
			{
				 Status ="Error:" + e.Message.ToString() ;
			}
			// The report path cannot be changed here, because only the id identifies the
			// subscription.
			return Status;
		}

	} 

}

namespace RepServicesBridge.ReportingServiceFolder
{
	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum BooleanOperatorEnum {
    
		/// <remarks/>
		And,
    
		/// <remarks/>
		Or,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum ConditionEnum {
    
		/// <remarks/>
		Contains,
    
		/// <remarks/>
		Equals,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum CredentialRetrievalEnum {
    
		/// <remarks/>
		Prompt,
    
		/// <remarks/>
		Store,
    
		/// <remarks/>
		Integrated,
    
		/// <remarks/>
		None,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum ExecutionSettingEnum {
    
		/// <remarks/>
		Live,
    
		/// <remarks/>
		Snapshot,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum ExtensionTypeEnum {
    
		/// <remarks/>
		Delivery,
    
		/// <remarks/>
		Render,
    
		/// <remarks/>
		Data,
    
		/// <remarks/>
		All,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum ItemNamespaceEnum {
    
		/// <remarks/>
		PathBased,
    
		/// <remarks/>
		GUIDBased,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum ItemTypeEnum {
    
		/// <remarks/>
		Unknown,
    
		/// <remarks/>
		Folder,
    
		/// <remarks/>
		Report,
    
		/// <remarks/>
		Resource,
    
		/// <remarks/>
		LinkedReport,
    
		/// <remarks/>
		DataSource,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum JobActionEnum {
    
		/// <remarks/>
		Render,
    
		/// <remarks/>
		SnapshotCreation,
    
		/// <remarks/>
		ReportHistoryCreation,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum JobStatusEnum {
    
		/// <remarks/>
		New,
    
		/// <remarks/>
		Running,
    
		/// <remarks/>
		CancelRequested,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum JobTypeEnum {
    
		/// <remarks/>
		User,
    
		/// <remarks/>
		System,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum ParameterStateEnum {
    
		/// <remarks/>
		HasValidValue,
    
		/// <remarks/>
		MissingValidValue,
    
		/// <remarks/>
		HasOutstandingDependencies,
    
		/// <remarks/>
		DynamicValuesUnavailable,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum ParameterTypeEnum {
    
		/// <remarks/>
		Boolean,
    
		/// <remarks/>
		DateTime,
    
		/// <remarks/>
		Integer,
    
		/// <remarks/>
		Float,
    
		/// <remarks/>
		String,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum ScheduleStateEnum {
    
		/// <remarks/>
		Ready,
    
		/// <remarks/>
		Running,
    
		/// <remarks/>
		Paused,
    
		/// <remarks/>
		Expired,
    
		/// <remarks/>
		Failing,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum SensitivityEnum {
    
		/// <remarks/>
		True,
    
		/// <remarks/>
		False,
    
		/// <remarks/>
		Auto,
	}

	/// <remarks/>
	[System.Xml.Serialization.XmlTypeAttribute(Namespace=@"http://schemas.microsoft.com/sqlserver/2003/12/reporting/reportingservices")]
	public enum WeekNumberEnum {
    
		/// <remarks/>
		FirstWeek,
    
		/// <remarks/>
		SecondWeek,
    
		/// <remarks/>
		ThirdWeek,
    
		/// <remarks/>
		FourthWeek,
    
		/// <remarks/>
		LastWeek,
	}
}
