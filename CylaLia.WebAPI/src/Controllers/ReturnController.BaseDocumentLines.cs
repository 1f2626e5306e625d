/*
 * Builds the item-line list for a return from either a delivery or a return request, and adds a
 * scanned item to a return being edited. Both list endpoints load the source document by its key
 * and copy each line into one "Items" child through AddLineToBusinessItem. They fill each new line
 * with details and extra-field values, replace the incoming item's children, record the base
 * document and let HelperQty set the quantities before sending the result as JSON. The extra-field
 * queries are read once per request and reused for every line. AddNewItem hands the item to the
 * return manager, finds the line it created by WMSLineNum and passes that line to
 * ActionDoWithLine.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Managers;
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.Attributes.Barcoder;
using System.Linq;
using System.Web.Http;
using CylaLia.WebAPI.Tools.Extensions;
using BaseTools = CylaLia.Base.Tools;
using DIBase = CylaLia.BaseLayer.DI;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Lists every line of the delivery given by docEntry, with the full line Quantity as the
        /// starting value, and drops lines whose OpenQuantity ends up as zero.
        /// </summary>
        [HttpPut]
        [Route("api/Return/GetDeliveryItemListLine/{docEntry}")]
        public System.Net.Http.HttpResponseMessage GetDeliveryItemListLine(BusinessItem value, int docEntry)
        {
            var returnValue = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
            WMSConnection connection = this.Connection;
            DIBase.Documents _Document = connection.Company.GetBusinessObject(DIBase.BoObjectTypes.oDeliveryNotes);
            _Document.GetByKey(docEntry);
            DIBase.Document_Lines docLines = _Document.Lines;
            // The customer code is copied onto the incoming item before the loop, and
            // FillLineDetails receives it again for each line.
            value["CardCode"] = _Document.CardCode;
            SubBusinessItem subBusinessItem = new SubBusinessItem();
            subBusinessItem.Id = "Items";
            // Created once, before the loop, and shared by every line's bin check.
            var binEnabledCached = new CylaLia.WebAPI.Tools.ControllerTools.BinEnabledCached();
            bool hasExtraFiledsInMainListItem = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(connection).ReadBoolValue("ManagerExtraFieldSQLInMainListItemOnTransaction");
            var extraFieldReader = new ExtraFieldConfigReader();
            string item = extraFieldReader.GetSQLQueryForTransaction(connection, TransactionWMS.GoodsReceiptPO, 1);//1 for Item 

            // An empty configured query is turned into null, so "" and a missing query reach
            // LoadExtraFieldsValueToLine as the same value.
            if (string.IsNullOrEmpty(item))
            {
                item = null;
            }

            string colPropery = extraFieldReader.GetSQLQueryForTransaction(connection, TransactionWMS.GoodsReceiptPO, 2);//2 for BusinessProperty
            if (string.IsNullOrEmpty(colPropery))
            {
                colPropery = null;
            }
            for (int i = 0; i < docLines.Count; i++)
            {
                docLines.SetCurrentLine(i);
                var itemCode = (string) docLines.ItemCode;
                var itemManagementType = ItemsExtensions.GetManageType(connection, itemCode);
                string returnedWarehouse = docLines.WarehouseCode;
                bool isBinWarehouse = binEnabledCached.BinEnabled(connection, returnedWarehouse);
                // Stays empty unless the PF add-on is installed; only then is U_Revision read from
                // the line's user fields.
                string revision = "";

                if (connection.IsPFInstalled)
                {
                    revision = ((string)docLines.UserFields.Fields.Item("U_Revision").Value);
                }
                AddLineToBusinessItem(subBusinessItem, itemCode, docLines.ItemDescription, returnedWarehouse, isBinWarehouse, docLines.UoMCode, itemManagementType, 0.0, (double) docLines.Quantity, docEntry, (int) docLines.LineNum, revision);
                // Assumes AddLineToBusinessItem appends to Properties, so the last container is
                // the line just added.
                SubBusinessItemContainer subBusinessItemContainer = subBusinessItem.Properties.Last<SubBusinessItemContainer>();
                FillLineDetails(connection, itemCode, docLines, subBusinessItemContainer, _Document.CardCode, itemManagementType, isBinWarehouse);

                // This check reads the container after FillLineDetails has filled it. A zero open
                // quantity removes the line again, and such a line gets no extra-field values.
                if (subBusinessItemContainer.Properties["OpenQuantity"] == 0)
                {
                    subBusinessItem.Properties.Remove(subBusinessItemContainer);
                }
                else
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.GoodsReceiptPO, value, subBusinessItemContainer, connection, null, hasExtraFiledsInMainListItem, item, colPropery);
            }

            // Disposed only after the loop, because docLines belongs to this document object.
            _Document.Dispose();

            // Any children sent by the caller are discarded, so Childs[0] below is always the
            // freshly built Items list.
            value.Childs.Clear();
            value.Childs.Add(subBusinessItem);
            value["BaseDocEntry"] = docEntry;
            // Paired with BaseDocEntry to record which kind of document the lines were copied
            // from.
            value["BaseDocumentType"] = 15;
            // Runs after all lines are built and filtered, once for each remaining container,
            // keyed by its ItemCode.
            foreach (SubBusinessItemContainer _property in value.Childs[0].Properties)
            {
                Model.Helper.HelperQty helperQty = new Model.Helper.HelperQty(value, _property.Properties, connection, _property.Properties["ItemCode"]);
                helperQty.SetQuantityProperty();
            }
 
            returnValue.StatusCode = System.Net.HttpStatusCode.OK;
            returnValue.Content = new System.Net.Http.ObjectContent<BusinessItem>(value, (System.Net.Http.Formatting.MediaTypeFormatter) new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return returnValue;
        }
        /// <summary>
        /// Get all info for Return Document based on Return Request Document. Rows with zero Open Inventory Quantity are skipped.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="docEntry"></param>
        /// <returns>A BusinessItem value object converted to json format</returns>
        [HttpPut]
        [Route("api/Return/GetRequestItemListLine/{docEntry}")]
        public System.Net.Http.HttpResponseMessage GetRequestItemListLine(BusinessItem value, int docEntry)
        {
            var returnValue = new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
            WMSConnection connection = this.Connection;
            DIBase.Documents _Document = connection.Company.GetBusinessObject(DIBase.BoObjectTypes.oReturnRequest);
            _Document.GetByKey(docEntry);
            DIBase.Document_Lines docLines = _Document.Lines;
            value["CardCode"] = _Document.CardCode;

            SubBusinessItem subBusinessItem = new SubBusinessItem();

            // Created once, before the loop, and shared by every line's bin check.
            var binEnabledCached = new CylaLia.WebAPI.Tools.ControllerTools.BinEnabledCached();
            subBusinessItem.Id = "Items";
            bool hasExtraFiledsInMainListItem = CustomConfigurationManager.GetReader(connection).ReadBoolValue("ManagerExtraFieldSQLInMainListItemOnTransaction");
            ExtraFieldConfigReader extraFieldReader = new ExtraFieldConfigReader();
            string item = extraFieldReader.GetSQLQueryForTransaction(connection, TransactionWMS.GoodsReceiptPO, 1);//1 for Item 
            // An empty configured query is turned into null, so "" and a missing query reach
            // LoadExtraFieldsValueToLine as the same value.
            if (string.IsNullOrEmpty(item))
            {
                item = null;
            }

            string colPropery = extraFieldReader.GetSQLQueryForTransaction(connection, TransactionWMS.GoodsReceiptPO, 2);//2 for BusinessProperty
            if (string.IsNullOrEmpty(colPropery))
            {
                colPropery = null;
            }

            for (int i = 0; i < docLines.Count; i++)
            {
                docLines.SetCurrentLine(i);
                // Lines with nothing left to return are skipped before any item or warehouse
                // lookup. For example, a line of 5 that already has 5 returned is never added.
                if (docLines.RemainingOpenInventoryQuantity == 0)
                    continue;
                var itemCode = (string)docLines.ItemCode;
                var itemManagementType = ItemsExtensions.GetManageType(connection, itemCode);
                string returnedWarehouse = docLines.WarehouseCode;
                bool isBinWarehouse = binEnabledCached.BinEnabled(connection, returnedWarehouse);
                // Stays empty unless the PF add-on is installed; only then is U_Revision read from
                // the line's user fields.
                string revision = "";

                if (connection.IsPFInstalled)
                {
                    revision = ((string)docLines.UserFields.Fields.Item("U_Revision").Value);
                }
                // Unlike the delivery path, the starting quantity is the remaining open inventory
                // quantity rather than the full line quantity.
                AddLineToBusinessItem(subBusinessItem, itemCode, docLines.ItemDescription, returnedWarehouse, isBinWarehouse, docLines.UoMCode, itemManagementType, 0.0000, docLines.RemainingOpenInventoryQuantity, docEntry, (int)docLines.LineNum, revision);
                // Assumes AddLineToBusinessItem appends to Properties, so the last container is
                // the line just added.
                SubBusinessItemContainer subBusinessItemContainer = subBusinessItem.Properties.Last<SubBusinessItemContainer>();
                FillLineDetailsFromRequest(connection, docLines, itemCode, docEntry, docLines.LineNum, subBusinessItemContainer);
                // Every line that reaches this point gets extra-field values, because
                // zero-quantity lines were already skipped at the top of the loop.
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.GoodsReceiptPO, value, subBusinessItemContainer, connection, null, hasExtraFiledsInMainListItem, item, colPropery);
            }
            // Disposed only after the loop, because docLines belongs to this document object.
            _Document.Dispose();

            // Any children sent by the caller are discarded, so Childs[0] below is always the
            // freshly built Items list.
            value.Childs.Clear();
            value.Childs.Add(subBusinessItem);
            value["BaseDocEntry"] = docEntry;
            value["BaseDocumentType"] = 234000031;
            // Runs after all lines are built, once for each container, keyed by its ItemCode.
            foreach (SubBusinessItemContainer _property in value.Childs[0].Properties)
            {
                Model.Helper.HelperQty helperQty = new Model.Helper.HelperQty(value, _property.Properties, connection, _property.Properties["ItemCode"]);
                helperQty.SetQuantityProperty();
            }

            // Set only on the request path; the delivery list leaves ShowWarehouses untouched.
            value["ShowWarehouses"] = false;
            returnValue.StatusCode = System.Net.HttpStatusCode.OK;
            returnValue.Content = new System.Net.Http.ObjectContent<BusinessItem>(value, (System.Net.Http.Formatting.MediaTypeFormatter)new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return returnValue;
        }

        [HttpPut]
        [Route("api/Return/AddNewItem")]
        [SupportedScanningSegments("ItemCode", "Quantity")]
        public System.Net.Http.HttpResponseMessage AddNewItem(BusinessItem value, string itemCode, string whsCode, string scanValueRawData = "", string printerName = "", string distNumber = "", string batchSerial = "", bool confirQtyWhenScan = false)
        {
            // The public route passes no preferred barcode decoder; only callers of the private
            // overload can supply one.
            return this.AddNewItem(value, itemCode, whsCode, null, scanValueRawData, printerName, distNumber, batchSerial, confirQtyWhenScan);
        }

        private System.Net.Http.HttpResponseMessage AddNewItem(BusinessItem value, string itemCode, string whsCode, BarcodeDecoder preferredDecoder, string scanValueRawData = "", string printerName = "", string distNumber = "", string batchSerial = "", bool confirQtyWhenScan = false)
        {
            // Placeholder until the manager call below writes the WMS line number it assigned
            // through the out parameter.
            int wmsLineNum = -1;

            // The manager returns the updated item, which replaces value, so the search below runs
            // over the manager's version of the lines.
            value = CylaLia.WebAPI.Tools.ControllerTools.Return.Manager.AddNewItem(Request, value, itemCode, whsCode, this.Connection, out wmsLineNum, this.Session);
            // First throws if no container carries the WMSLineNum reported by the manager, so the
            // manager must add the line to Childs[0].
            SubBusinessItemContainer properties = value.Childs[0].Properties.First(prp => prp.Properties["WMSLineNum"] == wmsLineNum);
            // Overwritten on every call, so with the default argument an empty string replaces any
            // DistNumber already on the line.
            properties["DistNumber"] = distNumber;
            return this.ActionDoWithLine(this.Connection, value, properties, preferredDecoder, scanValueRawData, printerName, confirQtyWhenScan, batchSerial);
        }
    }
}
