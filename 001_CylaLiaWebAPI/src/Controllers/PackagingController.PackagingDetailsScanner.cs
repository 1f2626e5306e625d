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
            // The placeholder must carry at least two business items; the first supplies the
            // packing lines and the second the header line number and entries.
            BusinessItem businessItem = GetBusinessItemFromSession(scanner.PlaceHolder.BusinessItems[0]);
            BusinessItem businessItem2 = GetBusinessItemFromSession(scanner.PlaceHolder.BusinessItems[1]);
            // Parse must run before the getters below, which read from the decoded scan.
            Decoder.Parse(scanner.ScannerData.RawData);
            string barCode = Decoder.GetItemCodeIdentifier();
            barCode = Connection.GetItemCode(barCode, "");
            string distNumber = Decoder.GetBatch();

            SubBusinessItemContainer containter = businessItem2.Childs[0].Properties.FirstOrDefault(o => (int)o["DocEntry"] == (int)businessItem.Childs[0].Properties[(businessItem2 as BusinessItemBase).Header.GetValue<int>("WMSLineNum")]["DocEntry"] && (int)o["Completed"] != 1);
            // Throws before anything is changed, so a rejected scan leaves every entry untouched.
            if (containter == null || barCode != (string)businessItem.Childs[0].Properties[(businessItem2 as BusinessItemBase).Header.GetValue<int>("WMSLineNum")]["ItemCode"]) throw new Exception("Wrong barcode");
            // Once marked completed, the entry fails the Completed != 1 filter, so a repeated scan
            // moves on to the next open entry or is rejected.
            containter["Completed"] = 1;
            containter["Highlighted"] = "true";
            // Returns the second business item with the updated entry.
            return Content(HttpStatusCode.OK, businessItem2);
        }
        [HttpPut]
        [Route("api/packaging/savefinishedsu")]
        public IHttpActionResult SaveFinishedSUAction(BusinessItemPlaceholder placeholder)
        {
            return SaveFinishedSU(placeholder);
        }
    }
}
