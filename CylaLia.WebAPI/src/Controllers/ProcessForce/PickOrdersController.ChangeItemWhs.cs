/*
 * Handles the scanner request that moves a pick-order line to another warehouse, along with
 * helpers for the pick-order screen. ChangeItemWhs finds the matching line in the posted
 * placeholder and resets its warehouse and bin flag. It then rebuilds that line's first-location
 * and stock-status properties and returns the same placeholder as JSON. The private helpers adjust
 * item display flags and turn a line's sub-lines into a bin-data child with default fields filled
 * in.
 */
using CylaLia.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using static CylaLia.WebAPI.Tools.ControllerTools;
using NLog;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Data;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickOrdersController : BaseController
    {
        private void SetVisibleSubstitutesAndSUOptions(BusinessItem parent, bool fromScan, BusinessItem bi)
        {
            // Only items that already carry ShowSubstitute are touched, and a true flag stays true
            // only if the manager reports substitutes; a false flag is left false.
            if (bi.Header.Exists(k => k.Name.EqualsICIC("ShowSubstitute")))
                bi["ShowSubstitute"] = bi["ShowSubstitute"] ? true && Tools.ControllerTools.Common.Manager.HasSubstituties(parent, bi, Connection, TransactionWMS.PickOrders, Request) : bi["ShowSubstitute"];
            // A scanned item always hides the SU options, whatever it had before.
            if (fromScan)
                bi["ShowSUOptions"] = false;
        }



        [System.Web.Http.HttpPost]
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/pickorders/scanner/changeItemWhs")]
        public HttpResponseMessage ChangeItemWhs(BusinessItemPlaceholder value)
        {
            var response = new HttpResponseMessage();
            var conn = Connection;
            // The posted placeholder puts the full document first and the changed line, holding
            // the new WhsCode and LineNum, second.
            var placeholder = value.BusinessItems[0];
            var line = value.BusinessItems[1];
            var transaction = TransactionWMS.PickOrders;

            string Whs = line["WhsCode"];
            int lineId = line["LineNum"];

            var pickList = placeholder.Childs[0].Properties.Where(k => k["LineNum"] == lineId).FirstOrDefault();
            pickList["WhsCode"] = Whs;
            pickList["FromBinEnabled"] = conn.BinEnabled(Whs);
            // FirstLocation is removed before AddFirstLocationProperty runs, so the line ends up
            // with one fresh entry for the new warehouse.
            pickList.Properties.RemoveAll(k => k.Name.EqualsICIC("FirstLocation"));
            BusinessItemTools.AddFirstLocationProperty(transaction, pickList, conn, pickList["ItemCode"], pickList["WhsCode"], pickList["FromBinEnabled"]);
            // Stock status is worked out for the new warehouse against the line's open quantity,
            // counting SU quantity as well.
            BusinessItemTools.SetStockStatusProperty(pickList, conn, transaction, pickList["ItemCode"], pickList["WhsCode"], pickList["OpenQuantity"], includeAlsoSUQty: true);

            response.Content = new ObjectContent<BusinessItem>(placeholder, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }





        #region Private Methods

        private SubBusinessItem GetChildsLine(WMSConnection conn, SubBusinessItemContainer line)
        {
            SubBusinessItem childs = new SubBusinessItem { Id = "BinData" };
            childs.Properties.AddRange(line.SubLines);
            childs.Properties.ForEach(itm =>
            {
                // Highlighted, WMSLineNum, Location and DisplayQty are set only when missing, so
                // values already on a sub-line are kept.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                    itm.Properties["Highlighted"] = false;

                if (!itm.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
                    itm.Properties["WMSLineNum"] = itm.Properties.GetValue<int>("LineId");
                // OpenQuantity is always overwritten with the parent line's remainder; for
                // example, open 10 and quantity 4 gives 6 on every sub-line.
                itm.Properties["OpenQuantity"] = (double)(line["OpenQuantity"] - line["Quantity"]);
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Location")))
                {
                    // A bin allocation is matched by LineId only when every allocation has a
                    // LineId; otherwise the warehouse code is used as the location.
                    if (line.BinAllocations.All(k => k.Properties.Exists(w => w.Name.EqualsICIC("LineId"))) &&
                    line.BinAllocations.Exists(prp => prp.Properties["LineId"] == itm.Properties["LineId"]))
                    {
                        var bin = line.BinAllocations.FirstOrDefault(prp => prp.Properties["LineId"] == itm.Properties["LineId"]);
                        itm.Properties["Location"] = conn.BinCode(bin.GetValue<int>("BinAbsEntry"));
                        itm.Properties["BinAbs"] = bin.GetValue<int>("BinAbsEntry");
                    }
                    else
                    {
                        itm.Properties["Location"] = line.Properties["WhsCode"];
                    }
                }

                // DisplayQty formats the quantity with the configured quantity number format.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("DisplayQty")))
                    itm.Properties["DisplayQty"] = itm["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo);

            });
            return childs;
        }
        #endregion
    }
}
