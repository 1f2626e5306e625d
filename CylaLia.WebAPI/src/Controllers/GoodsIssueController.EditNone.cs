/*
 * Prepares one goods-issue line for editing and returns the enriched business item as JSON. The
 * caller's line is picked from the first child collection by its WMS line number. Stock on hand is
 * then worked out for the line's bin, or for the warehouse when there is no bin. The line's values
 * are copied onto the header fields, which the response carries back. A second endpoint passes
 * new-item requests to the shared goods-issue manager.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base;
using CylaLia.Base.Tools;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using static CylaLia.WebAPI.Tools.ControllerTools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {
        [HttpPut]
        [Route("api/goodsissue/editnone", Name = "EditNone")]
        public HttpResponseMessage EditNone(BusinessItem bi
                                            , int wmsLineNum = -1
                                            , double scannerQty = 0.0d)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            WMSConnection connection = Connection;
            TransactionWMS wms = BusinessItemTools.GetTransactionWMS(bi);

            // FirstOrDefault takes the first row whose WMSLineNum matches; with the default of -1,
            // only a row stored with -1 can match.
            SubBusinessItemContainer container = bi.Childs[0].Properties.Where(l => l.GetValue<int>("WMSLineNum") == wmsLineNum).FirstOrDefault();

            // A line whose DisplayQty is "STU", in any letter case, is rejected with status 500
            // and an empty body before any field is written.
            if (container["DisplayQty"].ToString().Equals("STU", System.StringComparison.InvariantCultureIgnoreCase))
            {
                HttpResponseMessage errorResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                errorResponse.Content = new StringContent("");
                return errorResponse;
            }
            var discountProd = "";
            if (bi.Header.Count(pr => pr.Name == "Type") > 0)
            {
                discountProd = bi["Type"];
            }
            bi["AllowSave"] = true;
            bi["AllowDelete"] = true;
            string ItemCode = bi["ItemCode"];

            string whsCode = bi["WhsCode"];
            // A BinAbs property takes precedence over BinAbsEntry; a missing BinAbsEntry gives -1,
            // which selects the warehouse-level stock query below.
            int BinAbs = container.Properties.Exists(k => k.Name.EqualsICIC("BinAbs")) ? container.GetValue<int>("BinAbs") : container.GetValue<int>("BinAbsEntry", -1);
            double quantity = container["Quantity"];
            double stock = 0.0;
            if (BinAbs > 0)
                stock = WarehouseExtensions.ItemOnHandQuantityForBin(Connection, BinAbs, ItemCode);
            else
                stock = connection.ItemOnHandQuantityForWhs(wms, ItemCode, whsCode);
            // For a non-highlighted line, its own quantity is taken out of stock, so 10 on hand
            // with a quantity of 3 gives 7.
            if (container["Highlighted"].ToString().Equals("false", System.StringComparison.InvariantCultureIgnoreCase))
            {
                stock -= container["Quantity"];

            }
            

            bi["StockQuantity"] = stock;
            // With OpenQuantity present, the open quantity and the line quantity are added back;
            // in the example above, an open quantity of 2 makes 7 + 2 + 3 = 12.
            if (container.Properties.Exists(prp => prp.Name.Equals("OpenQuantity", System.StringComparison.InvariantCultureIgnoreCase)))
            {
                bi["OpenQuantity"] = container.Properties["OpenQuantity"];
                ((BusinessItem)bi)["StockQuantity"] += container["OpenQuantity"] + quantity;
            }
            if (BinAbs > 0)
                bi["BinCode"] = WarehouseExtensions.BinCode(connection,BinAbs);
            bi["WMSLineNumChild"] = wmsLineNum;
            bi["BinAbsEntry"] = BinAbs;
            bi["Quantity"] = quantity;
            // A missing catch weight defaults to 1.0, and a stored 0.0 is also replaced by 1.0.
            bi["QuantityCatchWeight"] = container.GetValue<double>("QuantityCatchWeight", 1.0) != 0.0 ? container.GetValue<double>("QuantityCatchWeight", 1.0) : 1.0;
            bi["PreviousQuantity"] = quantity;
            bi["EditBatchQty"] = true;
            // When SysNumber or AbsEntry is absent, -1 marks it as not set.
            bi["SysNumber"] = container.Properties.Exists(k => k.Name.EqualsICIC("SysNumber"))  ? container.Properties["SysNumber"] : -1;
            bi["AbsEntry"] = container.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")) ? container.Properties["AbsEntry"] : -1;
            // Serial selection is offered only when no serial number is set and the item manages
            // serials on release only.
            bi["ShowSerialSelectionBase"] = bi["SysNumber"] == -1 && connection.GetManageSerialMethodOnReleaseOnly(ItemCode);


            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut]
        [Route("api/goodsissue/addnewitem")]        
        public BusinessItem addnewitem([FromBody]  BusinessItem value, [FromUri] string itemCode, [FromUri]  string whsCode)
        {
            // The manager's line number output is received here but not returned; only the
            // business item goes back to the caller.
            int LineNum;
            return CylaLia.WebAPI.Tools.ControllerTools.GoodsIssue.Manager.AddNewItem(Request, value, itemCode, whsCode, Connection, out LineNum, Session);
        }
    }
}
