/*
 * Serves the stock counting screens through several HTTP endpoints: warehouse and bin validation,
 * building the item-details workflow for a newly scanned item, listing and posting counts for
 * non-managed items, and preparing items for editing. OpenNewItemDetails collects request
 * parameters and business-item fields into one dictionary, picks input fields by the item's manage
 * type, fills the "itemdetails" business object template with it, and runs the item-details
 * workflow over the result. EditNonManaged and EditBatch stamp Type "EDIT" and a QtyBeforeEdit
 * baseline on an item, which SetQtyNonItem reads to post only the change in quantity. Each
 * counting endpoint gets its service from the counting code and the controller's Connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.Base;
using CylaLia.Base.Managers;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.WorkflowStepSettings.Tools;
using CylaLia.Core.DI.Tools;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    using Base.Extensions.Batches;
    using Base.Extensions.Warehouse;

    public partial class StockCountingWMSController : BaseController
    {
        [HttpPut]
        [Route("api/stockcountingwms/ValidateWhsAndBin")]
        public HttpResponseMessage ValidateWhsAndBin(BusinessItem bi)
        {
            // NoContent is the success result; only a failed check below replaces it.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);

            string whsCode = (string)bi.Header["WhsCode"];
            int binAbs = (int)bi.Header["BinAbsEntry"];
            // The warehouse is checked first, and the bin only for bin-enabled warehouses, where a
            // BinAbsEntry of zero or less means no bin was chosen; in a warehouse without bins,
            // binAbs 0 still passes.
            if (string.IsNullOrEmpty(whsCode))
            {
                // Validation failures are sent as status 500 with the translated message as plain
                // text content.
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent(Translator.Translate("Warehouse cannot be empty"));
            }
            else
              if (Connection.BinEnabled(whsCode) && binAbs <= 0)
            {
                response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                response.Content = new StringContent(Translator.Translate("Bin cannot be empty"));
            }



            return response;

        }
        [HttpPut]
        [Route("api/stockcountingwms/ValidateWhsAndBinScanner")]
        public HttpResponseMessage ValidateWhsAndBinScanner(Model.Placeholders.ScannerPlaceholder scannerData)
        {

            // The scanner payload wraps the same business item, so the rules are identical to
            // ValidateWhsAndBin.
            BusinessItem bi = scannerData.BusinessItem;
            return ValidateWhsAndBin(bi);
        }
        [HttpPut]
        [Route("api/stockcountingwms/ValidateWhsAndBinScannerWrapper")]
        public HttpResponseMessage ValidateWhsAndBinScannerWrapper(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.NoContent);

            // Behaves exactly like ValidateWhsAndBinScanner and returns whatever ValidateWhsAndBin
            // returns.
            BusinessItem bi = scannerData.BusinessItem;
            return ValidateWhsAndBin(bi);
        }

        [HttpPut]
        [HttpPost]
        [Route("api/stockcountingwms/newitemdetails")]
        public HttpResponseMessage OpenNewItemDetails(BusinessItem bi, String code, string itemCode, string whsCode, string binAbs)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            TransactionWMS transationType = (TransactionWMS)bi["TransactionWMS"];
            var connection = this.Connection;

            // The flag handed to GetItemDetails is the negation of the connection's
            // DisplayBatchAllocatedFromPFPickOrderQuery setting for this transaction type.
            var displayNonMagedAllowedExpires = !connection.DisplayBatchAllocatedFromPFPickOrderQuery(transationType);


            var itemDetailsBO = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCountingWMS.xml");
            var itemDetailsWorkflow = Path.Combine(FileTools.GetWorkflowFolder(), "StockCountingWMS/ItemDetails.xml");



            // The service is resolved from the counting document code, so every call below works
            // against that counting.
            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, connection);
            var itemDetailsCOM = service.GetItemDetails(itemCode, displayNonMagedAllowedExpires);


            // The keys here become field values of the "itemdetails" business object built from
            // the template further down.
            Dictionary<string, object> values = new Dictionary<string, object>();
            values["ItemCode"] = itemCode;
            // When no item details are found, ItemName, ItemUoM and DisplayBinCode fall back to
            // empty strings.
            values["ItemName"] = itemDetailsCOM != null ? itemDetailsCOM.ItemName : string.Empty;
            values["Code"] = code;
            values["WhsCode"] = whsCode;
            values["ShowUDFLine"] = bi["ShowUDFLine"];
            // A bin from the scanner is used only when no binAbs parameter came in; with binAbs
            // empty and BinAbsEntryScanner 12, binAbs becomes "12" and BinAbsEntry 12. A value
            // that is not an integer makes int.Parse throw.
            string displayBinCode = (bi["BinAbsEntryScanner"] == null ? string.Empty : bi["BinAbsEntryScanner"].ToString());
            if (!string.IsNullOrEmpty(displayBinCode) && string.IsNullOrEmpty(binAbs))
                binAbs = displayBinCode;
            values["BinAbsEntry"] = string.IsNullOrEmpty(binAbs) ? 0 : int.Parse(binAbs);
            values["ItemUoM"] = itemDetailsCOM != null ? itemDetailsCOM.Uom : string.Empty;
            values["Quantity"] = 0;
            values["ForceManualQty"] = CustomConfiguration.ReadBoolValue("StockCountingForceManualQty");
            values["DisplayWhsCode"] = string.Format("{0}: {1}", Translator.Translate("Warehouse"), whsCode);
            // Uses binAbs after the scanner fallback, so a scanned bin also gets its bin code
            // shown.
            values["DisplayBinCode"] = string.IsNullOrEmpty(binAbs) || itemDetailsCOM == null ? string.Empty : itemDetailsCOM.GetBinCode(binAbs);
            // Both managers get the dictionary before the template is filled, so anything they
            // store in it reaches the business object.
            ReturnWorkFlowManager.Manager.SetReturnWorkflowSteps(Connection, values, "StockCountingSelectWorkflowItemDetailsReturn");
            CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.SetOptionBlockManualQty(Connection, values, bi, Request);

            string ItemType = ItemUtils.GetItemManageType(connection.Token, itemCode);
            BusinessObject itemDetailsBOObject;

            // ScanAction marks that a batch, serial number or quantity came with the request; then
            // the manual entry field is hidden and the sent value is prefilled. Only the
            // ScanAction lookup ignores case; DistNumber and Quantity must match exactly.
            bool isBatchOrSerialExist = bi.Header.Exists(prp => prp.Name.Equals("ScanAction", StringComparison.InvariantCultureIgnoreCase)) ? (bool)bi.Header["ScanAction"] : false;
            string distNumber = bi.Header.Exists(prp => prp.Name.Equals("DistNumber")) ? bi["DistNumber"] : "";
            double qty = bi.Header.Exists(prp => prp.Name.Equals("Quantity")) ? (double)bi["Quantity"] : 0.0;

            // The manage type picks one of three layouts: "B" shows batch fields with a Counted
            // line starting at 0 and catch-weight preparation, "S" shows serial fields, and any
            // other type shows plain quantity fields.
            if (ItemType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                values["DisplayCounted"] = string.Format("{0}: {1}", Translator.Translate("Counted"), 0);
                if (!isBatchOrSerialExist)
                    values["ShowBatchEntry"] = true;
                else
                {
                    values["ShowBatchEntry"] = false;
                    values["DistNumber"] = distNumber;
                    values["Quantity"] = qty;
                }
                values["ShowBatchQuantity"] = true;
                CylaLia.Base.CatchWeight.CatchWeightManager.Manager.PrepareWorkflowObject(Connection, values, itemCode);
            }
            else if (ItemType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!isBatchOrSerialExist)
                    values["ShowSerialEntry"] = true;
                else
                {
                    values["ShowSerialEntry"] = false;
                    values["SerialNumber"] = distNumber;
                }
                values["ShowSerialAdd"] = true;
            }
            else
            {
                if (!isBatchOrSerialExist)
                    values["ShowQuantityEntryOne"] = true;
                else
                {
                    values["ShowQuantityEntryOne"] = false;
                    values["Quantity"] = qty;
                }
                values["ShowQuantityEntryTwo"] = true;
            }


            // The filled template is wrapped in a new business item that the workflow is loaded
            // against.
            itemDetailsBOObject = GetBusinessObject(itemDetailsBO, values, "itemdetails");

            BusinessItem newBI = new BusinessItem(itemDetailsBOObject);
            CylaLia.WebAPI.Model.UI.Workflows.Workflow itemDetailsWorkflowObject = GetWorkflow(itemDetailsWorkflow, newBI);
            WorkflowBuilder wb = new WorkflowBuilder(itemDetailsWorkflowObject, transationType, connection);
            // Execute runs before the response is built, so the response is made from the workflow
            // after execution.
            wb.Execute();
            response = ResponseTools.GetWorkflowResponse(itemDetailsWorkflowObject);
            return response;
        }

        [HttpPut]
        [HttpGet]
        [Route("api/stockcountingwms/NonManagedList", Name = "StockCountingWMSNonManaged")]
        public HttpResponseMessage StockCountingNonManagedList(BusinessItem bi, int pageSize = 10, int pageNum = 0)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;
            string code = bi["Code"];
            string itemCode = bi["itemCode"];
            string whsCode = bi["WhsCode"];
            int binAbs = bi["BinAbsEntry"];
            // Zero or a negative BinAbsEntry is sent to the service as an empty bin string.
            string binAbsEntry = binAbs <= 0 ? string.Empty : binAbs.ToString();
            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(code, connection);

            List<SimpleBusinessItem> singleItemNotConfirmedInfo = service.GetSingleItemInfo(itemCode, whsCode, binAbsEntry, Translator);
            // The pagination header is built from this action's route name.
            response.AddPaginationHeader(Request.GetPaginationHeaderString("StockCountingWMSNonManaged"));
            response.Content = new ObjectContent<SimpleBusinessItem[]>(singleItemNotConfirmedInfo.ToArray(), new JsonMediaTypeFormatter());
            return response;
        }
        [HttpPut]
        [Route("api/stockcountingwms/{Code}/setqtynon", Name = "setqtynonwms")]
        public HttpResponseMessage SetQtyNonItem(BusinessItemPlaceholder value, string Code)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            var connection = this.Connection;

            // The payload holds at least two items: the first is the screen item returned to the
            // caller, the second carries the entered values.
            BusinessItem bi = value.BusinessItems[0];
            BusinessItem updateVal = value.BusinessItems[1];


            // The returned item takes the new location, and its AreaInfo is rebuilt from the
            // warehouse and display bin code.
            bi["WhsCode"] = updateVal["WhsCode"];
            bi["BinAbsEntry"] = updateVal["BinAbsEntry"];
            bi["AreaInfo"] = GetWmsAndBinToDisplayInAreaInfo(updateVal["WhsCode"], updateVal["DisplayBinCode"]);

            string itemCode = updateVal["itemCode"];
            string whsCode = updateVal["WhsCode"];
            int binAbs = updateVal["BinAbsEntry"];

            // Here "no bin" is passed as null, unlike the empty string used in the list endpoint.
            string binAbsEntry = binAbs <= 0 ? null : binAbs.ToString();

            decimal qty = (decimal)updateVal["Quantity"];
            decimal lastQty = (decimal)updateVal["QtyBeforeEdit"];

            string type = updateVal["Type"];

            InventoryCountingSerivice service = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);
            // For edits only the difference is posted: QtyBeforeEdit 5 and Quantity 8 posts 3,
            // while leaving 5 unchanged gives 0 and the error below.
            if (type.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase))
            {
                qty -= lastQty;
            }

            // Only an exact zero is rejected; an edit that lowers the count gives a negative
            // amount, such as 5 down to 3 posting -2.
            if (qty == 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("Quanity must be greater than zero"));

            // The action records the amount for the item, warehouse and bin in the counting given
            // by Code and runs through the same service.
            AddNonManagedItemAction action = new AddNonManagedItemAction(itemCode, whsCode, binAbsEntry, null, qty, Code, connection.Token, connection.IsHana);
            service.Execute(action, connection.Token);

            // The response returns the first item with its updated location, not the entered
            // values.
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }
        [HttpPut]
        [Route("api/stockcountingwms/EditNonManaged")]
        public HttpResponseMessage EditNonManaged(BusinessItem bi, double qty)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            bi["Quantity"] = qty;
            // Quantity and QtyBeforeEdit start equal, so SetQtyNonItem later posts only what the
            // user changes.
            bi["QtyBeforeEdit"] = qty;
            bi["Type"] = "EDIT";
            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }
        [HttpPut]
        [Route("api/stockcountingwms/EditBatch")]
        public HttpResponseMessage EditBatch(BusinessItem bi, double qty, string batch)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            bi["Quantity"] = qty;
            bi["QtyBeforeEdit"] = qty;
            bi["DisplayCounted"] = string.Format("{0}: {1}", Translator.Translate("Counted"), qty);
            bi["DistNumber"] = batch;
            // The batch number is fixed while the edited quantity is entered.
            bi["BlockChangeBatchManual"] = true;
            bi["Type"] = "EDIT";

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
