/*
 * Two PUT endpoints for goods-receipt lines. RefreshItemData takes a header item and an edited
 * line. It finds the matching line under the header's first child by WMSLineNum and copies that
 * line's quantities onto the edited line. It then rebuilds the edited line's single child and
 * passes it to AddSUStorageInfoForItem before returning the line as JSON.
 * ValidateClickNextNewSubLine throws a translated error while the pending sub-line still holds
 * data for its serial or batch type, and otherwise answers 204 with no body.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.SessionState;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [System.Web.Mvc.SessionState(SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        #region API PUT

        [HttpPut]
        [Route("api/GoodsReceiptPO/RefreshItemData")]
        public HttpResponseMessage RefreshItemData(BusinessItemPlaceholder bItems)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            WMSConnection connection = this.Connection;
            Model.BusinessItem.BusinessItem header = bItems.BusinessItems[0];
            Model.BusinessItem.BusinessItem lines = bItems.BusinessItems[1];
            // Guards the Childs[0] access below; a header without children yields 204 instead of
            // an exception.
            if (!(header.Childs.Any()))
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }

            int WMSLineNum = lines["WMSLineNum"];

            // Only the first child of the header is searched, and a missing match also yields 204.
            SubBusinessItemContainer line = header.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == WMSLineNum);
            if (line == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NoContent);
            }

            lines["Quantity"] = line["Quantity"];
            lines["DisplayQty"] = line["DisplayQty"];
            // Sub-lines without a catch weight count as 0.0, so weights 2.5 and 1.5 give 4.0.
            lines["QuantityCatchWeightSum"] = line.SubLines.Sum(k => k.GetValue("QuantityCatchWeight", 0.0));
            BeforeAddNewSubLine(lines);
            // Clearing first leaves exactly one child, which FirstOrDefault relies on when it is
            // passed on below.
            lines.Childs.Clear();
            lines.Childs.Add(GetChildsLine(connection, line));
            dynamic ItemCode = line["ItemCode"];
            dynamic WhsCode = line["WhsCode"];

            // Checking Exists first makes a line with no BinEnabled property count as not
            // bin-enabled instead of reading a missing key.
            bool isBinEnabled = line.Properties.Exists(k => k.Name.EqualsICIC("BinEnabled")) && line["BinEnabled"];

            Tools.ControllerTools.InventoryTransfer.Manager.AddSUStorageInfoForItem(header, WMSLineNum, ItemCode, WhsCode, lines.Childs.FirstOrDefault(), connection, isBinEnabled);

            response.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(lines, new JsonMediaTypeFormatter());
            return response;
        }


        [HttpPut]
        [Route("api/GoodsReceiptPO/ValidateClickNextNewSubLine")]
        public HttpResponseMessage ValidateClickNextNewSubLine(Model.BusinessItem.BusinessItem value)
        {
            HttpResponseMessage goodResult = new HttpResponseMessage(HttpStatusCode.NoContent);
            string IsSerialOrBatch = value.Header["Type"];
            bool hasDistNumber = !String.IsNullOrEmpty(value["DistNumber"]);
            bool hasQuantity = value.Header["Quantity"] != 0;
            bool hasNoOfCreate = value.Header["NoOfCreate"] > 0;
            if (hasQuantity)
            {
                WMSConnection connection = Request.GetWMSConnection(true);
                string ItemCode = (string)value["ItemCode"];
                bool isCWItem = connection.IsCatchWeightItem(ItemCode);
                // For catch-weight items only the catch-weight quantity decides whether a quantity
                // is present.
                if (isCWItem)
                {
                    hasQuantity = value.Header["QuantityCatchWeight"] != 0;
                }
            }

            // Because && binds tighter than ||, a batch line fails with both a number and a
            // quantity, or with NoOfCreate above zero alone.
            if (IsSerialOrBatch.Equals("BN") && (hasDistNumber && hasQuantity || hasNoOfCreate))
            {
                throw new Exception(Translator.Translate("You must pick last Item"));
            }
            if (IsSerialOrBatch.Equals("SN") && (hasDistNumber || hasNoOfCreate))
            {
                throw new Exception(Translator.Translate("You must pick last Item"));
            }
            if (IsSerialOrBatch.Equals("None") && hasQuantity)
            {
                throw new Exception(Translator.Translate("You must pick last Item"));
            }
            // Any Type other than BN, SN or None always passes.
            return goodResult;
        }


        #endregion
    }
}
