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
		/// <param name="url">URL</param>
		/// <param name="report">ruta del informe</param>
		/// <param name="startDateTime">Fecha o rango de fecha</param>
		/// <param name="renderFormat">Rendering</param>
		/// <param name="fileName">Filename</param>
		/// <param name="outputPath">Ruta de salida</param>
		/// <param name="userName">Usuario</param>
		/// <param name="password">Contraseña</param>
		/// <param name="writeMode">Modo de escritura</param>
		/// <param name="addFileExtension">Extensión automatica.</param>
		/// <param name="includeLink">Incluir enlace (correo)</param>
		/// <returns>La id. de la suscripción</returns>
		public string CreateSubscription(bool byEmail,string url,string report,string startDateTime,string renderFormat,string fileName,string outputPath,string userName,string password,short writeMode,bool addFileExtension,bool includeLink)
		{	
			// A new proxy is created for each call and the URL is taken from the caller, so one
			// component instance can serve several servers.
			RepServicesBridge.ReportingServiceFolder.ReportingService rs = new RepServicesBridge.ReportingServiceFolder.ReportingService();
			// The call runs under the identity of the calling process, which is the web page's
			// worker account when called from ASP. That account needs subscription rights on the
			// server.
			rs.Credentials = System.Net.CredentialCache.DefaultCredentials;
			
			rs.Url =url;

			// Setup the configuration information and subscription values.
			
			RepServicesBridge.ReportingServiceFolder.ExtensionSettings configInfo = new RepServicesBridge.ReportingServiceFolder.ExtensionSettings();
			string subscriptionDescription = null;
			string eventName = "TimedSubscription"; 
			// The schedule holds only a start time and no recurrence element.
			string eventData = "<ScheduleDefinition>";
			// startDateTime is placed into the XML as it is, without escaping. It must be text that is
			// valid inside the StartDateTime element, or the server rejects the schedule.
			eventData += "<StartDateTime>" + startDateTime + "</StartDateTime>";
			eventData += "</ScheduleDefinition>";
  
			if (!byEmail)
			{
				// Example: with outputPath "\\srv\out" and fileName "sales", the description is "Save in
				// \\srv\out as sales".
				subscriptionDescription = "Save in " + outputPath + " as " + fileName;

				// Create parameter values

				RepServicesBridge.ReportingServiceFolder.ParameterValue[] param = new RepServicesBridge.ReportingServiceFolder.ParameterValue[7];
				param[0] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[0].Name = "FILENAME";
				param[0].Value = fileName;
				param[1] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[1].Name = "FILEEXTN";
				// The delivery settings are all strings, so the flag is sent as "True" or "False".
				param[1].Value = (addFileExtension) ? "True" : "False";
				param[2] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[2].Name = "PATH";
				param[2].Value = outputPath;
				param[3] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[3].Name = "RENDER_FORMAT";
				param[3].Value = renderFormat;
				param[4] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[4].Name = "USERNAME";
				param[4].Value = userName;
				param[5] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[5].Name = "PASSWORD";
				param[5].Value = password;
				param[6] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[6].Name = "WRITEMODE";
				// Any value other than 0 or 1, including negative numbers, selects AutoIncrement.
				switch (writeMode)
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
				// In e-mail mode outputPath serves as both the description and the subject. fileName holds
				// the recipient and userName holds the comment, not a file name and a user.
				subscriptionDescription = outputPath;

				// Create parameter values
				RepServicesBridge.ReportingServiceFolder.ParameterValue[] emailparam = new RepServicesBridge.ReportingServiceFolder.ParameterValue[8];
				emailparam[0] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[0].Name = "TO";
				emailparam[0].Value = fileName;
				emailparam[2] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[2].Name = "IncludeReport";
				// In e-mail mode addFileExtension controls whether the report is attached to the message, not
				// the file extension.
				emailparam[2].Value = (addFileExtension) ? "True" : "False";
				emailparam[3] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[3].Name = "RenderFormat";
				emailparam[3].Value = renderFormat;
				emailparam[4] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[4].Name = "Subject";
				// Only an exact empty string selects the default subject. A null outputPath fails this
				// test, so null is passed on as the subject.
				if (outputPath == String.Empty)
					emailparam[4].Value = "@ReportName was executed at @ExecutionTime";
				else
					emailparam[4].Value = outputPath;

				emailparam[5] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[5].Name = "Comment";
				emailparam[5].Value = userName;
				emailparam[6] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[6].Name = "IncludeLink";
				emailparam[6].Value = (includeLink) ? "True" : "False";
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
				subscriptionID ="Error:" + e.Message;
			}
			return subscriptionID;
		}

		/// <summary>
		/// Obtiene la lista de informes accesible desde la URL pasada como
		/// parámetro.
		/// </summary>
		/// <param name="url">Una cadena con la url del servicio reporting.</param>
		/// <returns></returns>
		public string  GetReports(String url)
		{
			RepServicesBridge.ReportingServiceFolder.ReportingService rs = new RepServicesBridge.ReportingServiceFolder.ReportingService();
			rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

			rs.Url = url;
			string val=null;
			try
			{
					
				// The second argument is true, so the listing covers the whole catalog below the
				// root, including the contents of subfolders.
				RepServicesBridge.ReportingServiceFolder.CatalogItem[] items = rs.ListChildren(@"/", true);
				if (items!=null)
				{
					foreach (RepServicesBridge.ReportingServiceFolder.CatalogItem item in items)
					{
						switch (item.Type)
						{
							// Only items of type Report are kept. Folders, linked reports,
							// resources and data sources are skipped.
							case RepServicesBridge.ReportingServiceFolder.ItemTypeEnum.Report:
								// Appending to a null string is allowed in C#, so the first report
								// yields just "path;". With reports "/Sales/Q1" and "/HR/Staff"
								// the result is "/Sales/Q1;/HR/Staff;", always ending in a
								// semicolon. If no report is found, the method returns null rather
								// than an empty string.
								val +=item.Path + ";";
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
				val="Error:" + e.Message;
			}
			return val;
		}

		/// <summary>
		/// Elimina una suscripción
		/// </summary>
		/// <param name="url">URL</param>
		/// <param name="subscriptionId">Id. de la suscripción</param>
		/// <returns></returns>
		public string DelSubscription(string url,string subscriptionId)
		{
			string ret=null;
			RepServicesBridge.ReportingServiceFolder.ReportingService rs = new RepServicesBridge.ReportingServiceFolder.ReportingService();
			rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

			rs.Url = url;
			try
			{
				// A null return means the deletion succeeded. Any other value is "Error:" followed
				// by the server's message.
				rs.DeleteSubscription(subscriptionId);
			}
			catch (SoapException e)
			{
				ret="Error:"+e.Message;
			}
			return ret;
		}


		// Método para actualizar la información necesaria de una suscripción existente.
		/// <summary>
		/// Actualiza la información de una suscripción.
		/// </summary>
		/// <param name="byEmail">Entrega por correo en lugar de carpeta compartida</param>
		/// <param name="url">URL</param>
		/// <param name="startDateTime">Fecha o rango de fecha</param>
		/// <param name="renderFormat">Rendering</param>
		/// <param name="fileName">Filename</param>
		/// <param name="outputPath">Ruta de salida</param>
		/// <param name="userName">Usuario</param>
		/// <param name="password">Contraseña</param>
		/// <param name="writeMode">Modo de escritura</param>
		/// <param name="addFileExtension">Extensión automatica.</param>
		/// <param name="includeLink">Incluir enlace (correo)</param>
		/// <param name="subscriptionId">The id that CreateSubscription returned, without the "Error:" prefix</param>
		/// <returns></returns>
		public string UpdateSubscription(bool byEmail,string url,string startDateTime,string renderFormat,string fileName,string outputPath,string userName,string password,short writeMode,bool addFileExtension,bool includeLink,string subscriptionId)
		{
			RepServicesBridge.ReportingServiceFolder.ReportingService rs = new RepServicesBridge.ReportingServiceFolder.ReportingService();
			rs.Credentials = System.Net.CredentialCache.DefaultCredentials;
			
			rs.Url = url;
			RepServicesBridge.ReportingServiceFolder.ExtensionSettings configInfo = new RepServicesBridge.ReportingServiceFolder.ExtensionSettings();
			string subscriptionDescription = null;
			string eventName = "TimedSubscription";
			string eventData = "<ScheduleDefinition>";
			// The schedule and extension settings are rebuilt in full, the same way as in
			// CreateSubscription. Every field is replaced, so the caller must pass all values
			// again, not only the ones that changed.
			eventData = eventData + "<StartDateTime>" + startDateTime + "</StartDateTime>";
			eventData += "</ScheduleDefinition>";

			if (!byEmail)
			{
				subscriptionDescription = "Save in " + outputPath + " as " + fileName;
				// Create parameter values
				RepServicesBridge.ReportingServiceFolder.ParameterValue[] param = new RepServicesBridge.ReportingServiceFolder.ParameterValue[7];
				param[0] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[0].Name = "FILENAME";
				param[0].Value = fileName;
				param[1] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[1].Name = "FILEEXTN";
				param[1].Value = (addFileExtension) ? "True" : "False";
				param[2] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[2].Name = "PATH";
				param[2].Value = outputPath;
				param[3] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[3].Name = "RENDER_FORMAT";
				param[3].Value = renderFormat;
				param[4] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[4].Name = "USERNAME";
				param[4].Value = userName;
				param[5] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[5].Name = "PASSWORD";
				param[5].Value = password;
				param[6] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				param[6].Name = "WRITEMODE";
				switch (writeMode)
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
				subscriptionDescription = outputPath;

				// Create parameter values
				RepServicesBridge.ReportingServiceFolder.ParameterValue[] emailparam = new RepServicesBridge.ReportingServiceFolder.ParameterValue[8];
				emailparam[0] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[0].Name = "TO";
				emailparam[0].Value = fileName;
				emailparam[2] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[2].Name = "IncludeReport";
				emailparam[2].Value = (addFileExtension) ? "True" : "False";
				emailparam[3] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[3].Name = "RenderFormat";
				emailparam[3].Value = renderFormat;
				emailparam[4] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[4].Name = "Subject";
				if (outputPath == String.Empty)
					emailparam[4].Value = "@ReportName was executed at @ExecutionTime";
				else
					emailparam[4].Value = outputPath;

				emailparam[5] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[5].Name = "Comment";
				emailparam[5].Value = userName;
				emailparam[6] = new RepServicesBridge.ReportingServiceFolder.ParameterValue();
				emailparam[6].Name = "IncludeLink";
				emailparam[6].Value = (includeLink) ? "True" : "False";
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
				 Status ="Error:" + e.Message ;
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
