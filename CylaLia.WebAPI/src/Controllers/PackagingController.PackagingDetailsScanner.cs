/*
 * Checks a scanned barcode against the current packing line and returns the details item with one
 * matching row marked done; a second PUT endpoint passes its placeholder to SaveFinishedSU. The
 * scanner endpoint expects the placeholder's first business item to be the packing lines and the
 * second the details.
 */
using CylaLia.WMS.API;
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Linq;
using System.Text;
using System.Web.Http;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Net;

using SAPbobsCOM;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : CylaLia.Base.BaseController
    {

        [HttpPut]
        [Route("api/packaging/details/scanner")]
        public IHttpActionResult PackagingDetailsScanner(ScannerPlaceholder scanner, int docEntry = -1)
        {
            BusinessItem packingLinesItem = GetBusinessItemFromSession(scanner.PlaceHolder.BusinessItems[0]);
            BusinessItem detailsItem = GetBusinessItemFromSession(scanner.PlaceHolder.BusinessItems[1]);
            // Parse must run before the Decoder getters are read.
            Decoder.Parse(scanner.ScannerData.RawData);
            string barCode = Decoder.GetItemCodeIdentifier();
            barCode = Connection.GetItemCode(barCode, "");
            string distNumber = Decoder.GetBatch();

            // The header's WMSLineNum picks the packing line; the first details row with that
            // line's DocEntry and Completed not 1 is taken, so repeated scans complete rows one by
            // one.
            SubBusinessItemContainer entry = detailsItem.Childs[0].Properties.FirstOrDefault(o => (int)o["DocEntry"] == (int)packingLinesItem.Childs[0].Properties[(detailsItem as BusinessItemBase).Header.GetValue<int>("WMSLineNum")]["DocEntry"] && (int)o["Completed"] != 1);
            // No open row left and a mismatching item code both throw the same error.
            if (entry == null || barCode != (string)packingLinesItem.Childs[0].Properties[(detailsItem as BusinessItemBase).Header.GetValue<int>("WMSLineNum")]["ItemCode"]) throw new Exception("Wrong barcode");
            entry["Completed"] = 1;
            entry["Highlighted"] = "true";
            return Content(HttpStatusCode.OK, detailsItem);
        }
        [HttpPut]
        [Route("api/packaging/savefinishedsu")]
        public IHttpActionResult SaveFinishedSUAction(BusinessItemPlaceholder placeholder)
        {
            return SaveFinishedSU(placeholder);
        }
    }
}
