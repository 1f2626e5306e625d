/*
 * Loads goods-receipt lines from a base document and checks, adds and resets lines on a
 * BusinessItem. GetDetailsDocFromAPReserveInvoice reads the open lines of the OPCH document named
 * by the header DocEntry. It replaces the item's children with a single "Items" child holding one
 * row per line, each linked back to its source line. AddNewItem runs several guards before handing
 * the item to the shared GoodsReceiptPO manager, then passes the added line to ActionDoWithLine.
 * BeforeAddNewSubLine clears a sub-line's quantities and fields according to its manage type. Each
 * method returns the item as JSON with status OK, or an error or popup response.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.ProcessForce.API.Tools;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Base.PopUpOptions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.ProcessForce.API;
using CylaLia.Base.Tools;
using CylaLia.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/GoodsReceiptPO/GetDetailsDocFromAPReserveInvoice")]
        public HttpResponseMessage GetDetailsDocFromAPReserveInvoice(BusinessItem value, bool ignoreQuestion = false)
        {
            var conn = Connection;
            // The same DocEntry value is the query key and the BaseDocEntry; Convert.ToInt32
            // throws on a non-numeric string.
            var CompIdAsObject = value.Header["DocEntry"];
            int docEntry = Convert.ToInt32(CompIdAsObject);
            var c = new SubBusinessItem { Id = "Items" };
            var transactionWMS = value.GetTransactionWMS();

            value.Header["BaseDocEntry"] = CompIdAsObject;
            // Existing children are dropped, so the response holds only the "Items" child added
            // after the loop.
            value.Childs.Clear();

            // If the due-date check against today is not OK, its popup message is returned and
            // nothing is loaded; a repeat call with ignoreQuestion set skips the check.
            if (!ignoreQuestion)
            {
                var _docDueDate = conn.ExecuteScalar<DateTime>($"SELECT \"DocDueDate\" FROM \"OPCH\" WHERE \"DocEntry\" = {docEntry}");
                var _result = PopUpAction.Manager.CompareDocDateWithDodayDate(conn, CylaLia.Tools.Documents.TransactionWMS.GOODS_RECEIPT, _docDueDate);
                if (!_result.StatusOK) return _result.MessageReturn;
            }

            string withNoLock = conn.GetWithNoLock();
            // By default only lines with positive open quantity load. With
            // GRPOEnableNegativeQuantityForUnmanagedItem, items managed by neither batch nor
            // serial load with any nonzero open quantity, negative included, while batch or serial
            // items still need a positive one.
            string cond = "AND T1.\"OpenQty\" > 0";
            if (CustomConfiguration.ReadBoolValue("GRPOEnableNegativeQuantityForUnmanagedItem"))
                cond = "AND((T1.\"OpenQty\" <> 0 AND T2.\"ManBtchNum\" <> 'Y' AND T2.\"ManSerNum\" <> 'Y') OR(T1.\"OpenQty\" > 0 AND(T2.\"ManBtchNum\" = 'Y' OR T2.\"ManSerNum\" = 'Y')))";
            // UpQty falls back to OpenQty when U_UpQty is 0 or null, e.g. U_UpQty 0 and OpenQty 5
            // give 5. CatchWeightItem is 'Y' only for flagged, batch-managed items with UgpEntry
            // -1. A null U_CTSRSerialization counts as 'N'.
            var sqlQuery = string.Format($@"
SELECT T0.""CardCode"",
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
       COALESCE(NULLIF(T1.""U_UpQty"", 0), T1.""OpenQty"") AS ""UpQty"",
       T2.""InvntryUom"",
       T0.""U_CTSPWhsCode"",
       T0.""U_CTSPBinCode"",
       T2.""BuyUnitMsr"" AS ""BuyUnitMsr"",
       CASE WHEN T2.""U_CTCatchWeight"" = 'Y' AND ""ManBtchNum"" = 'Y' AND ""UgpEntry"" = -1 THEN 'Y' ELSE 'N' END as ""CatchWeightItem""

FROM ""OPCH"" T0 {withNoLock}
    INNER JOIN ""PCH1"" T1 {withNoLock} ON T0.""DocEntry"" = T1.""DocEntry"" 
    INNER JOIN ""OITM"" T2 {withNoLock} ON T1.""ItemCode"" = T2.""ItemCode"" 
    LEFT JOIN ""OUOM"" iuom {withNoLock} ON iuom.""UomEntry"" = T2.""IUoMEntry""
WHERE T0.""DocEntry"" = {docEntry} 
      AND T2.""PrchseItem"" = 'Y'
      AND COALESCE(T2.""U_CTSRSerialization"", 'N') = 'N'
      {cond}");
            var count = 0;
            var purchaseDeliveryLinesList = Connection.ExecuteList(sqlQuery, ref count);
            // One instance serves every row, so IsBinEnabled is asked through the same object for
            // each line.
            var binEnabledCached = new BinEnabledCached();
            string customerRefNumber = "";
            var counter = 0;
            purchaseDeliveryLinesList.ForEach(row =>
            {
                var m = row.Header;
                // Rows are numbered 1, 2, 3… in query order for Wmslinenum.
                counter++;
                var data = new Dictionary<string, object>();
                data["ShowQtyInGrid"] = 1;
                // These base-link fields go onto the query row itself rather than into data. That
                // way they reach SetDefaultWhsAndBinCodeAfterDocumentLoad, which gets the row list
                // later.
                m["BaseDocentry"] = row.Header["DocEntry"];
                m["BaseDocType"] = 18;
                m["BaseLinenum"] = row.Header["LineNum"];
                // The warehouse comes from the document header column, so every row of one
                // document gets the same value.
                var whsCode = row.Header["U_CTSPWhsCode"];
                bool isBinEnabled = binEnabledCached.IsBinEnabled(conn, whsCode.ToString());
                data["Wmslinenum"] = counter;

                data["CatchWeightItem"] = m["CatchWeightItem"].ToString();
                data["ItemCode"] = m["ItemCode"];
                data["ItemName"] = m["ItemName"];
                data["OpenQty"] = m["OpenQty"];
                data["OpenInvQty"] = m["OpenInvQty"];
                data["UseBaseUn"] = m["UseBaseUn"];
                data["InvntryUom"] = m["InvntryUom"];
                data["Uom"] = m["unitMsr"];
                data["Quantity"] = m["UpQty"];
                data["UoMCode"] = row.Header["BuyUnitMsr"] ?? row.Header["InvntryUom"];
                // Only catch-weight rows get a nonzero value: 1 when UseBaseUn is "N", otherwise
                // OpenInvQty. A non-catch-weight row gets 0.
                data["QuantityCatchWeight"] = row.Header["CatchWeightItem"].ToString().EqualsICIC("Y") ? (row.Header["UseBaseUn"].ToString().EqualsICIC("N") ? 1 : m["OpenInvQty"]) : 0;
                // Uses the same formula as QuantityCatchWeight.
                data["QuantityPortalPiecies"] = row.Header["CatchWeightItem"].ToString().EqualsICIC("Y") ? (row.Header["UseBaseUn"].ToString().EqualsICIC("N") ? 1 : m["OpenInvQty"]) : 0;
                data["ShowEditQty"] = false;
                data["Whscode"] = whsCode;
                // Stored as the string "True" only when the warehouse is bin-enabled and the item
                // is managed by neither batches nor serials.
                data["FromBinRequired"] = (isBinEnabled && !ManageItemBatchesOrSerialsDetails(m["ItemCode"].ToString())).ToString();
                c.Properties.Add(data);
            });

            value.Childs.Add(c);
            value["BaseDocEntry"] = CompIdAsObject;
            value["BaseDocumentType"] = 18;
            // When no lines match, CardCode is null.
            value["CardCode"] = purchaseDeliveryLinesList.FirstOrDefault()?.Header["CardCode"];
            value["CustomerRefNumber"] = customerRefNumber;
            value["DocumentLastBatch"] = "";
            value["HideSupplierRefNo"] = CustomConfiguration.ReadBoolValue("GRPOHideSupplierRefNo");
            value["HideSU"] = CustomConfiguration.ReadBoolValue("GRPOHideSU");
            DocumentsTools.SetTitleInfo(value);
            // The query rows, carrying the base-link fields set in the loop, are used here to
            // assign default warehouse and bin codes.
            SUAreaTools.SetDefaultWhsAndBinCodeAfterDocumentLoad(value, conn, purchaseDeliveryLinesList, Translator, true);
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter()) };
            return result;
        }

        [HttpPut]
        [Route("api/GoodsReceiptPO/AddNewItem")]
        public HttpResponseMessage AddNewItem(BusinessItem value, string itemCode, string whsCode, string scanValueRawData = "", string printerName = "")
        {
            // Delegates to the private overload with no preferred decoder and an empty UoM group.
            return AddNewItem(value, itemCode, whsCode, scanValueRawData, printerName, null);
        }

        private HttpResponseMessage AddNewItem(BusinessItem value, string itemCode, string whsCode, string scanValueRawData = "", string printerName = "", BarcodeDecoder preferredDecoder = null, string uomGroup = "")
        {
            // The manager sets this through its out parameter; it then identifies the added line.
            int wmsLineNum = -1;
            var connection = Connection;
            var isCatchWeight = connection.IsCatchWeightItem(itemCode);

            // EnableArea is read only when the header holds that property (matched
            // case-insensitively); otherwise it is false.
            bool enableArea = value.Header.Any(p => p.Name.Equals("EnableArea", StringComparison.InvariantCultureIgnoreCase)) ? value.Header["EnableArea"] : false;
            var SUDoc = value.WorkflowID.EqualsICIC("SUWIZARDGRPO");

            // A catch-weight item is rejected when areas are enabled or the workflow is the SU
            // wizard.
            if (isCatchWeight && (enableArea || SUDoc))
            {
                return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Translator.Translate($"Adding Catch Weight item to SU is forbidden - ({itemCode})"));
            }

            string itemManageType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, itemCode);
            // In the SU wizard, items whose manage type is "S" are rejected.
            if (value.WorkflowID.EqualsICIC("SUWIZARDGRPO") && itemManageType.EqualsICIC("S"))
            {
                return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Translator.Translate("Cannot select an item managed by Serials"));
            }
            if (value.GetValue<string>("DocumentType", "").EqualsICIC("SU") || value.WorkflowID.EqualsICIC("SUWIZARDGRPO"))
            {
                // With this setting on, an SU document already holding a line in its first child
                // refuses a second item. Childs[0] must exist here.
                if (CustomConfiguration.ReadBoolValue("GRPOPickOnlyOneItemWhenUseSUCreatorFromBaseDocument") && value.Childs[0].Properties.Count > 0)
                    return CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(Translator.Translate("Only one item per SU is allowed"));
            }
            // When a base document type is set, the popup manager can stop the addition and return
            // its own message.
            if (value["BaseDocumentType"] > 0)
            {
                var _result = PopUpAction.Manager.AddingNewItemWhenUsingBaseDocument(connection, CylaLia.Tools.Documents.TransactionWMS.GOODS_RECEIPT, true);
                if (!_result.StatusOK) return _result.MessageReturn;
            }
            value = CylaLia.WebAPI.Tools.ControllerTools.GoodsReceiptPO.Manager.AddNewItem(Request, value, itemCode, whsCode, Connection, out wmsLineNum, uomGroup);
            SubBusinessItemContainer selectedLine = null;
            // The new line is found by matching WMSLineNum against the number the manager
            // returned. If none matches, null is passed on.
            selectedLine = value.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["WMSLineNum"] == wmsLineNum);
            return ActionDoWithLine(value, selectedLine, scanValueRawData, false, printerName, preferredDecoder);
        }

        [HttpPut]
        [Route("api/GoodsReceiptPO/BeforeAddNewSubLine")]
        public HttpResponseMessage BeforeAddNewSubLine(BusinessItem bi)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection;
            // Catch-weight handling applies only when the parent workflow is GOODSRECEIPTPO.
            var isCatchWeight = connection.IsCatchWeightItem(bi.GetValue<string>("ItemCode", "")) && bi.GetValue<string>("ParentWorkflowID", "").EqualsICIC("GOODSRECEIPTPO");
            string uom = bi["UoM"];
            bool upQtyEnabled = false;
            var transactionDocType = bi.GetValue<string>("BaseDocumentType", "");
            // Open quantity is copied into Quantity only when a base document type is set (not
            // empty and not "0") and GRPOAutoPopulateQtyFromBaseDoc is on.
            if (!string.IsNullOrEmpty(transactionDocType) && !transactionDocType.EqualsICIC("0") && CustomConfiguration.ReadBoolValue("GRPOAutoPopulateQtyFromBaseDoc"))
                upQtyEnabled = true;
            // Quantities and user fields are reset before the type-specific branches. A Type other
            // than "BN", "SN" or "None" (compared case-sensitively) keeps only these resets.
            bi["Quantity"] = 0;
            bi["QuantityCatchWeight"] = 0;
            bi["NoOfCreate"] = 0;
            bi["ShowEditQty"] = false;
            bi.UserFields.Clear();
            string itemManageType = bi["Type"];

            if (itemManageType.Equals("BN"))
            {
                if (isCatchWeight)
                {
                    // For a catch-weight batch, a UoM other than the inventory UoM gets Quantity
                    // 1. The inventory UoM instead gets QuantityCatchWeight 1.
                    if (!uom.EqualsICIC(connection.GetInventoryUoM(bi.GetValue<string>("ItemCode", ""))))
                    {
                        bi["Quantity"] = 1;
                    }
                    else
                    {
                        bi["QuantityCatchWeight"] = 1;
                    }
                }
                else
                {
                    // For a non-catch-weight batch item, DistNumber is cleared unless
                    // GRPODoNotClearBatch is set.
                    var doNotClearBatch = CustomConfiguration.ReadBoolValue("GRPODoNotClearBatch");

                    if (!doNotClearBatch)
                        bi["DistNumber"] = "";

                    if (upQtyEnabled) bi["Quantity"] = bi["OpenQuantity"];
                }
                bi["ShowGenLastBatch"] = true;
                // Batch custom fields for goods receipt are cleaned from the line.
                var cfw = new Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(connection, CylaLia.Tools.Documents.TransactionWMS.GOODS_RECEIPT, CustomFieldItemTypeEnum.Batch);
                cfw.Clean(bi);
            }
            else if (itemManageType.Equals("SN"))
            {
                bi["DistNumber"] = "";
                // A serial line always starts at quantity 1, with its serial number cleared and
                // its serial custom fields cleaned.
                bi["Quantity"] = 1;
                var cfw = new Base.WorkflowStepSettings.CustomFieldWorkflow.CustomFieldWorkflowReader(connection, CylaLia.Tools.Documents.TransactionWMS.GOODS_RECEIPT, CustomFieldItemTypeEnum.Serial);
                cfw.Clean(bi);
            }
            else if (itemManageType.Equals("None"))
            {
                // An item with no batch or serial management only gets the optional open-quantity
                // prefill.
                if (upQtyEnabled) bi["Quantity"] = bi["OpenQuantity"];
            }

            result.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return result;
        }

        /// Whether the item is managed by batches or by serial numbers.
        private bool ManageItemBatchesOrSerialsDetails(string itemCode) => Connection.GetManageType(itemCode) != "N";
    }
}
