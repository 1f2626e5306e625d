/*
 * Sets or adds the quantity of one line on an inventory transfer request sent in the request body,
 * which carries a header item and a detail item. The method finds the header's line whose
 * WMSLineNum matches the detail, creating it through AddNewItem when none matches. It then checks
 * required user fields and checkpoint validation before changing the line. A zero quantity removes
 * the line; otherwise the quantity and its base-unit equivalent are set or summed, and the whole
 * updated header is returned as JSON.
 */
using static CylaLia.Base.UDF.UDFConfigReader;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class InventoryTransferRequestController : BaseController
    {
        [HttpPut]
        [Route("api/InventoryTransferRequest/UpdateLineQty")]
        public HttpResponseMessage UpdateLineQty(BusinessItemPlaceholder items, bool sumQty = false)
        {
            var HttpResponse = new HttpResponseMessage(HttpStatusCode.OK);
            var wmsConnection = Request.GetWMSConnection(true);

            // The placeholder must hold at least two items: index 0 is the header and index 1 the
            // detail.
            var headerItem = items.BusinessItems[0];
            var detailItem = items.BusinessItems[1];

            TransactionWMS transactionWMS = (TransactionWMS)headerItem["TransactionWMS"];

            /// Check stock quantity
            if (detailItem["StockQuantity"] < detailItem["Quantity"] && !(detailItem["Type"] == "None" && !wmsConnection.IsBlockNegativeInventoryBy())) return ResponseTools.GetErrorResponse("Not enough stock quantity");
            /// Check if Header has a line - if not create it
            if (!headerItem.Childs.Any()) headerItem.Childs.Add(new SubBusinessItem());
            // Lines live only in the first child's property list, so the header is given an empty
            // child first when it has none.
            SubBusinessItemContainer lineProperties = headerItem.Childs[0].Properties.FirstOrDefault
                (prp => prp.Properties["WMSLineNum"] == detailItem["WMSLineNum"]);
            if (lineProperties == null)
            {
                // AddNewItem returns the header with the new line added, so the match is searched
                // again on that result.
                headerItem = (Model.BusinessItem.BusinessItem)this.AddNewItem(headerItem, detailItem["ItemCode"], detailItem["UoM"]);
                lineProperties = headerItem.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["WMSLineNum"] == detailItem["WMSLineNum"]);
            }

            // Required user fields are checked for the inventory transfer request type against the
            // target line before any quantity changes.
            Model.Helper.HelperUDF.Manager.CheckRequiredUDF(wmsConnection, (ConfigTransactionType.InventoryTransferRequest), lineProperties, null);

            // The checkpoint type comes from the detail header's Type.
            CheckPointValidationManager.Manager.ExecuteValidation(
                wmsConnection, this.Request, transactionWMS,
                CheckPointValidationManager.Manager.GetCheckPointPickedType(((BusinessItemBase)detailItem).Header["Type"]),
                headerItem, detailItem, lineProperties: lineProperties, udf: lineProperties.UserFields);

            // Validation has already run, so even a removal passes through it.
            if (detailItem["Quantity"] == 0)
            {
                headerItem.Childs[0].Properties.Remove(lineProperties);
            }
            else
            {
                double quantity = detailItem["Quantity"];

                // For example, 3 units at NumPerMsr 12 give 36 base units; fractional results are
                // rounded to QtyPrecision decimals, with halves going away from zero.
                double quantityBaseUoM = Math.Round(quantity * detailItem["NumPerMsr"], FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

                // With sumQty the new amounts add to what the line already holds, so repeated
                // calls accumulate; otherwise they replace it.
                if (sumQty)
                {
                    lineProperties["Quantity"] += quantity;
                    lineProperties["QuantityBaseUnits"] += quantityBaseUoM;
                }
                else
                {
                    lineProperties["Quantity"] = quantity;
                    lineProperties["QuantityBaseUnits"] = quantityBaseUoM;
                }

                lineProperties["Highlighted"] = "";
                lineProperties["WhsCode"] = detailItem["WhsCode"];
                // Builds a label such as the translated "From Whs:" prefix followed by the
                // warehouse code.
                lineProperties["DisplayFromWhs"] = String.Format("{0} {1}", Translator.Translate("From Whs:"), detailItem["WhsCode"]);
            }
            // The full header is returned, so the client receives every line, not only the one
            // changed.
            HttpResponse.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(headerItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return HttpResponse;
        }



    }
}
