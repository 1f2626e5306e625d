/*
 * Handles a PUT that changes the quantity of one batch sub-line in a pick-and-pack document kept
 * in session under parentUid. The parent line's total moves by the difference between the new and
 * old sub-line quantity. Stock is then checked in one of two ways: against the storage unit the
 * sub-line came from, whose selected quantities are updated, or against batch on-hand stock in the
 * bin or warehouse. Insufficient stock raises an exception; otherwise a zero sub-line is dropped,
 * quantities are recalculated and the updated parent is returned.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : BaseController
    {
        #region Http Methods
        [HttpPut]
        [Route("api/supickandpack/editpartialsulineqty")]
        public IHttpActionResult EditSuPartialLineQty(BusinessItem bi, string parentUid = "")
        {
            BusinessItem parent = Session.Get<BusinessItem>(parentUid);
            var parentLn = parent.Childs[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == bi["WMSLineNum"]);
            var subLine = parentLn.SubLines.FirstOrDefault(sb => sb["LineId"] == bi["LineId"]);
            string batch = subLine.GetValue<string>("DistNumber");
            Double Qty = subLine.GetValue<Double>("Quantity");
            Double HeaderQty = bi.Header.GetValue<Double>("Quantity");
            // Signed difference: a sub-line of 5 edited to 3 gives -2, so the parent line drops by
            // 2 and the storage unit's selected quantities below drop by 2 as well.
            Double NewQty = HeaderQty - Qty;
            bool NoStock = false;
            bool NoBin = false;
            var TWMS = BusinessItemTools.GetTransactionWMS(parent);

            parentLn["Quantity"] += NewQty;
            subLine["Quantity"] = HeaderQty;
            if (subLine.Properties.Count(pr => pr.Name.Equals("OriginalSU", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                var sCode = subLine["OriginalSU"];
                if (parent.LicensePlates.Count(s => s["Code"].Equals(sCode, StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    var sLic = parent.LicensePlates.FirstOrDefault(s => s["Code"].Equals(sCode, StringComparison.InvariantCultureIgnoreCase));
                    SubBusinessItemContainer sLn = sLic.Childs[0].Properties[subLine["OriginalSULn"]];
                    // Stock is short when the storage unit line holds less than the requested
                    // quantity.
                    if (sLn["Quantity"] < HeaderQty) NoStock = true;
                    sLn["SelectedQty"] += NewQty;
                    sLn.SubLines[0]["SelectedQty"] += NewQty;
                    // A storage unit with no line still selected is removed from the document's
                    // license plates.
                    if (sLic.Childs[0].Properties.Count(pr => pr["SelectedQty"] > 0) == 0) parent.LicensePlates.Remove(sLic);
                    // Marks the stock as settled by the storage unit, so the on-hand lookup below
                    // is skipped.
                    NoBin = true;
                }
            }
            if (!NoBin)
            {
                // Bin-managed warehouses are checked at bin level and others at warehouse level;
                // in both cases the batch must have at least the new quantity on hand.
                if (CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinEnabled(Connection, parentLn.GetValue<string>("WhsCode")))
                {
                    NoStock = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BatchOnHandQuantityForBin(Connection, TWMS, batch, parentLn.GetValue<string>("ItemCode"), 0, 1, -1, true, true, -1, "", true) < HeaderQty;
                }
                else
                {
                    NoStock = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BatchOnHandQuantityForWhs( Connection, TWMS, batch, parentLn.GetValue<string>("ItemCode"), parentLn.GetValue<string>("WhsCode"), 1, -1, "") < HeaderQty;
                }
            }
           
            if(NoStock)
            {
                throw new Exception(string.Format(Translator.Translate("Not enough stock quantity for batch: {0}"), batch));
            }
            // Runs only after the stock check passes; a zero quantity removes the sub-line
            // entirely.
            if (HeaderQty == 0) parentLn.SubLines.Remove(subLine);
            // Recomputes the line's quantity properties from the changed sub-lines before the
            // parent is returned.
            HelperQty hq = new HelperQty(parent, parentLn.Properties, Connection, parentLn["ItemCode"], parentLn["WMSLineNum"]);
            hq.SetQuantityProperty();
            return Content(HttpStatusCode.OK, parent);
        }
        #endregion
    }
}
