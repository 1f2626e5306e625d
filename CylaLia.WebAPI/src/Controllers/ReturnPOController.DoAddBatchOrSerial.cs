/*
 * Three PUT endpoints prepare a return PO line before a batch or serial number is added, and check
 * stock once a bin is chosen. DoAddBatch and DoAddSerial clear the distribution number and edit
 * flag on the posted item. When bin management is on and no bin is set, they ask the client to
 * show bin selection. They reject a line from a base document whose open quantity equals its
 * quantity. CheckFromBin reads the posted line and sends batch lines that have a number to
 * SetBatchQty. For untracked items it fills in the on-hand quantity in the chosen bin.
 */
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using SAPbobsCOM;
using CylaLia.Base;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {

        [HttpPut, Route("api/ReturnPO/DoAddBatch")]
        public HttpResponseMessage DoAddBatch(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            bi["ShowBatchQueue"] = true;
            bi["QuantityCatchWeight"] = 1;

            bi["EditBatchQty"] = false;
            // Clearing DistNumber sends the line back with no batch number selected.
            bi["DistNumber"] = "";
            bi["ShowBatchQueue"] = true;


            // BinAbsEntry 0 means a bin-managed item has no bin yet, so the client is told to show
            // bin selection; a nonzero entry leaves the flag as posted.
            if (bi["BinEnabled"] && (bi["BinAbsEntry"] == 0))
                bi["ShowBinSelection"] = true;

            // The thrown exception replaces the OK response, so nothing is returned to the client.
            if (bi["FromBaseDoc"] && (bi["OpenQuantity"] == bi["Quantity"]))
                throw new Exception(Translator.Translate($"This line is already picked"));

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }


        [HttpPut, Route("api/ReturnPO/DoAddSerial")]
        public HttpResponseMessage DoAddSerial(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            bi["EditSerialQty"] = false;
            bi["DistNumber"] = "";

            if (bi["BinEnabled"] && (bi["BinAbsEntry"] == 0))
                bi["ShowBinSelection"] = true;
            if (bi["FromBaseDoc"] && (bi["OpenQuantity"] == bi["Quantity"]))
                throw new Exception(Translator.Translate($"This line is already picked"));

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }


        [HttpPut, Route("api/ReturnPO/CheckFromBin")]
        public HttpResponseMessage CheckFromBin(BusinessItemPlaceholder bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;

            // The placeholder carries the document header at index 0 and the line at index 1.
            BusinessItem header = bi.BusinessItems[0];
            BusinessItem detail = bi.BusinessItems[1];

            string itemCode = detail.Header["ItemCode"];
            string type = detail.Header["Type"];
            string distNumber = detail.Header["DistNumber"];
            int binAbsEntry = detail.Header["BinAbsEntry"];

            // A batch line with a number returns whatever SetBatchQty returns; any other type
            // except "None" comes back unchanged.
            if (type.Equals("BN") && !string.IsNullOrEmpty(distNumber))
                return SetBatchQty(bi);

            if (type.Equals("None"))
                detail.Header["StockQuantity"] = connection.ItemOnHandQuantityForBin(binAbsEntry, itemCode, 1, false);

            response.Content = new ObjectContent<BusinessItem>(detail, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
