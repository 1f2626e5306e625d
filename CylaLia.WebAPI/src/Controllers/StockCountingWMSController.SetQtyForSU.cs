/*
 * Web API endpoints for a WMS stock count that record serial and batch quantities in a storage
 * unit (SU), move an SU to another warehouse or bin, work out the area text for a chosen location,
 * and delete a non-managed item line. Each counting endpoint reads its fields from the posted
 * BusinessItem and gets the counting service for the document Code from
 * InventoryCountingServiceManager. It then builds an action object and passes it to Execute with
 * the connection token. Finally it returns the BusinessItem as JSON, sometimes with fields reset.
 * Throughout, a BinAbsEntry of zero or less means no bin.
 */
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using CylaLia.Base.Tools;
using System;
using System.Linq;
using System.Net.Http;
using System.Net;
using CylaLia.Tools.Documents;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base;
using CylaLia.WebAPI.Model.Placeholders;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StockCountingWMSController : BaseController
    {
        [System.Web.Http.HttpPut, System.Web.Http.Route("api/stockcountingwms/{Code}/setqtyserialsu", Name = "setqtyserialsuwms")]
        public HttpResponseMessage SetQtySerialSU(BusinessItem bi, string Code)
        {
            HttpResponseMessage responseMessage = new HttpResponseMessage();
            var connection = Connection;

            var suCode = Convert.ToString(bi["SUCode"]);
            var itemCode = Convert.ToString(bi["itemCode"]);
            var whsCode = Convert.ToString(bi["WhsCode"]);
            var binAbsEntry = Convert.ToInt32(bi["BinAbsEntry"]);
            // The bin is passed on as the AbsEntry number in text form, not as a resolved bin
            // code: 15 becomes "15", and 0 or -1 becomes null.
            var binCode = binAbsEntry <= 0 ? null : binAbsEntry.ToString();
            var type = Convert.ToString(bi["Type"]);
            // Each serial number stands for exactly one unit, so the quantity is fixed instead of
            // being read from the request.
            decimal quantity = 1;
            var serial = Convert.ToString(bi["SerialNumber"]);

            var transactionType = BusinessItemTools.GetTransactionWMS(bi);
            bool isCatchWeight = connection.IsCatchWeightItem((string)itemCode);
            bool isSalesDeliveryTransaction = transactionType == TransactionWMS.SalesDelivery;
            // Catch-weight items are rejected for sales-delivery transactions before the serial
            // itself is checked.
            if (isCatchWeight && isSalesDeliveryTransaction)
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));
            if (string.IsNullOrEmpty(serial))
                return ResponseTools.GetErrorResponse(Translator.Translate("Serial cannot be empty"));

            var IC = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);
            // If the serial is already recorded for this item in the count, even once, the request
            // is rejected. This lets a serial be added only once per item.
            int serialCount = IC.GetSerialCountForItem(serial, itemCode);
            if (serialCount > 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("This serial number entry already exists"));


            // The add runs only when Type is not EDIT, compared without regard to case. An EDIT
            // request skips the add and returns the posted item unchanged.
            if (!type.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase))
            {
                var targetAction = new AddSerialManagedItemAction(itemCode, whsCode, binCode, serial,
                    null, suCode, quantity, Code, connection.Token, connection.IsHana);
                if (quantity != 0)
                    IC.Execute(targetAction, connection.Token);

                // Quantity and SerialNumber are cleared in the echoed item so the client's input
                // is empty for the next scan.
                bi["Quantity"] = 0;
                bi["SerialNumber"] = string.Empty;
            }
            // No status is set here, so the response keeps the default 200.
            responseMessage.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return responseMessage;
        }

        [System.Web.Http.HttpPut, System.Web.Http.Route("api/stockcountingwms/{Code}/setqtybatchSU", Name = "setqtybatchsuwms")]
        public HttpResponseMessage SetQtyBatchSU(BusinessItem bi, string Code)
        {
            HttpResponseMessage responseMessage = new HttpResponseMessage();
            var connection = Connection;

            var suCode = Convert.ToString(bi["SUCode"]);
            var itemCode = Convert.ToString(bi["itemCode"]);
            var whsCode = Convert.ToString(bi["WhsCode"]);
            var binAbsEntry = Convert.ToInt32(bi["BinAbsEntry"]);
            var binCode = binAbsEntry <= 0 ? null : binAbsEntry.ToString();
            var quantity = Convert.ToDecimal(bi["Quantity"]);
            var qtyBeforeEdit = Convert.ToDecimal(bi["QtyBeforeEdit"]);
            var type = Convert.ToString(bi["Type"]);
            var batch = Convert.ToString(bi["DistNumber"]);

            var transactionType = BusinessItemTools.GetTransactionWMS(bi);
            bool isCatchWeight = connection.IsCatchWeightItem((string)itemCode);
            bool isSalesDeliveryTransaction = transactionType == TransactionWMS.SalesDelivery;
            // This is the same catch-weight rule as for serials, checked before the batch number
            // is validated.
            if (isCatchWeight && isSalesDeliveryTransaction)
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));

            if (string.IsNullOrEmpty(batch))
                return ResponseTools.GetErrorResponse(Translator.Translate("Invalid Batch Number"));

            var IC = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);

            // For an edit, only the difference from the previous quantity is added. For example, 7
            // after 5 adds 2, and 3 after 5 passes -2 to the action.
            if (type.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase))
            {
                quantity -= qtyBeforeEdit;
            }

            // A zero result is rejected. This covers a new entry with quantity 0 and an edit that
            // leaves the quantity unchanged.
            if (quantity == 0)
                return ResponseTools.GetErrorResponse(Translator.Translate("Quanity must be greater than zero"));

            var targetAction = new AddBatchManagedItemAction(itemCode, whsCode, binCode, batch, suCode,
                quantity, Code, connection.Token, connection.IsHana);
            IC.Execute(targetAction, connection.Token);

            // Only Quantity is reset. DistNumber stays in the echoed item, so the same batch can
            // be counted again.
            bi["Quantity"] = 0;
            responseMessage.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return responseMessage;
        }

        [System.Web.Http.HttpPost, System.Web.Http.Route("api/stockcountingwms/changewhsforsu")]
        public HttpResponseMessage ChangeWhsForSU(BusinessItem bi)
        {
            // The response is 201 Created even when the SU is not found or the action is skipped.
            var response = new HttpResponseMessage(HttpStatusCode.Created);
            var connection = Connection;

            var Code = Convert.ToString(bi["Code"]);
            var suCode = Convert.ToString(bi["SUCode"]);
            var whsCode = Convert.ToString(bi["WhsCode"]);
            var binAbsEntry = Convert.ToInt32(bi["BinAbsEntry"]);
            var binCode = binAbsEntry <= 0 ? null : binAbsEntry.ToString();

            var IC = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);
            var stockCountingLine = IC.GetSUInfo(suCode);
            // The move runs only for an SU that exists in this count and has no master SU. Nested
            // SUs and unknown codes are left alone without an error.
            if (stockCountingLine != null && string.IsNullOrEmpty(stockCountingLine.MasterSUCode))
            {
                var action = new ChangeWhsForSUAction(suCode, whsCode, binCode);
                IC.Execute(action, connection.Token);
            }

            return response;
        }

        [System.Web.Http.HttpPost, System.Web.Http.HttpPut, System.Web.Http.Route("api/stockcountingwms/changeDefaultWhs")]
        public HttpResponseMessage ChangeDefaultWhs(BusinessItem value)
        {
            HttpResponseMessage responseMessage = new HttpResponseMessage();
            var connection = Connection;

            var whsCode = Convert.ToString(value["WhsCode"]);
            var binAbsEntry = Convert.ToInt32(value["BinAbsEntry"]);
            // Unlike the counting endpoints, this one resolves the bin AbsEntry to its bin code
            // through the connection. It uses an empty string when there is no bin.
            var binCode = binAbsEntry <= 0 ? string.Empty : connection.BinCode((int)binAbsEntry);
            value["WhsCode"] = whsCode;
            value["BinAbsEntry"] = binAbsEntry;
            // AreaInfo shows the bin code if there is one, otherwise the warehouse code.
            value["AreaInfo"] = GetWmsAndBinToDisplayInAreaInfo(whsCode, binCode);
            responseMessage.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return responseMessage;
        }

        [System.Web.Http.HttpPost, System.Web.Http.HttpPut, System.Web.Http.Route("api/stockcountingwms/changeDefaultWhs2")]
        public HttpResponseMessage ChangeDefaultWhs2(BusinessItemPlaceholder value)
        {
            HttpResponseMessage responseMessage = new HttpResponseMessage();
            var connection = Connection;

            // The placeholder must hold at least two items. The first is updated and returned; the
            // second only supplies the new warehouse and bin.
            BusinessItem businessItemToMaintain = value.BusinessItems[0];
            BusinessItem businessItemToUse = value.BusinessItems[1];

            var whsCode = Convert.ToString(businessItemToUse["WhsCode"]);
            var binAbsEntry = Convert.ToInt32(businessItemToUse["BinAbsEntry"]);
            var binCode = binAbsEntry <= 0 ? string.Empty : connection.BinCode((int)binAbsEntry);
            businessItemToMaintain["WhsCode"] = whsCode;
            businessItemToMaintain["BinAbsEntry"] = binAbsEntry;
            // This uses the same area text rule as ChangeDefaultWhs: the bin code if it resolved,
            // otherwise the warehouse.
            businessItemToMaintain["AreaInfo"] = GetWmsAndBinToDisplayInAreaInfo(whsCode, binCode);
            responseMessage.Content = new ObjectContent<BusinessItem>(businessItemToMaintain, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return responseMessage;
        }

        /// <summary>
        /// Picks the text shown as the location. ("01", "01-A-1") gives "01-A-1", ("01", "") gives
        /// "01", and (null, "") gives "".
        /// </summary>
        private string GetWmsAndBinToDisplayInAreaInfo(string whsCode, string binCode)
        {
            return !string.IsNullOrEmpty(binCode) ? binCode : whsCode ?? "";
        }


        [System.Web.Http.HttpPut, System.Web.Http.Route("api/stockcountingwms/{Code}/removenonfromsu", Name = "removenonfromsuwms")]
        public HttpResponseMessage RemoveNonItemFromSU(BusinessItem bi, string Code, bool ignoreQuestion = false)
        {
            HttpResponseMessage responseMessage = new HttpResponseMessage();
            var connection = Connection;

            var suCode = Convert.ToString(bi["SUCode"]);
            var itemCode = Convert.ToString(bi["itemCode"]);
            var whsCode = Convert.ToString(bi["WhsCode"]);
            var binAbsEntry = Convert.ToInt32(bi["BinAbsEntry"]);
            // Here a missing bin becomes an empty string rather than null, and that value is what
            // the delete action receives.
            var binCode = binAbsEntry <= 0 ? string.Empty : binAbsEntry.ToString();
            var type = Convert.ToString(bi["Type"]);

            var IC = InventoryCountingServiceManager.GetInventoryCountingSerivice(Code, connection);

            // Deletion happens only for EDIT requests. Any other Type just echoes the posted item.
            if (type.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase))
            {
                // Deletion takes two steps. The first call returns a confirmation question without
                // deleting anything. The client must call again with ignoreQuestion set to true
                // for the action to run.
                if (!ignoreQuestion)
                {
                    var quetion = string.Format(Translator.Translate("Are you sure to delete item '{0}' from the list?"), itemCode);
                    var no = Translator.Translate("No");
                    var yes = Translator.Translate("Yes");
                    return ResponseTools.GetConfirmationResponse(quetion, yes, no, "");
                }
                // The item is identified by its item code, warehouse, bin and SU together.
                var targetAction = new DeleteNonManagedItemAction(itemCode, whsCode, binCode, suCode);
                IC.Execute(targetAction, connection.Token);
            }

            responseMessage.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return responseMessage;
        }
    }
}
