/*
 * Builds the start-up description of the client application and serves a few setup endpoints. When
 * workflow management is enabled, Get asks for the user's template; otherwise, or on failure, it
 * reads Start.xml from a folder chosen by platform and screen size. It then overlays icons,
 * per-user form customizations, PDC button handling, language, barcode decoder, SAP formatting,
 * client timeout and two-digit-year settings, and translates the forms last. GetCompanyList logs
 * on to SAP through the DI API and lists the companies on each registered or configured server.
 * ServerInfo reports the entry assembly version, and GetWMSSettings returns settings for the
 * request's connection.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Managers;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.StarWorkflowManager;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.UI.ApplicationDescription;
using CylaLia.WebAPI.Tools;
using OpenNETCF.IoC;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web.Http;
using System.Xml;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Controllers
{
	[AllowAnonymous]
	[TimeActionFilter]
	public class InitializationsController : CylaLia.Base.BaseController
	{
		public IEnumerable<CT_Application> Get(string platform = "", int width = 0, int height = 0)
		{
			CT_Application result = null;
			XmlSerializer xmlSer = new XmlSerializer(typeof(CT_Application));

			WMSConnection connection = Request.GetWMSConnection(true);
			Session.Remove("Translator");
			try
			{
				if (CustomConfiguration.ReadBoolValue("ManagerWorkflowEnable"))
				{
					// A missing template is only logged, and GetStartTemplate is still called; a
					// null result from it leads to the Start.xml fallback below.
					string template = WorkflowTemplateManager.Manager.GetTemplateNameForUser(Connection);
					if (!WorkflowTemplateManager.Manager.TemplateExist(connection, template))
					{
						Log.Error($"Template {template} not exist.");
					}
					result = WorkflowTemplateManager.Manager.GetStartTemplate(connection, template);
				}
				else
				{
					Log.Info("ManagerWorkflowEnable PROP = FALSE");
				}
			}
			catch (Exception wex)
			{
				// Failures on the template path are logged and swallowed so the file fallback can
				// still supply a description.
				Log.Error(wex);
			}

			// Result is null here if workflow management is off, threw an exception, or returned
			// nothing; this read has no try, so a missing or invalid Start.xml ends the request
			// with an exception.
			if (result == null)
			{
				string path = System.IO.Path.Combine(FileTools.GetWorkflowFolder(width, height, platform), "Start.xml");
				using (XmlReader reader = XmlReader.Create(path))
				{
					result = (CT_Application)xmlSer.Deserialize(reader);
				}
			}



			// Icons always come from Start.xml, even when the description came from a template; a
			// null (failed read) keeps the images already present.
			CylaLia.WebAPI.Model.UI.ApplicationDescription.ImageDescription[] images = this.GetAvailableIcons(xmlSer, platform, width, height);
			if (images != null)
				result.Initialization.Images = images;

			result.Forms = StartWorkflowManager.Manager.CustomizationFormDescriptions(connection, result.Forms, connection.UserName);

			// With PDCSwitch off, the btnPDC item is removed from the first form (uid matched
			// case-insensitively), and the remaining standard buttons are resized.
			if (!CustomConfiguration.ReadBoolValue("PDCSwitch"))
			{
				Item it = result.Forms[0].Items.FirstOrDefault(i => i.Uid.Equals("btnPDC", StringComparison.InvariantCultureIgnoreCase));

				if (it != null)
				{
					// Arrays can't shrink, so the item is removed from a list copy that is then
					// assigned back.
					var tmp = result.Forms[0].Items.ToList();
					tmp.Remove(it);
					result.Forms[0].Items = tmp.ToArray();
				}

				WorkflowTemplateManager.Manager.ResizeStandartButtonWhenPDCSwithOff(result.Forms[0].Items);
			}

			result.TwoLetterISOLanguageName = Translator.CurrentLanguage;

			var decoder = Decoder;
			if (decoder != null)
			{
				result.BarcodeDecoder = decoder.Decoder.ToString();
				result.BarcodeDecoderPrefixes = decoder.IdentificationKeys.Select(ik => ik.Name).ToArray();
			}

			var formattings = new CylaLia.Tools.WMSConfiguration.FormattingSapSettings(connection);
			int ctimeout = 0;
			// A missing, unparsable or zero value leaves ctimeout at 0, which becomes 300 seconds;
			// e.g. "120" gives 120.
			int.TryParse(CustomConfiguration.ReadValue("CommonClientConncetionTimeOut"), out ctimeout);
			if (ctimeout == 0)
			{
				ctimeout = 300;
			}

			result.TimeFormat = formattings.TimeFormat;
			result.DateFormat = formattings.DateFormat;
			result.DateSeparator = formattings.DateSeparator;
			result.QuantityPrecision = formattings.QtyPrecision;
			// Doubled braces emit literal braces, so a QtyPrecisionFormat of "N2" yields the
			// composite format string "{0:N2}".
			result.QuantityPrecisionFormat = $"{{0:{formattings.QtyPrecisionFormat}}}";
			result.QtyNumberFormatInfo = formattings.QtyNumberFormatInfo;

			result.ClientTimeOutSecond = ctimeout;

			string syear = CustomConfiguration.ReadValue("ScanningGeneralTwoDigitYearMax");
			int iyear = 0;

			// TwoDigitYearMax is only overwritten when the setting parses as an integer.
			if (int.TryParse(syear, out iyear))
				result.TwoDigitYearMax = iyear;

			// Translation runs after customization and PDC removal, so it covers exactly the forms
			// that are sent.
			WorkflowTranslator.TranslateForms(result.Forms, Translator);

			return new CT_Application[] { result };
		}

		CylaLia.WebAPI.Model.UI.ApplicationDescription.ImageDescription[] GetAvailableIcons(XmlSerializer serializer, string platform = "", int width = 0, int height = 0)
		{
			// Same path as the fallback in Get, so the icons match the file-based description.
			string path = System.IO.Path.Combine(FileTools.GetWorkflowFolder(width, height, platform), "Start.xml");
			try
			{
				using (XmlReader reader = XmlReader.Create(path))
				{
					CT_Application result = (CT_Application)serializer.Deserialize(reader);
					return result.Initialization.Images;
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				// Returning null tells Get to leave the description's images unchanged.
				return null;
			}
		}

		[HttpGet, Route("api/CompanyList", Name = "CompanyList")]
		public HttpResponseMessage GetCompanyList(string userNameWMS = "", string passwordWMS = "")
		{
			HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

			// The WMS credentials from the query string are resolved to the SAP user name and
			// password used for the DI API logon.
			var ident = IdentityTools.Manager.GetIdentityModelOnlySAPCredential(userNameWMS, passwordWMS);

			// The base-layer loader is created only when it has not been set yet.
			if (CylaLia.BaseLayer.CylaLiaBaseLayer.Loader == null)
				CylaLia.BaseLayer.CylaLiaBaseLayer.Loader = new CylaLia.SAP.SAPDIAPILoader();

			Recordset records = null;
			Company oSAPDIAPICompany = new Company();
			List<string> dbServers = new List<string>();
			List<SimpleBusinessItem> resultCompanies = new List<SimpleBusinessItem>();

			try
			{
				oSAPDIAPICompany.SLDServer = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.SLDServerSAP;
				oSAPDIAPICompany.DbServerType = (BoDataServerTypes)CylaLia.ConfigurationWMS.WMSConfiguration.Manager.DbServerType;

				oSAPDIAPICompany.UserName = ident.UserNameSAP;
				oSAPDIAPICompany.Password = ident.PasswordSAP;
				// Without multi-tenancy, server names come from the first column of the
				// registered-servers list; with it, only the enabled configured addresses are
				// used.
				if (!CylaLia.ConfigurationWMS.WMSConfiguration.Manager.SAPMultiTenant)
				{
					records = oSAPDIAPICompany.GetRegisteredServersList();

					while (!records.EoF)
					{
						dbServers.Add(records.Fields.Item(0).Value);
						records.MoveNext();
					}
				}
				else
				{
					dbServers = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.ServerAdresses.Where(prp => prp.Enable).Select(prp => prp.ServerAdress).ToList();
				}

				foreach (string dbServer in dbServers)
				{
					// One Company object is reused, and its Server is switched for each database
					// server before its company list is queried.
					oSAPDIAPICompany.Server = dbServer;
					records = oSAPDIAPICompany.GetCompanyList();

					while (!records.EoF)
					{
						SimpleBusinessItem newItem = new SimpleBusinessItem();
						// Company list columns map as 0 database name, 1 company name, 2 version,
						// 4 localization; column 3 is not read.
						newItem.Header.Add(new BusinessProperty() { Name = "ServerName", Value = dbServer });
						newItem.Header.Add(new BusinessProperty() { Name = "CompanyName", Value = records.Fields.Item(1).Value });
						newItem.Header.Add(new BusinessProperty() { Name = "DatabaseName", Value = records.Fields.Item(0).Value });
						newItem.Header.Add(new BusinessProperty() { Name = "Localization", Value = records.Fields.Item(4).Value });
						newItem.Header.Add(new BusinessProperty() { Name = "Version", Value = records.Fields.Item(2).Value });
						resultCompanies.Add(newItem);
						records.MoveNext();
					}
				}
			}
			catch (Exception ex)
			{
				// Errors are logged, and the response is still 200 with whatever companies were
				// collected before the failure.
				Log.Error(ex);
			}
			finally
			{
				if (records != null && System.Runtime.InteropServices.Marshal.IsComObject(records))
				{
					System.Runtime.InteropServices.Marshal.ReleaseComObject(records);
					System.Runtime.InteropServices.Marshal.FinalReleaseComObject(records);
					records = null;
				}

				// COM objects are released explicitly so DI API resources are freed on every path,
				// including after an exception (the stand-ins of the DI API are no COM objects).
				if (System.Runtime.InteropServices.Marshal.IsComObject(oSAPDIAPICompany))
				{
					System.Runtime.InteropServices.Marshal.ReleaseComObject(oSAPDIAPICompany);
					System.Runtime.InteropServices.Marshal.FinalReleaseComObject(oSAPDIAPICompany);
				}
				oSAPDIAPICompany = null;
			}

			// No paging is applied, so the header is built from the full company count.
			response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "CompanyList", 0, resultCompanies.Count, 1, resultCompanies.Count));
			response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), resultCompanies.ToArray(), new JsonMediaTypeFormatter());

			return response;
		}

		[HttpGet, Route("api/info", Name = "apiinfo")]
		public HttpResponseMessage ServerInfo()
		{
			var response = new HttpResponseMessage(HttpStatusCode.OK);

			ServerInfo resultCamera = new ServerInfo();
			// The version is read from the entry assembly's file on disk.
			resultCamera.ServerVersion = System.Reflection.AssemblyName.GetAssemblyName(Assembly.GetEntryAssembly().Location).Version.ToString();
			response.Content = new ObjectContent<ServerInfo>(resultCamera, new JsonMediaTypeFormatter());

			return response;
		}

		[HttpGet, Route("Api/GetWMSSettings")]
		public HttpResponseMessage GetWMSSettings()
		{
			var httpResponse = new HttpResponseMessage(HttpStatusCode.OK);
			var wmsSettings = new WMSSettings(Request.GetWMSConnection(false));
			httpResponse.Content = new ObjectContent<WMSSettings>(wmsSettings, new JsonMediaTypeFormatter());

			return httpResponse;
		}
	}
}
