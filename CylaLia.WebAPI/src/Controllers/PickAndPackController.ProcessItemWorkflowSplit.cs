/*
 * Passes pick-and-pack line data to ProcessItemWorkflow. The split endpoint reads the second
 * business item in the payload. It uses that item's serial list or catch-weight quantity to decide
 * whether it is a single unit. If not, SplitIntoBoxex breaks it into sub-lines, and the workflow
 * runs once per sub-line, with the item's quantities rewritten before each run. NewSubLineBatch
 * separately builds a sub-line record from a business item and its header.
 */
using CylaLia.Base.Extensions.Http;
using CylaLia.Tools.WMSConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using static CylaLia.Tools.WMSConfiguration.FormattingSapSettings;
using System.Security.Principal;
using CylaLia.WebAPI.Model.Placeholders;
using System.Web.Http.Filters;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        [HttpPut]
        [Route("api/pickandpack/scanner/processworkflow")]
        public HttpResponseMessage ScannerProcessItemWorkflow(ScannerPlaceholder scannerData, string printerName = "")
        {
            // Scanner calls carry no document number, so an empty one is passed on.
            var documentNbr = "";
            return ProcessItemWorkflow(scannerData.PlaceHolder, printerName, documentNbr);
        }

        private SubBusinessItemContainer NewSubLineBatch(WMSConnection conn, BusinessItem from)
        {
            // DisplayQty is multiplied by NumPerMsr only when SalesUoMFromBaseDocument is set, so
            // Quantity 3 with NumPerMsr 12 shows as 36, rounded to the configured quantity
            // precision. Location is the bin code when bins are enabled and the warehouse code
            // otherwise.
            var result = new SubBusinessItemContainer
            {
                { "DistNumber", from["DistNumber"] },
                { "Quantity", from["Quantity"] },
                { "PickQtty", from["Quantity"] },
                { "RelQtty", 0 },
                {"QuantityCatchWeight",(double)from.Header["QuantityCatchWeight"] },
                { "DisplayQty", Math.Round(from["Quantity"] * (from.GetValue("SalesUoMFromBaseDocument", false) ? from["NumPerMsr"] : 1), FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo) },
                { "BinAbs",from.Header.GetValue<int>("BinAbsEntry") },
                { "Location", from.GetValue("BinEnabled", false) ? conn.BinCode(from.Header.GetValue<int>("BinAbsEntry")) : from["WhsCode"] },
                { "DbQty",0d },
                { "LineType","Item" },
                { "InDb",false },
                { "LineId",-1 },
            };
            return result;
        }

        [HttpPut]
        [Route("api/pickandpack/processworkflowsplit")]
        public HttpResponseMessage ProcessItemWorkflowSplit([FromBody] BusinessItemPlaceholder items, string printerName = "")
        {
            var conn = this.Request.GetWMSConnection();
            // The payload must hold at least two business items; only the second one is read and
            // modified here.
            BusinessItem businnesItem = items.BusinessItems[0];
            BusinessItem item = items.BusinessItems[1];

            // DistNumber holds serials separated by ';', so "A;B;C" yields three entries.
            var serials = item.GetValue<string>("DistNumber").Split(';').ToList();
            string type = item["Type"];
            // For type SN both counts come from the serial list, so "A;B;C" gives 3 and 3; other
            // types use Quantity and QuantityCatchWeight.
            double qty = type.EqualsICIC("SN") ? serials.Count : item.GetValue<double>("Quantity");
            double qtty = type.EqualsICIC("SN") ? serials.Count : item.GetValue<double>("QuantityCatchWeight");
            var num = item.GetValue("NumPerMsr",1.0);
            // A count of exactly 1 needs no split and goes straight through the workflow.
            if (qtty.Equals(1))
                return ProcessItemWorkflow(items, printerName);
            else
            {
                var subBusinessItemList = new SubBusinessItemContainer();
                var subInHouseList = new SubBusinessItemContainer();
                SplitIntoBoxex(item, (double)num, qty, subBusinessItemList, subInHouseList, true);
                int param = 0;
                // Each sub-line overwrites the shared item's Quantity and sets QuantityCatchWeight
                // to 1 before a workflow run; only the last run's response is returned.
                foreach (SubBusinessItemContainer item2 in (List<SubBusinessItemContainer>)subBusinessItemList.SubLines)
                {
                    item["Quantity"] = item2["Quantity"];
                    item["QuantityCatchWeight"] = 1.0;
                    if (++param == subBusinessItemList.SubLines.Count)
                        return ProcessItemWorkflow(items, printerName);
                    else
                    {
                        ProcessItemWorkflow(items, printerName);
                        // The items are refreshed between runs, before the next sub-line
                        // overwrites them.
                        this.refreshItemData(items, false);
                    }
                }
                // Reached only when SplitIntoBoxex produced no sub-lines, so the item is processed
                // with its original values.
                return ProcessItemWorkflow(items, printerName);
            }
        }
    }
}
