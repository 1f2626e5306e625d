/*
 * Serves the outgoing storage-unit step of a delivery workflow as a two-round exchange. A call
 * without selectedOption returns a choice of new SU, existing SU or cancel, and the client calls
 * back with the chosen key. Choosing a new SU creates a license plate, fills its display and
 * context fields from the incoming business item, and returns the SU workflow built on it as JSON.
 * Choosing an existing SU builds an add-license-plate item from its business object and returns
 * that workflow instead. A separate static helper appends a transaction's license plates to its
 * parent business item and sends the parent back.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Tools;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.Services.SU;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Xml;

using CylaLia.Base.UDF;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Core;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        /// <summary>
        /// Entry point for both rounds. The business item carries the parent document's header
        /// values. defaultItemCode only feeds the existing-SU branch, as the item code of the
        /// add-plate item.
        /// </summary>
        [HttpPut]
        [Route("api/su/newoutsu")]
        public HttpResponseMessage CreateNewOUTSU(BusinessItem bi, string selectedOption = "", string defaultItemCode = "", string creatorType = "")
        {
            // A new HttpResponseMessage starts as 200 OK with no content. The options branch
            // replaces it, and the new-SU path fills in its content and header further down.
            HttpResponseMessage message = new HttpResponseMessage();

            if (string.IsNullOrEmpty(selectedOption))
            {
                // Keys 0, 1 and -1 come back as selectedOption on the next call. Only the labels
                // are translated; the keys stay fixed.
                message = ResponseTools.GetOptionsResponse(this.Translator.Translate("SU Options"), "selectedOption", new KeyValuePair<string, string>("0", this.Translator.Translate("New SU")), new KeyValuePair<string, string>("1", this.Translator.Translate("Existing SU")), new KeyValuePair<string, string>("-1", this.Translator.Translate("Cancel")));
            }
            else
            {
                // Default workflow file for the new-SU path. The existing-SU branch swaps it for
                // the add-license-plate workflow before returning.
                string addLicFile = Path.Combine(FileTools.GetWorkflowFolder(WorkflowTypes.Delivery, 10), "delivery/SU.xml");
                ICustomConfigReaderDB config = this.CustomConfiguration;
                bool customerVerifySUPartNumbers = config.ReadBoolValue("CommonSUVerifySULabels");
                bool customerVerifyPartNumbers = config.ReadBoolValue("CommonCustomerVerifyPartNumbers");
                string cardCodes = config.ReadValue("CommonSUVerifySuLabelsCardCodes");
                string[] cardCodesArray = cardCodes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                string customerCode = bi.Header.GetValue<string>("CardCode");

                // Credit memos are handled as returns from here on, so the plate's TransactionWMS
                // and the UDF lookup both see ARReturns.
                var transactionWMS = (TransactionWMS)bi.Header.GetValue<int>("TransactionWMS");
                if (transactionWMS == TransactionWMS.ARCreditMemo)
                    transactionWMS = TransactionWMS.ARReturns;

                LicensePlate licensePlate = null;

                if (selectedOption.Equals("0", StringComparison.InvariantCultureIgnoreCase))
                {
                    string whsCode = bi["WhsCode"];

                    string transactionType = "";
                    // transactionType stays empty unless the header has a Transaction property.
                    // The test reads the raw header TransactionWMS rather than the remapped local,
                    // so a credit memo still yields its own code here.
                    if (bi.Header.Exists(hp => hp.Name.Equals("Transaction", StringComparison.InvariantCultureIgnoreCase)))
                        transactionType = (TransactionWMS)bi["TransactionWMS"] == TransactionWMS.ARCreditMemo ? "15" : "CT_WMS_OSTU";

                    string baseDocEntry = "";
                    if (bi.Header.Exists(hp => hp.Name.Equals("DocEntry", StringComparison.InvariantCultureIgnoreCase)))
                        baseDocEntry = Convert.ToString(bi["DocEntry"]);

                    // The new plate is linked to the base document entry, customer and warehouse.
                    // An empty string is passed for any of these the header lacks.
                    licensePlate = LicensePlateManager.GetNewLicensePlate(Request.GetWMSConnection(true), true, transactionType, baseDocEntry, customerCode, whsCode);


                    licensePlate["ParentWorkflowID"] = bi["WorkflowID"];
                    licensePlate["WhsCode"] = whsCode;
                    bool binEnable = Connection.BinEnabled(whsCode);
                    // A bin already chosen on the parent is copied to the plate, and bin entry is
                    // then hidden even in a bin-enabled warehouse.
                    if (bi.Header.Where(pr => pr.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                    {

                        licensePlate["BinAbs"] = bi["BinAbs"];
                        licensePlate["BinCode"] = bi["BinCode"];
                        binEnable = false;
                    }
                    // Each plate gets a random file name, so two plates created for the same
                    // document do not share one.
                    licensePlate["FileName"] = Path.GetRandomFileName();
                    // Warehouse selection is hidden only for a down payment that already has a
                    // warehouse. For example, ARDownPayment with an empty WhsCode still shows it,
                    // and every other transaction shows it.
                    if (transactionWMS == TransactionWMS.ARDownPayment &&
                        !string.IsNullOrEmpty(whsCode))
                        licensePlate["ShowWarehouses"] = false;
                    else
                        licensePlate["ShowWarehouses"] = true;
                    licensePlate["ShowBinEntry"] = binEnable;
                    licensePlate["ShowListItemBaseDoc"] = false;
                    licensePlate["DocumentType"] = "SU";
                    licensePlate["CardCode"] = bi["CardCode"];
                    licensePlate["TransactionWMS"] = transactionWMS;
                    // The UDF button depends on the UDF configuration for the SU-header form of
                    // the remapped transaction type.
                    licensePlate["ShowUDF"] = UDFConfigReader.ShowUDFButton(
                        Connection,
                        SUTools.GetUDFConfigTransactionTypeForSUHeader(transactionWMS)
                    );

                    licensePlate["QuantityBaseUnits"] = 1;
                }
                else if (selectedOption.Equals("1", StringComparison.InvariantCultureIgnoreCase))
                {
                    addLicFile = Path.Combine(FileTools.GetWorkflowFolder(WorkflowTypes.Delivery, 10), @"Delivery\addlicenseplate.xml");
                    string businessObjectPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"Delivery\BOAddLicensePlate.xml");
                    BusinessObject bo = this.GetBusinessObject(businessObjectPath);
                    BusinessItem addPlateItem = new BusinessItem(bo);
                    addPlateItem["WhsCode"] = bi["WhsCode"];
                    addPlateItem["ItemCode"] = defaultItemCode;
                    // Location info is shown only when the parent's warehouse uses bins and the
                    // SUShowLocationInfoOnDelivery flag is also set.
                    if (Connection.BinEnabled(bi.Header.GetValue<string>("WhsCode")))
                    {
                        addPlateItem["ShowLocInfo"] = config.ReadBoolValue("SUShowLocationInfoOnDelivery");
                    }
                    else
                        addPlateItem["ShowLocInfo"] = false;
                    addPlateItem["QuantityBaseUnits"] = 1;
                    if (bi.Header.Exists(hp => hp.Name.Equals("BaseDocEntry", StringComparison.InvariantCultureIgnoreCase)))
                        addPlateItem["BaseDocEntry"] = bi["BaseDocEntry"];
                    // A PickAbsEntry of -1 is not copied, so the add-plate item then has no pick
                    // entry.
                    if (bi.Header.Exists(hp => hp.Name.Equals("PickAbsEntry", StringComparison.InvariantCultureIgnoreCase)) && bi["PickAbsEntry"] != -1
                        )
                        addPlateItem["PickAbsEntry"] = bi["PickAbsEntry"];
                    addPlateItem["TransactionWMS"] = transactionWMS;
                    // Returns at once, so the workflow steps that follow the branches apply only
                    // to the new-SU path.
                    return ResponseTools.GetWorkflowResponse(GetWorkflow(addLicFile, addPlateItem));
                }

                licensePlate["DocumentLastBatch"] = "";
                Model.UI.Workflows.Workflow wf = GetWorkflow(addLicFile, licensePlate);
                // A fresh 20-character random Uid gives each returned workflow its own identity.
                wf.Uid = Base.Tools.Utils.RandomString(20);
                message.Content = new ObjectContent<Workflow>(wf, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                // The WMSContentType header marks the JSON body as a workflow for the client.
                message.Headers.Add("WMSContentType", "Workflow");
            }
            return message;
        }

        /// <summary>
        /// Finishes the add-existing-SU step by returning the parent business item with the
        /// transaction's plates attached, as a 200 response.
        /// </summary>
        internal static HttpResponseMessage HandleAdExistingSU(ISUTransaction transaction, CylaLia.Connection.WMSConnection conn, CylaLia.Tools.Translations.Translator translator)
        {
            HttpResponseMessage m = new HttpResponseMessage(HttpStatusCode.OK);
            // Mutates the parent item in place; the transaction's own plate list is left as it is.
            transaction.ParentTransactionBI.LicensePlates.AddRange(transaction.LicensePlates);
            m.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(transaction.ParentTransactionBI, new JsonMediaTypeFormatter());
            return m;
        }
    }
}
