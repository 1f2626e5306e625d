/*
 * Two PUT endpoints for pick orders that take a BusinessItem, set flags and values on it, and send
 * it back as JSON with status 200. DoAddNone starts a new line, while EditNone loads an existing
 * child line, picked by its WMS line number, into the header fields for editing. Both read data
 * through the controller's Connection, and EditNone also passes the item's WMS transaction to the
 * warehouse stock lookup.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

using CylaLia.Connection;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI;
using CylaLia.BaseLayer;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.TimeActionFilter;

using CylaLia.Base.Extensions.Warehouse;

using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.Base.Tools;
namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [TimeActionFilter]
    public partial class PickOrdersController : CylaLia.Base.BaseController
    {
        #region public API

        [HttpPut]
        [Route("api/pickorders/DoAddNone")]
        public HttpResponseMessage DoAddNone(BusinessItem bi)
        {
            var resp = new HttpResponseMessage(HttpStatusCode.OK);

            var c = Connection;
            // EditNoneQty false marks an add; EditNone sets it true for an edit.
            bi["EditNoneQty"] = false;
            // Bin selection is shown only when bins are enabled for the source and no default
            // return bin is found for this warehouse and item, which the lookup signals with 0.
            if (bi["FromBinEnabled"] && CylaLia.WebAPI.Tools.ControllerTools.Return.Manager.GetDefaultBinAbsToReturn(c, bi["WhsCode"], bi["ItemCode"]) == 0)
                bi["ShowBinSelection"] = true;

            resp.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;

        }
        [Route("api/pickorders/editnone", Name = "EditNone1")]
        [HttpPut]
        public HttpResponseMessage EditNone(BusinessItem bi, int wmsLineNum = -1, double scannerQty = 0)
        {
            var resp = new HttpResponseMessage(HttpStatusCode.OK);

            var c = Connection;
            var trans = bi.GetTransactionWMS();

            #region Serials
            var subItem = bi.Childs[0].Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == wmsLineNum);
            // A line with an SUCode property is refused with status 500 and an empty body.
            if (subItem.Properties.Exists(k => k.Name.EqualsICIC("SUCode")))
            {
                var errResp = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                errResp.Content = new StringContent("");
                return errResp;
            }
            #endregion
            #region BusinessItems
            string type = "";
            if (bi.Header.Count(pr => pr.Name == "Type") > 0)
                type = bi["Type"];
            bi["AllowSave"] = true;
            // Only items of type SN may be deleted; an absent Type header counts as empty and so
            // gives false.
            bi["AllowDelete"] = type.EqualsICIC("SN");
            #endregion
            double itemQty = 0.0;

            string itemCode = bi["ItemCode"];
            string whsCode = bi["WhsCode"];
            string distNumber = subItem["DistNumber"];
            // A BinAbs property wins over BinAbsEntry; -1 means no bin, so stock is read for the
            // whole warehouse.
            int itemBinAbsEntry = subItem.Properties.Exists(k => k.Name.EqualsICIC("BinAbs")) ? subItem.GetValue<int>("BinAbs") : subItem.GetValue<int>("BinAbsEntry", -1);
            double quant = subItem["Quantity"];

            if (itemBinAbsEntry > 0)
                itemQty = c.ItemOnHandQuantityForBin(itemBinAbsEntry, itemCode);
            else
                itemQty = WarehouseExtensions.ItemOnHandQuantityForWhs(c, trans, itemCode, whsCode);
            if (subItem["Highlighted"].ToString().Equals("false", StringComparison.InvariantCultureIgnoreCase))
            {
                itemQty -= (double)subItem["Quantity"];
            }
            bi["StockQuantity"] = itemQty;
            if (subItem.Properties.Exists(prp => prp.Name.Equals("OpenQuantity", StringComparison.InvariantCultureIgnoreCase)))
            {
                bi["OpenQuantity"] = subItem.Properties["OpenQuantity"];
                // With OpenQuantity present the line quantity is added back, so the example
                // returns to 10.
                bi["StockQuantity"] += quant;
            }

            if (itemBinAbsEntry > 0)
                bi["BinCode"] = c.BinCode(itemBinAbsEntry);

            bi["WMSLineNumChild"] = wmsLineNum;
            bi["DistNumber"] = distNumber;
            bi["BinAbsEntry"] = itemBinAbsEntry;
            bi["Quantity"] = quant;
            // A missing or zero catch weight becomes 1.0.
            bi["QuantityCatchWeight"] = subItem.GetValue<double>("QuantityCatchWeight", 1.0) == 0 ? 1.0 : subItem.GetValue<double>("QuantityCatchWeight", 1.0);
            bi["PreviousQuantity"] = quant;
            bi["EditNoneQty"] = true;

            // SysNumber and AbsEntry default to -1 when the line lacks them.
            bi["SysNumber"] = subItem.Properties.Exists(k => k.Name.EqualsICIC("SysNumber")) ? subItem.Properties["SysNumber"] : -1;
            bi["AbsEntry"] = subItem.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")) ? subItem.Properties["AbsEntry"] : -1;

            // Serial selection is offered only when the line has no SysNumber and the item's
            // serial-management check returns true.
            bi["ShowSerialSelectionBase"] = bi["SysNumber"] == -1 && c.GetManageSerialMethodOnReleaseOnly(itemCode);
            resp.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return resp;
        }

        #endregion
    }

}
