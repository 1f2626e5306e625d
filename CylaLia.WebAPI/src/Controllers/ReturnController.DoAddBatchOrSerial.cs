/*
 * Two PUT endpoints prepare a posted return line for entering a batch or a serial number. Each
 * sets client flags on the item, checks for a default return bin when bins are enabled, rejects a
 * base-document line whose open quantity equals its quantity, and sends the changed item back as
 * JSON.
 */
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using CylaLia.WebAPI.Model.TimeActionFilter;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {

        [HttpPut]
        [Route("api/Return/DoAddBatch")]
        public HttpResponseMessage DoAddBatch(BusinessItem bi)
        {

            var response = new HttpResponseMessage(HttpStatusCode.OK);

            WMSConnection wmsConnection = Connection;
            bi["ShowBatchQueue"] = true;
            bi["QuantityCatchWeight"] = 1;
            bi["EditBatchQty"] = false;
            bi["DistNumber"] = "";
            bi["ShowBatchQueue"] = true;
            // A lookup result of 0 turns on bin selection; with any other result the posted flag
            // stays as it was.
            if (bi["BinEnabled"] && Return.Manager.GetDefaultBinAbsToReturn(wmsConnection, bi["WhsCode"], bi["ItemCode"]) == 0)
                bi["ShowBinSelection"] = true;

            // Only lines from a base document are checked: OpenQuantity 5 with Quantity 5 throws,
            // while 5 with 3 passes. The exception ends the request before any response content is
            // built.
            if (bi["FromBaseDoc"] && (bi["OpenQuantity"] == bi["Quantity"]))
                throw new Exception(Translator.Translate(string.Format("This line is already picked")));

            response.Content = new ObjectContent<BusinessItem>(
                bi,
                new System.Net.Http.Formatting.JsonMediaTypeFormatter()
                );

            return response;
        }

        [HttpPut]
        [Route("api/Return/DoAddSerial")]
        public HttpResponseMessage DoAddSerial(BusinessItem bi)
        {

            var response = new HttpResponseMessage(HttpStatusCode.OK);

            WMSConnection wmsConnection = Connection;
            // Unlike the batch path, this sets no catch-weight quantity and no batch-queue flag.
            bi["EditSerialQty"] = false;
            bi["DistNumber"] = "";
            if (bi["BinEnabled"] && Return.Manager.GetDefaultBinAbsToReturn(wmsConnection, bi["WhsCode"], bi["ItemCode"]) == 0)
                bi["ShowBinSelection"] = true;

            if (bi["FromBaseDoc"] && (bi["OpenQuantity"] == bi["Quantity"]))
                throw new Exception(Translator.Translate(string.Format("This line is already picked")));

            response.Content = new ObjectContent<BusinessItem>(
                bi,
                new System.Net.Http.Formatting.JsonMediaTypeFormatter()
                );

            return response;
        }
    }
}
