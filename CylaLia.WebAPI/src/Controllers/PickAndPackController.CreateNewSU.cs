/*
 * Builds the UI workflows that the Pick and Pack endpoints return for storage units. The new-SU
 * endpoint gets a fresh license plate for the request's document, customer and warehouse. It then
 * sets display flags and defaults on the plate from configuration and the request, and loads the
 * SUArea workflow around it. User-defined field controls are added when any are configured, and
 * the workflow goes back as JSON marked by a WMSContentType header. The two existing-SU endpoints
 * only adapt their input and hand off to StartExistingSUWorkflow.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Tools;
using CylaLia.Core2;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.UDF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;

namespace CylaLia.WebAPI.Controllers
{

	[TimeActionFilter]
	public partial class PickAndPackController : BaseController
	{
		[System.Web.Http.Route("api/PickAndPack/newsu")]
		[System.Web.Http.HttpPut()]
		public HttpResponseMessage CreateNewSU(BusinessItem bi)
		{
			HttpResponseMessage result = new HttpResponseMessage();

			bool verifySULabels = CustomConfiguration.ReadBoolValue("CommonSUVerifySULabels");

            bool verifyPN = CustomConfiguration.ReadBoolValue("CommonCustomerVerifyPartNumbers");

            // A semicolon-separated list of field captions to show on the new SU; empty entries
            // are dropped.
            var NewSUAttributeSelect = CustomConfiguration.ReadValue("NewSUAttributeSelect").Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            var ShowWhsCode = true;
            var ShowNetWeight = true;
            var ShowGrossWeight = true;
            var ShowBinCode = true;

            HashSet<string> hs = new HashSet<string>(NewSUAttributeSelect);
            // With an empty list all four fields stay visible. Otherwise each of the four captions
            // missing from the list hides its field: "Whs Code;Bin Code" hides Net Weight and
            // Gross Weight.
            if (NewSUAttributeSelect.Any())
            {
                Dictionary<string, Action> actionMap = new Dictionary<string, Action>()
                {
                    {"Whs Code", () => ShowWhsCode = false },
                    {"Net Weight", () => ShowNetWeight = false },
                    {"Gross Weight", () => ShowGrossWeight = false },
                    {"Bin Code", () => ShowBinCode = false },
                };
                foreach (var item in actionMap.Keys)
                {
                    if (!hs.Contains(item))
                    {
                        actionMap[item].Invoke();
                    }
                }
            }

            var cardCodeWames = CustomConfiguration.ReadValue("CommonSUVerifySuLabelsCardCodes");
            var LabelControlCardCodes = cardCodeWames.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            string cardCode = bi.Header.GetValue<string>("CardCode");
            TransactionWMS transWms = (TransactionWMS)bi.Header.GetValue<int>("TransactionWMS");

            LicensePlate newBI = null;
            string whsCode = bi["WhsCode"];
			string documentType = "", documentDocEntry = "";

			if (bi.Header.Exists(prp => prp.Name.Equals("Transaction", StringComparison.InvariantCultureIgnoreCase)))
			{
				// Delivery transactions map to document type "15"; any other transaction maps to
				// CT_WMS_OSTU. Both document type and entry stay empty strings when their headers
				// are absent.
				documentType =(TransactionWMS)bi["TransactionWMS"] == TransactionWMS.Delivery ? "15" : "CT_WMS_OSTU";
			}

			if (bi.Header.Exists(prp => prp.Name.Equals("DocEntry", StringComparison.InvariantCultureIgnoreCase)))
			{
				documentDocEntry = Convert.ToString(bi["DocEntry"]);
			}
            newBI = LicensePlates.LicensePlateManager.GetNewLicensePlate(Request.GetWMSConnection(), true, documentType, documentDocEntry, cardCode, whsCode);

            newBI["ParentWorkflowID"] = bi["WorkflowID"];
            newBI["WhsCode"] = whsCode;

            bool showBINEntry = false;
            // A random name, so each new plate gets its own file name.
            newBI["FileName"] = System.IO.Path.GetRandomFileName();

            newBI["ShowWarehouses"] = false;
            newBI["ShowBinEntry"] = showBINEntry;
            newBI["ShowListItemBaseDoc"] = false;
            newBI["DocumentType"] = "SU";
            newBI["CardCode"] = bi["CardCode"];
            newBI["TransactionWMS"] = transWms;

            newBI["ShowUDF"] = CylaLia.Base.UDF.UDFConfigReader.ShowUDFButton(Connection, CylaLia.Base.SU.SUTools.GetUDFConfigTransactionTypeForSUHeader(transWms));
            newBI["QuantityBaseUnits"] = 0;
            newBI["EnableArea"] = true;
            newBI["ToBinAbs"] = 0;
            newBI["ToWhsCode"] = string.Empty;
            newBI["ToBinCode"] = string.Empty;

            newBI["ShowWhsCode"] = ShowWhsCode;
            newBI["ShowNetWeight"] = ShowNetWeight;
            newBI["ShowGrossWeight"] = ShowGrossWeight;
            newBI["ShowBinCode"] = ShowBinCode;

            // A hidden weight field is set to zero, so the plate carries no weight the user cannot
            // see.
            if (!ShowGrossWeight)
                newBI["GrossWgt"] = 0.0f;
            if (!ShowNetWeight)
                newBI["NetWgt"] = 0.0f;



            // Only runs when the request names a base document with a positive entry, and it reads
            // the first child collection, so at least one must exist. The target warehouse is
            // prefilled only when all non-empty ToWhsCode values agree: lines WH1, WH1 and blank
            // give WH1, while WH1 and WH2 leave it empty.
            if (bi.Header.Exists(k => k.Name.EqualsICIC("BaseDocType")) && !string.IsNullOrEmpty(bi["BaseDocType"]) && bi.Header.Exists(k => k.Name.EqualsICIC("BaseDocEntry")) && bi["BaseDocEntry"] > 0)
            {
                var groupList = bi.Childs[0].Properties.Where(z => z.Properties.Exists(e => e.Name.EqualsICIC("ToWhsCode")) && !string.IsNullOrEmpty(z.GetValue<string>("ToWhsCode"))).Select(k => k.GetValue<string>("ToWhsCode")).GroupBy(z => z).ToList();
                if (groupList.Count == 1)
                    newBI["ToWhsCode"] = groupList.FirstOrDefault().Key;
            }

            newBI["DocumentLastBatch"] = "";

			string relativeFilename = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10), "PickAndpack/SUArea.xml");

			Model.UI.Workflows.Workflow workflow = GetWorkflow(relativeFilename, newBI);
			// Gives each returned workflow a new 20-character identifier.
			workflow.Uid = Utils.RandomString(20);
            // The UDF manager is built for the Transfer transaction type, whatever transWms holds.
            var udfManager = new SUMainUdfManager(Connection, CylaLia.Tools.Documents.TransactionWMS.Transfer);

            // The four UDF steps run in this order, and only when at least one main UDF is
            // configured.
            if (udfManager.GetMainUdfCount() > 0)
            {
                udfManager.CreateMainUdfControls(workflow, newBI);
                udfManager.CreateUdfFields(newBI);
                udfManager.LoadValuesToUdfs(newBI);
                udfManager.MapUdfValuesToMain(newBI);
            }
            result.Content = new System.Net.Http.ObjectContent<Model.UI.Workflows.Workflow>(workflow, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
			// Tells the client that the body holds a Workflow.
			result.Headers.Add("WMSContentType", "Workflow");
			return result;
		}

        [System.Web.Http.Route("api/PickAndPack/existingsu")]
		[System.Web.Http.HttpPut()]
		public HttpResponseMessage OpenExistingSuWizard(BusinessItem bi)
        {
			// Opens the existing SU in the warehouse taken from the request.
			return StartExistingSUWorkflow(bi, null, bi["WhsCode"]);
        }

		[System.Web.Http.Route("api/PickAndPack/ExistingSUSingleItem")]
		[System.Web.Http.HttpPut()]
		public HttpResponseMessage ExistingSUSingleItem(BusinessItemPlaceholder bis)
		{
			// Expects two items: the first is the existing SU and the second supplies the line
			// number copied onto it. The workflow then starts with an empty warehouse, the
			// "PickAndPack" argument and true.
			BusinessItem oldBI = bis.BusinessItems[0];
			BusinessItem newBI = bis.BusinessItems[1];

			oldBI["WMSLineNum"] = newBI["WMSLineNum"];

			return StartExistingSUWorkflow(oldBI, null, "", "PickAndPack", true);
		}
	}
}
