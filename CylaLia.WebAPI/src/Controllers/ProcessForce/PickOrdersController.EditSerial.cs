/*
 * Pick-order screen endpoints each take the client's business item, reset or fill in header fields
 * that drive the next screen step, and send the same item back as JSON. The item is the only state
 * they touch; warehouse bin status, bin codes and serial settings are read through the base
 * controller's Connection. EditSerial is the busiest step: it finds one child line by its WMS line
 * number and copies that line's batch or serial, bin, quantity and catch weight into the header
 * for editing. The scanner routes hand the item to the return-workflow manager or to
 * ProcessItemWorkflow.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using static CylaLia.Base.Managers.ReturnWorkFlowManager;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Documents;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using Hangfire;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickOrdersController : Base.BaseController
    {
        [HttpPut]
        [Route("api/pickorders/DoAddBatch")]
        public HttpResponseMessage DoAddBatch(BusinessItem bi)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

            string whsCode = bi.Header["WhsCode"];
            int binAbsEntry = bi.Header["BinAbsEntry"];
            // Opening the batch queue starts with an empty batch number and zero quantity, and
            // shows bin selection only when the header warehouse uses bins.
            bi["ShowBatchQueue"] = true;
            bi["DistNumber"] = "";
            bi["Quantity"] = 0.0;
            bi["ShowBinSelection"] = Connection.BinEnabled(whsCode);
            // Quantity was set to zero just above, so bd equals OpenQuantity. A negative value is
            // clamped, so -3 becomes 0 and 5 stays 5.
            double bd = bi["OpenQuantity"] - bi["Quantity"];
            bi["OpenQuantity"] = bd > 0 ? bd : 0;
            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/pickorders/BackFromBatches")]
        public HttpResponseMessage BackFromBatches(BusinessItem bi)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

            string whsCode = bi.Header["WhsCode"];
            bi["ShowBinSelection"] = Connection.BinEnabled(whsCode);
            // Going back from the batch list clears the chosen bin; -1 is the value used for "no
            // bin" across these endpoints.
            bi["BinAbsEntry"] = -1;
            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/pickorders/BackFromQty")]
        public HttpResponseMessage BackFromQty(BusinessItem bi)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            bi["DistNumber"] = string.Empty;
            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/pickorders/EditSerial")]
        public HttpResponseMessage EditSerial(BusinessItem bi, int wmsLineNum = -1, double scannerQty = 0.0)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

            var conn = Connection;
            var transaction = BusinessItemTools.GetTransactionWMS(bi);
            // The first child collection must hold a line whose WMSLineNum equals wmsLineNum,
            // because subbi is dereferenced below without a null check.
            var subbi = ((List<SubBusinessItem>)bi.Childs)[0].Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == wmsLineNum);

            // Lines that carry an SUCode property are refused with status 500 and an empty body,
            // and the item is not returned.
            bool isSU = ((List<BusinessProperty>)subbi.Properties).Exists((BusinessProperty k) => k.Name.EqualsICIC("SUCode"));
            if (isSU)
            {
                var Exception = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                Exception.Content = new StringContent("");
                return Exception;
            }
            string type = "";
            // The header name is matched case-sensitively here. Without a "Type" property, type
            // stays empty and deletion is not allowed.
            if (((List<BusinessProperty>)bi.Header).Where(pr => pr.Name == "Type").Count() > 0)
            {
                type = bi["Type"];
            }
            bi["AllowSave"] = true;
            bi["AllowDelete"] = type.EqualsICIC("SN");
            var itemCode = (string)bi["ItemCode"];
            var whsCode = (string)bi["WhsCode"];
            var distNumber = (string)subbi["DistNumber"];
            // BinAbs takes precedence over BinAbsEntry when the line has both. If neither is
            // present, the result is -1.
            int binAbsEntry = ((List<BusinessProperty>)subbi.Properties).Exists((BusinessProperty k) => k.Name.EqualsICIC("BinAbs"))
                ? subbi.GetValue<int>("BinAbs")
                : subbi.GetValue<int>("BinAbsEntry", -1);
            double quantity = subbi["Quantity"];
            double stockQuantity = 0.0;
            // StockQuantity is 1 only for quantities under 1. For example, 0.5 gives 1, while 1 or
            // 3 gives 0.
            stockQuantity = ((quantity >= 1.0) ? 0 : 1);
            bi["StockQuantity"] = stockQuantity;
            // A bin code is looked up only for a positive bin entry, so -1 and 0 leave BinCode as
            // it was.
            if (binAbsEntry > 0)
            {
                bi["BinCode"] = conn.BinCode(binAbsEntry);
            }
            bi["WMSLineNumChild"] = wmsLineNum;
            bi["DistNumber"] = distNumber;
            bi["BinAbsEntry"] = binAbsEntry;
            bi["Quantity"] = quantity;
            // A missing or zero catch weight becomes 1.0, so the header never carries a zero
            // factor.
            bi["QuantityCatchWeight"] = subbi.GetValue<double>("QuantityCatchWeight", 1.0) != 0 ? subbi.GetValue<double>("QuantityCatchWeight", 1.0) : 1.0;
            // PreviousQuantity keeps the quantity as it was loaded, alongside Quantity, which the
            // edit screen may change.
            bi["PreviousQuantity"] = quantity;
            bi["EditSerQty"] = true;

            // -1 marks a line without SysNumber; the same applies to AbsEntry on the next line.
            bi["SysNumber"] = ((List<BusinessProperty>)subbi.Properties).Exists((BusinessProperty k) => k.Name.EqualsICIC("SysNumber")) ? (object)subbi.Properties["SysNumber"] : -1;
            bi["AbsEntry"] = ((List<BusinessProperty>)subbi.Properties).Exists((BusinessProperty k) => k.Name.EqualsICIC("AbsEntry")) ? (object)subbi.Properties["AbsEntry"] : -1;
            // Serial selection is offered only when the line has no system number and
            // GetManageSerialMethodOnReleaseOnly returns true for the item.
            bi["ShowSerialSelectionBase"] = bi["SysNumber"] == -1 && conn.GetManageSerialMethodOnReleaseOnly(itemCode);

            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        [HttpPost]
        [HttpPut]
        [Route("api/pickorders/scanner/changeItem2Whs")]
        public HttpResponseMessage ChangeItem2Whs(BusinessItemPlaceholder value)
        {
            HttpResponseMessage result = new HttpResponseMessage();
            var connection = Connection;
            // BusinessItems[0] is the document whose first child collection holds the lines.
            // BusinessItems[1] is the item edited on screen, and its LineNum picks the line.
            var bi = value.BusinessItems[0];
            var fromBi = value.BusinessItems[1];

            int lineId = fromBi["LineNum"];
            var subBi = ((List<SubBusinessItem>)bi.Childs)[0].Properties.Where(k => k["LineNum"] == lineId).FirstOrDefault();
            string whsCode = subBi["WhsCode"];

            // The matched line's warehouse and its bin status are copied onto the edited item,
            // which is the only item returned. The response keeps the default status of 200.
            fromBi["WhsCode"] = whsCode;
            fromBi["FromBinEnabled"] = connection.BinEnabled(whsCode);

            result.Content = new ObjectContent<BusinessItem>(fromBi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        [HttpPost]
        [HttpPut]
        [Route("api/pickorders/scanner/updateFromBinEnabled")]
        public HttpResponseMessage UpdateFromBinEnabled(BusinessItem bi)
        {
            HttpResponseMessage result = new HttpResponseMessage();
            var conn = Connection;

            string whsCode = bi["WhsCode"];
            bi["WhsCode"] = whsCode;
            // FromBinEnabled is worked out again from the item's current warehouse, so the
            // client's bin flag matches a warehouse it changed.
            bi["FromBinEnabled"] = conn.BinEnabled(whsCode);

            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/pickorders/scanner/setreturnworkflow")]
        public HttpResponseMessage SetReturnWorkflow(ScannerPlaceholder scannerData)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            var bi = scannerData.BusinessItem;
            // The same object passed to the manager is returned, so only changes the manager makes
            // on that object reach the client.
            Base.Managers.ReturnWorkFlowManager.Manager.SetPFPickOrderScanningReturnWorkflow(Connection, bi);

            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        [HttpPut]
        [Route("api/pickorders/scanner/processworkflow")]
        public HttpResponseMessage ProcessItemWorkflowByScanner(ScannerPlaceholder scannerData, string printerName = "")
        {
            // Only the placeholder and the printer name are passed on; the scanner data's other
            // contents are not used here.
            return ProcessItemWorkflow(scannerData.PlaceHolder, printerName);
        }
    }
}
