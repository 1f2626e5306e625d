/*
 * Handles a scanner PUT in the storage-unit wizard. It decodes the raw scan to an item code and
 * resolves it through the connection. It then collects the matching lines of the document's first
 * child and passes the document to SelectItemFromBaseDoc, with their line numbers under
 * "WMSLineNum". An unresolved code or no matching line returns "Invalid barcode".
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        [HttpPut]
        [Route("api/su/SUWizard/ScanSelectItemFromBaseDoc")]
        public HttpResponseMessage ScanSelectItemFromBaseDoc(ScannerPlaceholder scannerData)
        {
            var connection = Connection;
            var decoder = Decoder;
            var data = scannerData.BusinessItem;
            decoder.Parse(new string(scannerData.ScannerData.RawData));
            string itemCode = decoder.GetItemCodeIdentifier();
            // The decoded identifier wins; the plain scanner value is used only when decoding
            // yields none.
            if (!string.IsNullOrEmpty(itemCode))
                itemCode = connection.GetItemCode(itemCode, "");
            else
                itemCode = connection.GetItemCode(scannerData.ScannerData.ScannerValue, "");
            if (string.IsNullOrEmpty(itemCode))
                return ResponseTools.GetErrorResponse("Invalid barcode");

            // The item code comparison ignores case.
            var lines = data.Childs[0].Properties.Where(prp => (bool)prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).Select(prp => (object)prp.Properties["WMSLineNum"]);

            if (lines.Count() == 0)
                return ResponseTools.GetErrorResponse("Invalid barcode");
            data["WMSLineNum"] = string.Join(";", lines);
            return SelectItemFromBaseDoc(data);
        }
    }
}
