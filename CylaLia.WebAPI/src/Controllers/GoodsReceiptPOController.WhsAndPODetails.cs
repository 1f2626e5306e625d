/*
 * Serves the goods-receipt-from-purchase-order endpoints that choose warehouses and bins and that
 * load order lines. Each action reads the posted business item or placeholder, where
 * BusinessItems[0] is the document and [1] holds the parameters. It answers with the changed
 * document as JSON or with an error response. Only the default warehouse change uses the BO cache
 * service: it loads the cached document, writes the warehouse and bin, stores the document back
 * and returns a thinned copy. GetDetailsDocFromPO rebuilds the document's single Items child from
 * open purchase order lines read by SQL, after an optional due-date question.
 */
using System.Web.SessionState;
using CylaLia.Base.PopUpOptions;

namespace CylaLia.WebAPI.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using Base;
    using Base.Extensions;
    using Base.Extensions.BusinessItem;
    using Base.Extensions.Warehouse;
    using CylaLia.Base.CustomConfig;
    using CylaLia.Base.Tools;
    using CylaLia.ProcessForce.API;
    using CylaLia.Tools.Documents;
    using CylaLia.WebAPI.Model;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.BusinessItem.Base;
    using CylaLia.WebAPI.Model.Placeholders;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using CylaLia.WebAPI.Tools;
    using static CylaLia.WebAPI.Tools.ControllerTools;
    using Newtonsoft.Json;

    using CylaLia.WMS.API.BOCache;

    using OpenNETCF.IoC;


    [TimeActionFilter]
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        [Route("api/GoodsReceiptPO/changeDefaultWhs")]
        [HttpPost, HttpPut]
        public HttpResponseMessage ChangeDefaultWhs2(BusinessItemPlaceholder value)
        {
            var response = new HttpResponseMessage();
            var conn = this.Connection;

            var boMain = value.BusinessItems[0];
            var cachingService = RootWorkItem.Services.Get<IBOCacheService>();
            // The posted main item is replaced by its cached copy, so the edits below apply to
            // that copy, which UpdateBO later stores.
            boMain = cachingService.GetCachedBO(boMain);
            var boPar = value.BusinessItems[1];

            // A CTSPWhsCode field on the parameter item takes precedence over plain WhsCode; the
            // field name is matched with EqualsICIC.
            string whsCode = boPar.Header.Exists(k => k.Name.EqualsICIC("CTSPWhsCode")) ? boPar["CTSPWhsCode"] : boPar["WhsCode"];
            var binCode = string.Empty;
            var binAbsEntry = 0;
            // A non-empty CTSPBinCode is resolved to its entry within whsCode, and a code that
            // resolves to 0 or less fails the call. Otherwise a BinAbsEntry field is taken as
            // given and its code is looked up. With neither field, binAbsEntry stays 0 and binCode
            // stays empty.
            if (boPar.Header.Exists(k => k.Name.EqualsICIC("CTSPBinCode")) && !string.IsNullOrEmpty(boPar.Header.GetValue<string>("CTSPBinCode")))
            {
                binCode = boPar["CTSPBinCode"];
                binAbsEntry = conn.BinAbsEntry(binCode, whsCode);

                if (!string.IsNullOrEmpty(binCode) && !(binAbsEntry > 0))
                    return ResponseTools.GetErrorResponse(Translator.Translate("Invalid bincode"));
            }
            else if (boPar.Header.Exists(k => k.Name.EqualsICIC("BinAbsEntry")))
            {
                binAbsEntry = boPar["BinAbsEntry"];
                binCode = conn.BinCode(binAbsEntry);
            }

            // Because && binds tighter than ||, this returns no content when whsCode is empty, or
            // when the document already has this warehouse and no bin was chosen. Choosing a bin
            // in the same warehouse still proceeds.
            if (boMain.UserFields.Exists(k => k.Name.EqualsICIC("CTSPWhsCode")) && boMain.UserFields["CTSPWhsCode"] == whsCode && !(binAbsEntry > 0) || string.IsNullOrEmpty(whsCode))
                return ResponseTools.GetNoContentResponse();

            boMain.UserFields["CTSPWhsCode"] = whsCode;
            boMain.UserFields["CTSPBinAbsEntry"] = binAbsEntry;
            boMain.UserFields["CTSPBinCode"] = binCode;
            boMain["WhsCode"] = whsCode;
            // AreaInfo shows the bin code when one is known and the warehouse code otherwise;
            // AreaInfoWhs copies it.
            boMain["AreaInfo"] = string.IsNullOrEmpty(whsCode) ? Translator.Translate("Warehouse not selected") : (!string.IsNullOrEmpty(binCode) ? binCode : whsCode);
            boMain["AreaInfoWhs"] = boMain["AreaInfo"];
            // The full item is saved to the cache before thinning, so only the response carries
            // the reduced copy.
            cachingService.UpdateBO(boMain);
            boMain = cachingService.ThinnerBO(boMain);

            response.Content = new ObjectContent<BusinessItem>(boMain, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [Route("api/GoodsReceiptPO/changelinewhs")]
        [HttpPost, HttpPut]
        public HttpResponseMessage ChangeLineWhs(BusinessItemPlaceholder value)
        {
            var response = new HttpResponseMessage();
            var conn = this.Connection;

            // Unlike the default warehouse change, this edits the posted document directly and
            // does not touch the cache.
            var boMain = value.BusinessItems[0];
            var boPar = value.BusinessItems[1];
            string whsCode = boPar["WhsCode"];
            int wmsLineNum = boPar["WMSLineNum"];

            // The target line is looked up in the first child by its WMSLineNum.
            var subItem = boMain.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == wmsLineNum);
            // A line that already has sub-lines keeps its warehouse, and the request is refused.
            if (subItem.SubLines.Any())
                return ResponseTools.GetErrorResponse(Translator.Translate("Change not allowed"));

            subItem["WhsCode"] = whsCode;
            // The whole document is returned, not just the changed line.
            response.Content = new ObjectContent<BusinessItem>(boMain, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        [Route("api/GoodsReceiptPO/SetBinStatus")]
        [HttpPut]
        public HttpResponseMessage SetBinStatus(BusinessItem value)
        {
            var conn = this.Connection;

            // The bin flag is looked up for the item's WhsCode and written to the header. The item
            // is then serialized with Json.NET instead of a media formatter.
            value.Header["BinEnabled"] = conn.BinEnabled(value.GetValue<string>("WhsCode"));

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(JsonConvert.SerializeObject(value));
            return response;
        }


        [Route("api/GoodsReceiptPO/GetDetailsDocFromPO")]
        [HttpPut]
        public HttpResponseMessage GetDetailsDocFromPO(BusinessItem value, string ordersIds, bool ignoreQuestion = false)
        {
            // Every "-1" is removed before the emptiness test, so an empty string or exactly "-1"
            // is rejected with a 500 and a message.
            if (string.IsNullOrEmpty(ordersIds.Replace("-1", "")))
            {
                return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent(Translator.Translate("Must select at least one order")) };
            }

            var cardCode = "";
            var vendorRefNo = "";
            var errorCode = 0;
            value.Childs.Clear();
            var conn = this.Connection;
            var transactionWMS = value.GetTransactionWMS();

            var c = new SubBusinessItem();

            c.Id = "Items";

            ordersIds = ordersIds.Replace(';', ',');
            // Semicolons are accepted as separators. Each entry is trimmed, and only entries that
            // parse as integers are kept, rebuilt from the parsed value; "12; 15;x" becomes
            // "12,15". This list is spliced into both IN clauses.
            ordersIds = string.Join(",", ordersIds.Split(',').Select(id => int.TryParse(id.Trim(), out var docEntry) ? docEntry.ToString() : null).Where(id => id != null));
            // Unless ignoreQuestion is set, each selected order's due date is compared with today.
            // The first result that is not StatusOK ends the call with its own response, before
            // any line is loaded.
            if (!ignoreQuestion)
            {
                var docListPOR = conn.ExecuteList("SELECT \"DocDueDate\" FROM \"OPOR\" WHERE \"DocEntry\" IN (" + ordersIds + ")", ref errorCode);
                foreach (var porDoc in docListPOR)
                {
                    var dateQuestion = PopUpAction.Manager.CompareDocDateWithDodayDate(conn, default(TransactionWMS), porDoc.Header.GetValue<DateTime>("DocDueDate"));
                    if (!dateQuestion.StatusOK)
                        return dateQuestion.MessageReturn;
                }
            }

            // By default only lines with a positive open quantity are read. With the setting
            // enabled, items that are neither batch- nor serial-managed may also have a negative,
            // non-zero open quantity, while managed items still need a positive one.
            var cWOpenQty = "AND T1.\"OpenQty\" > 0";
            if (this.CustomConfiguration.ReadBoolValue("GRPOEnableNegativeQuantityForUnmanagedItem"))
                cWOpenQty = @"AND((T1.""OpenQty"" <> 0 AND T2.""ManBtchNum"" <> 'Y' AND T2.""ManSerNum"" <> 'Y') OR(T1.""OpenQty"" > 0 AND(T2.""ManBtchNum"" = 'Y' OR T2.""ManSerNum"" = 'Y')))";

            // Items must be purchase items whose U_CTSRSerialization is 'N' or null. UpQty falls
            // back to OpenQty when U_UpQty is 0 or null. CatchWeightItem is 'Y' only for a flagged
            // item with UgpEntry -1, and ManageType gives batch management precedence over serial.
            var cmdText = string.Format(@" 
SELECT 
      T0.""CardCode"", 
      T0.""DocEntry"", 
      T0.""NumAtCard"",
      T1.""LineNum"", 
      T1.""ItemCode"", 
      T2.""ItemName"",
      T1.""OpenQty"", 
      T1.""OpenInvQty"",
      T1.""UseBaseUn"",
      T1.""unitMsr"", 
      T1.""WhsCode"", 
      T2.""InvntryUom"" AS ""InvntryUom1"",
      T2.""BuyUnitMsr"" AS ""BuyUnitMsr"",
      COALESCE(NULLIF(T1.""U_UpQty"", 0), T1.""OpenQty"") AS ""UpQty"", 
      CASE WHEN iuom.""UomEntry"" != -1 THEN iuom.""UomCode"" ELSE '' END AS ""InvntryUom"",
      T0.""U_CTSPWhsCode"",
      T0.""U_CTSPBinCode"",
      CASE WHEN T2.""U_CTCatchWeight"" = 'Y' AND ""UgpEntry"" = -1 THEN 'Y' ELSE 'N' END as ""CatchWeightItem"",
      CASE WHEN T2.""ManBtchNum"" = 'Y' THEN 'B' WHEN T2.""ManSerNum"" = 'Y' THEN 'S' ELSE 'N' END as ""ManageType"",
      T1.""NumPerMsr""
FROM ""OPOR"" T0 
      INNER JOIN ""POR1"" T1 ON T0.""DocEntry"" = T1.""DocEntry"" 
      INNER JOIN ""OITM"" T2 ON T1.""ItemCode"" = T2.""ItemCode"" 
      LEFT JOIN ""OUOM"" iuom ON iuom.""UomEntry"" = T2.""IUoMEntry""
WHERE 
      T0.""DocEntry"" IN (" + ordersIds + @") 
      AND T2.""PrchseItem"" = 'Y'
      AND COALESCE(T2.""U_CTSRSerialization"", 'N') = 'N'
      " + cWOpenQty + @" ");

            List<SimpleBusinessItem> res = conn.ExecuteList(cmdText, ref errorCode);

            // This instance is handed to the shared line builder, so bin-enabled state is reused
            // across all lines.
            var binEnabledCached = new BinEnabledCached();
            var managerExtraFieldSQLInMainListItemOnTransaction = CustomConfigurationManager.GetReader(conn).ReadBoolValue("ManagerExtraFieldSQLInMainListItemOnTransaction");

            var stockTransferSkipSAPAllocationQuantity = CustomConfigurationManager.GetReader(conn).ReadBoolValue("chbStockTransferSkipSAPAllocationQuantity");
            var deliverySkipSAPAllocationQuantity = CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliverySkipSAPAllocationQuantity");
            var hideSUOptions = CustomConfigurationManager.GetReader(conn).ReadBoolValue("HideSUOptions");
            var GRPOUsePurchaseUoMFromBaseDocument = this.CustomConfiguration.ReadBoolValue("GRPOUsePurchaseUoMFromBaseDocument");

            var wmsLineNum = 0;
            // One builder serves every row; its receiptLine is set to a fresh line before each
            // AddLine call.
            var lineBuilder = new ClosedOrderLineBuilder { controller = this, value = value, transactionWMS = transactionWMS, binEnabledCached = binEnabledCached };
            res.ForEach(line =>
            {
                // The first line fixes the supplier (set on the header at once, as the line
                // builder copies the header's CardCode onto each line); any later line whose
                // CardCode differs, ignoring case, aborts the whole receipt. Only the first
                // non-empty NumAtCard is kept as the vendor reference.
                if (string.IsNullOrEmpty(cardCode))
                    value["CardCode"] = cardCode = line.Header["CardCode"];
                else if (!cardCode.Equals(line.Header["CardCode"], StringComparison.InvariantCultureIgnoreCase))
                    throw new Exception(Translator.Translate("Can not create Goods Receipt PO for various Supplier"));
                if (String.IsNullOrEmpty(vendorRefNo))
                    vendorRefNo = line.Header["NumAtCard"];

                SubBusinessItem receiptLine = new SubBusinessItem();
                receiptLine.Id = line["LineNum"].ToString();
                // The line is built from the order row (UoM, Quantity, OpenQuantity, base
                // document line, DisplayQty, ...); OpenQty below is read from the row itself.
                lineBuilder.receiptLine = receiptLine;
                lineBuilder.AddLine(line);

                // The number is taken before the quantity check, so a skipped row still uses one;
                // rows with open quantities 5, 0, 3 get numbers 1, 2, 3, and only 1 and 3 are
                // added.
                receiptLine["WMSLineNum"] = ++wmsLineNum;
                receiptLine["WMSOpenQty"] = line["OpenQty"];
                // A row with a non-positive open quantity ends here and never reaches the Items
                // child, although it has already set cardCode and vendorRefNo.
                if (receiptLine["WMSOpenQty"] <= 0)
                    return;

                receiptLine["SAPExpiredQty"] = line["OpenQty"];

                // The maximum is computed unless the transaction is a delivery with the
                // skip-allocation setting on. When SetMaximumAndOpenQty returns null, the open
                // quantity is used instead; in the skipped case SAPMaxQty is not set at all.
                if (transactionWMS != TransactionWMS.Delivery || (transactionWMS == TransactionWMS.Delivery && !stockTransferSkipSAPAllocationQuantity))
                {
                    var result = CommitedQuantitiesAndReservedTools.SetMaximumAndOpenQty(receiptLine, conn, transactionWMS);

                    if (result != null)
                        receiptLine["SAPMaxQty"] = result;
                    else
                        receiptLine["SAPMaxQty"] = line["OpenQty"];
                }

                // Extra manager fields are filled only when the setting is on, with the line
                // serving as both source and target.
                if (managerExtraFieldSQLInMainListItemOnTransaction)
                {
                    conn.SetManagerExtraFields(receiptLine, receiptLine, (string)receiptLine["ItemCode"], transactionWMS);
                }

                // Hiding SU options marks every loaded line as not managed.
                if (hideSUOptions)
                    receiptLine["IsManaged"] = "N";
                // For example, ItemCode "A100" with ItemName "Bolt" gives "A100 Bolt".
                receiptLine["ItemDescription"] = $"{receiptLine["ItemCode"]} {receiptLine["ItemName"]}";

                c.Properties.Add(receiptLine);
            });

            value.Childs.Add(c);

            // The cleaned, comma-separated order list is stored as the base document reference.
            // cardCode and vendorRefNo are those of the first line (empty when no line is loaded).
            value["BaseDocEntry"] = ordersIds;
            // 22 is the purchase order object type, which matches the OPOR tables read above.
            value["BaseDocumentType"] = 22;
            value["CardCode"] = cardCode;
            value["CustomerRefNumber"] = vendorRefNo;
            value["DocumentLastBatch"] = "";
            value["HideSupplierRefNo"] = this.CustomConfiguration.ReadBoolValue("GRPOHideSupplierRefNo");
            value["HideSU"] = this.CustomConfiguration.ReadBoolValue("GRPOHideSU");

            value.SetTitleInfo();
            // Receives all queried rows, including rows skipped above for a non-positive open
            // quantity.
            SUAreaTools.SetDefaultWhsAndBinCodeAfterDocumentLoad(value, conn, res, this.Translator, true);

            var returnValue = new HttpResponseMessage() { StatusCode = HttpStatusCode.OK };
            returnValue.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return returnValue;
        }
    }
}
