/*
 * Builds the item list of a purchase return from a base document. One endpoint reads a goods
 * receipt PO (purchase delivery note), the other a goods return request. Each loads the document
 * by key and walks its lines, adding one container per line to a new "Items" sub-item and filling
 * it with details and extra fields. It then makes that sub-item the only child of the incoming
 * BusinessItem, sets quantity properties per container, and, when the header flag AutoLoadSU is
 * true, attaches the SU values linked to the base GRPO. AddNewItem hands a scanned item to the
 * ReturnPO manager and then runs the shared line action on the new line.
 */
using System;
using CylaLia.Base.Managers;
using CylaLia.WMS.API.Queries.Return;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Http;
using CylaLia.BaseLayer;
using CylaLia.BaseLayer.DI;
using CylaLia.Barcode.Decoder;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.Connection;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Net.Http;
using CylaLia.Core2;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools.Extensions;
using System.Net.Http.Formatting;
using CylaLia.Base.CustomConfig;
using CylaLia.Tools.Documents;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        #region Endpoints
        /// <summary>
        /// Returns 200 with the rebuilt BusinessItem as JSON. If every GRPO line ends up with an
        /// OpenQuantity of 0, it returns 500 with a translated "list is empty" message instead.
        /// </summary>
        [HttpPut, Route("api/ReturnPO/GetGRPOItemListLine/{docEntry}")]
        public HttpResponseMessage GetGRPOItemListLine(BusinessItem value, int docEntry)
        {
            HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            WMSConnection connection = Connection;

            // The GRPO is loaded by docEntry, and every later lines.* read walks this one document
            // object.
            Documents doc = connection.Company.GetBusinessObject(BoObjectTypes.oPurchaseDeliveryNotes);
            doc.GetByKey(docEntry);
            Document_Lines lines = doc.Lines;

            value["CardCode"] = doc.CardCode;

            SubBusinessItem items = new SubBusinessItem();
            items.Id = "Items";
            // A new cache is made per request, so the bin check for a warehouse that appears on
            // several lines is only worked out once here.
            Tools.ControllerTools.BinEnabledCached binEnabledCached = new Tools.ControllerTools.BinEnabledCached();
            var useSQL = CustomConfigurationManager.GetReader(connection).ReadBoolValue("ManagerExtraFieldSQLInMainListItemOnTransaction");
            ExtraFieldConfigReader extraFieldConfigReader = new ExtraFieldConfigReader();
            // An empty configured query is turned into null, so the extra field loader gets null
            // rather than an empty string when no query is set.
            string sqlPerItem = extraFieldConfigReader.GetSQLQueryForTransaction(connection, TransactionWMS.tReturn_PurchaseOrders, ExtraFieldLevel.SubBusinessItem);
            if (string.IsNullOrEmpty(sqlPerItem))
                sqlPerItem = null;

            string sqlPerLine = extraFieldConfigReader.GetSQLQueryForTransaction(connection, TransactionWMS.tReturn_PurchaseOrders, ExtraFieldLevel.SubBusinessItemContainer);
            if (string.IsNullOrEmpty(sqlPerLine))
                sqlPerLine = null;

            for (int i = 0; i < lines.Count; i++)
            {
                // SetCurrentLine moves the cursor, so every lines.* value read below belongs to
                // line i.
                lines.SetCurrentLine(i);
                var itemCode = lines.ItemCode;
                string manageBatchSN = connection.GetManageType(itemCode);
                string whsCode = lines.WarehouseCode;
                bool binEnabled = binEnabledCached.BinEnabled(connection, whsCode);

                // The item's inventory UoM is preferred. The line's own UoM code is used only when
                // that lookup gives null or an empty string.
                string uomCode = connection.GetInventoryUoM(itemCode);
                if (string.IsNullOrEmpty(uomCode))
                    uomCode = lines.UoMCode;
                AddLineToBusinessItem(items,
                                      itemCode,
                                      lines.ItemDescription,
                                      whsCode,
                                      binEnabled,
                                      uomCode,
                                      manageBatchSN,
                                      0,
                                      lines.Quantity,
                                      docEntry,
                                      lines.LineNum,
                                      lines.UnitsOfMeasurment);

                // AddLineToBusinessItem has just appended the container, so Last() is the line for
                // this document row.
                var line = items.Properties.Last();
                // The final false here, against true in the return request path, marks that the
                // GRPO is the document being read directly.
                FillLineDetailsFromGRPO(connection, lines, itemCode, docEntry, lines.LineNum, line, manageBatchSN, binEnabled, false);
                // A line is dropped only after FillLineDetailsFromGRPO has set its open quantity,
                // and extra fields are loaded only for lines that are kept. For example, a GRPO
                // with three lines where one reads back an OpenQuantity of 0 yields two
                // containers.
                if (line.Properties["OpenQuantity"] == 0)
                {
                    items.Properties.Remove(line);
                }
                else
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.tReturn_PurchaseOrders, value, line, connection, (BusinessProperties)null, useSQL, sqlPerItem, sqlPerLine);
            }
            // The document is disposed before the empty-list check, so both the error path and the
            // success path release it.
            doc.Dispose();
            if (items.Properties.Count == 0)
            {
                response = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
                response.Content = new StringContent(Translator.Translate("List is empty. Items are not available"));
                return response;
            }
            // Any children the client sent are discarded, so Items becomes Childs[0], which the
            // quantity loop below reads.
            value.Childs.Clear();
            value.Childs.Add(items);
            value["BaseDocEntry"] = docEntry;
            // The object type is stored as its integer value so the base document can be
            // identified later.
            value["BaseDocumentType"] = (int)BoObjectTypes.oPurchaseDeliveryNotes;

            foreach (SubBusinessItemContainer container in value.Childs[0].Properties)
            {
                // Each container gets its own HelperQty, built on the container's properties and
                // its ItemCode.
                HelperQty helperQty = new HelperQty(typeof(HelperQty), value, container.Properties, connection, container.Properties["ItemCode"]);
                helperQty.SetQuantityProperty();
            }
            value["ShowWarehouses"] = false;
            // If the header has no AutoLoadSU property, the value counts as false and GetValue is
            // never called on a missing name.
            bool autoSU = ((BusinessItemBase)value).Header.Exists(prp => prp.Name.Equals("AutoLoadSU")) ? ((BusinessItemBase)value).Header.GetValue<bool>("AutoLoadSU") : false;
            if (autoSU)
            {
                ReturnPOQueries queries = new ReturnPOQueries(IsHana);
                // If the query returns null or an empty list, no SU values are added.
                var suList = queries.GetListOfSUFormBaseDoc(Connection.Token, docEntry);
                if (suList != null && suList.Any())
                {
                    foreach (var su in suList)
                        AddSUFromBaseDocToDocument(value, su);
                }
            }

            // The response was created as OK already, so this only covers the success path again
            // before the content is set.
            response.StatusCode = System.Net.HttpStatusCode.OK;
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Follows the same flow as the GRPO endpoint but reads a goods return request. Lines with
        /// no remaining open inventory quantity are skipped before they are added. The quantity is
        /// the remaining open inventory quantity with the line's own UoM code. There is no
        /// empty-list error, so a request with nothing open returns 200 with an empty Items list.
        /// </summary>
        [HttpPut, Route("api/ReturnPO/GetRequestItemListLine/{docEntry}")]
        public HttpResponseMessage GetRequestItemListLine(BusinessItem value, int docEntry)
        {
            HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            WMSConnection connection = Connection;

            Documents doc = connection.Company.GetBusinessObject(BoObjectTypes.oGoodsReturnRequest);
            doc.GetByKey(docEntry);
            Document_Lines lines = doc.Lines;

            value["CardCode"] = doc.CardCode;

            SubBusinessItem items = new SubBusinessItem();
            Tools.ControllerTools.BinEnabledCached binEnabledCached = new Tools.ControllerTools.BinEnabledCached();
            items.Id = "Items";
            var useSQL = CustomConfigurationManager.GetReader(connection).ReadBoolValue("ManagerExtraFieldSQLInMainListItemOnTransaction");
            ExtraFieldConfigReader extraFieldConfigReader = new ExtraFieldConfigReader();
            string sqlPerItem = extraFieldConfigReader.GetSQLQueryForTransaction(connection, TransactionWMS.tReturn_PurchaseOrders, ExtraFieldLevel.SubBusinessItem);
            if (string.IsNullOrEmpty(sqlPerItem))
                sqlPerItem = null;

            string sqlPerLine = extraFieldConfigReader.GetSQLQueryForTransaction(connection, TransactionWMS.tReturn_PurchaseOrders, ExtraFieldLevel.SubBusinessItemContainer);
            if (string.IsNullOrEmpty(sqlPerLine))
                sqlPerLine = null;

            for (int i = 0; i < lines.Count; i++)
            {
                lines.SetCurrentLine(i);
                // A fully processed request line is never added, so it needs no removal later,
                // unlike in the GRPO path.
                if (lines.RemainingOpenInventoryQuantity == 0)
                    continue;
                var itemCode = lines.ItemCode;
                string manageBatchSN = connection.GetManageType(itemCode);

                var whsCode = lines.WarehouseCode;
                bool binEnabled = binEnabledCached.BinEnabled(connection, whsCode);

                // The base link is read here so that details from the originating GRPO line can be
                // layered on after the request's own details.
                int baseType = lines.BaseType;
                int baseEntry = lines.BaseEntry;

                AddLineToBusinessItem(items,
                                      itemCode,
                                      lines.ItemDescription,
                                      whsCode,
                                      binEnabled,
                                      lines.UoMCode,
                                      manageBatchSN,
                                      0,
                                      lines.RemainingOpenInventoryQuantity,
                                      docEntry,
                                      lines.LineNum,
                                      1);

                var line = items.Properties.Last();
                FillLineDetailsFromRequest(connection, lines, itemCode, docEntry, lines.LineNum, line);
                // GRPO details are added only when the request line was copied from a GRPO, using
                // that GRPO's entry and the request line's BaseLine.
                if (baseEntry > 0 && baseType == (int)BoObjectTypes.oPurchaseDeliveryNotes)
                    FillLineDetailsFromGRPO(connection, lines, itemCode, baseEntry, lines.BaseLine, line, manageBatchSN, binEnabled, true);
                
                // Extra fields are loaded for every line that reaches this point, because skipped
                // lines never get here.
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.tReturn_PurchaseOrders, value, line, connection, (BusinessProperties)null, useSQL, sqlPerItem, sqlPerLine);
            }
            doc.Dispose();
            value.Childs.Clear();
            value.Childs.Add(items);
            value["BaseDocEntry"] = docEntry;
            value["BaseDocumentType"] = (int)BoObjectTypes.oGoodsReturnRequest;

            foreach (SubBusinessItemContainer container in value.Childs[0].Properties)
            {
                HelperQty helperQty = new HelperQty(typeof(HelperQty), value, container.Properties, connection, container.Properties["ItemCode"]);
                helperQty.SetQuantityProperty();
            }
            value["ShowWarehouses"] = false;
            bool autoSU = ((BusinessItemBase)value).Header.Exists(prp => prp.Name.Equals("AutoLoadSU")) ? ((BusinessItemBase)value).Header.GetValue<bool>("AutoLoadSU") : false;
            if (autoSU)
            {
                ReturnPOQueries queries = new ReturnPOQueries(IsHana);

                // SU values are gathered from every GRPO that the request's lines point to, and
                // each GRPO's list is appended in order.
                List<string> lstSu = new List<string>();
                var lstBaseDoc = GetBaseDocInfosFromRRequest(docEntry);
                foreach (SimpleBusinessItem si in lstBaseDoc)
                {
                    // Base entries of any other object type are ignored.
                    if (si.Header.GetValue<int>("BaseType") == (int)BoObjectTypes.oPurchaseDeliveryNotes)
                    {
                        var entryGRPO = si.Header.GetValue<int>("BaseEntry");
                        // A null result from a GRPO adds nothing and does not stop the loop.
                        List<string> sus = queries.GetListOfSUFormBaseDoc(Connection.Token, entryGRPO);
                        if (sus != null)
                            lstSu.AddRange(sus);
                    }
                }
                if (lstSu.Any())
                {
                    foreach (var su in lstSu)
                        AddSUFromBaseDocToDocument(value, su);
                }
            }

            response.StatusCode = System.Net.HttpStatusCode.OK;
            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            return response;
        }



        /// <summary>
        /// Scanning may supply the ItemCode and Quantity segments. The public endpoint passes a
        /// null preferred decoder to the private overload.
        /// </summary>
        [HttpPut, Route("api/ReturnPO/AddNewItem")]
        [SupportedScanningSegmentsAttribute(new[] { "ItemCode", "Quantity" })]
        public HttpResponseMessage AddNewItem(BusinessItem value, string itemCode, string whsCode, string scanValueRawData = "", string printerName = "", string distNumber = "", string batchSerial = "", bool confirQtyWhenScan = false)
        {
            return AddNewItem(value, itemCode, whsCode, null, scanValueRawData, printerName, distNumber, batchSerial, confirQtyWhenScan);
        }

        private HttpResponseMessage AddNewItem(BusinessItem value, string itemCode, string whsCode, BarcodeDecoder preferredDecoder, string scanValueRawData = "", string printerName = "", string distNumber = "", string batchSerial = "", bool confirQtyWhenScan = false)
        {

            // The -1 is only a starting value, because the manager call sets the line number of
            // the container it added through the out parameter.
            int wmsLineNum = -1;
            value = Tools.ControllerTools.ReturnPO.Manager.AddNewItem(this.Request, value, itemCode, whsCode, Connection, out wmsLineNum, Session);
            // First throws InvalidOperationException if no container in Childs[0] carries the
            // returned WMSLineNum.
            SubBusinessItemContainer obj = value.Childs[0].Properties.First(prp => prp.Properties["WMSLineNum"] == wmsLineNum);
            // DistNumber is written onto the line before ActionDoWithLine, so the line action
            // already sees it.
            obj["DistNumber"] = distNumber;
            return ActionDoWithLine(Connection, value, obj, preferredDecoder, scanValueRawData, printerName, confirQtyWhenScan, batchSerial);
        }
        #endregion

    }
}
