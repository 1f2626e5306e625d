using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.Http;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;


namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : CylaLia.Base.BaseController
    {
        [HttpGet]
        [HttpPut]
        [Route("api/supickandpack/sudetails", Name = "supiockandpacksudetails")]
        public IHttpActionResult SUDetails(BusinessItem bi, string suCode, string biUid, string parentUid = "", string suAction = "", int parentWMSLineNum = -1)
        {
            var result = StorageUnit.Manager.ProcessSuDetails(Connection, Request, bi, suCode, biUid, parentUid, suAction, parentWMSLineNum, Session);
            return Content(HttpStatusCode.OK, result);
        }

        [HttpPut]
        [Route("api/supickandpack/basedocumentdetails/{docType}", Name = "supickandpackbasedocumentdetails")]
        public IHttpActionResult BaseDocumentDetails([FromBody] BusinessItem value, int docType, [FromUri] string ordersIds)
        {
            // A missing id list is replaced by "0" so the query still has a value inside IN.
            if (string.IsNullOrEmpty(ordersIds))
                ordersIds = "0";
            var transactionWMS = BusinessItemTools.GetTransactionWMS(value);
            // Semicolons are accepted as separators and are turned into commas before splitting;
            // leading and trailing commas are removed.
            ordersIds = ordersIds.Replace(';', ',').Trim(',');
            // Only entries that parse as integers survive, so the list spliced into the IN clause
            // holds numbers alone; "12; 15,x" becomes "12,15". If nothing survives, the next check
            // falls back to "0" so the IN list is never empty.
            ordersIds = string.Join(",", ordersIds.Split(',').Select(id => id.Trim()).Where(id => int.TryParse(id, out _)));
            if (string.IsNullOrEmpty(ordersIds))
                ordersIds = "0";
            int processedDelivery = -4;
            if (docType == 1)
            {
                // Lines are kept when they still have open inventory quantity and the item is both
                // an inventory and a sales item. Lines with TreeType 'S' are kept regardless and
                // flagged as hidden rows.
                string query = string.Format("SELECT T1.\"ItemCode\", T2.\"ItemName\", T1.\"OpenInvQty\", T1.\"WhsCode\", CASE WHEN iuom.\"UomEntry\" != -1 THEN iuom.\"UomCode\" ELSE '' END AS \"InvntryUom\", CASE T1.\"TreeType\" WHEN 'S' Then 'true' ELSE 'false' END AS \"HiddenRow\", T1.\"BaseCard\" AS \"CardCode\", T1.\"DocEntry\" AS \"BaseDocEntry\", T1.\"LineNum\" AS \"BaseDocLineNum\", T1.\"Quantity\" AS \"SAPQty\" FROM \"ORDR\" T0 INNER JOIN \"RDR1\" T1 ON T0.\"DocEntry\" = T1.\"DocEntry\" INNER JOIN \"OITM\" T2 ON T1.\"ItemCode\" = T2.\"ItemCode\" LEFT JOIN \"OUOM\" iuom ON iuom.\"UomEntry\" = T2.\"IUoMEntry\" WHERE T0.\"DocEntry\" IN ({0}) AND ((T1.\"OpenInvQty\" > 0 AND T2.\"InvntItem\" = 'Y' AND T2.\"SellItem\" = 'Y') OR T1.\"TreeType\" = 'S')", ordersIds);
                int errorCode = 0;
                string warehouseCode = value.Header["WhsCode"];
                bool createdRoot = false;
                SubBusinessItem root;
                if (value.Childs != null && value.Childs.Count > 0)
                {
                    root = value.Childs[0];
                    // An existing Items root is reused, and its old lines are dropped first so
                    // lines are not duplicated on reload.
                    root.Properties.Clear();
                }
                else
                {
                    createdRoot = true;
                    root = new SubBusinessItem();
                    root.Id = "Items";
                }

                var conn = Connection;
                var items = Connection.ExecuteList(query, ref errorCode);
                var binEnabledCached = new BinEnabledCached();
                items.ForEach(i =>
                {
                    var parameters = new HelperQueryParameters<LineParameters>
                    {
                        Fn = new LineParametersHelper(conn)
                    };

                    var arguments = new ParameterCollector(new List<BusinessProperty>(i.Header), value);
                    var parameter = parameters.Fn.GetParameters(arguments);

                    var line = CreateSO(conn, value, root, parameters.Fn, parameter);
                });
                // A root built here is attached only after all lines are created, replacing any
                // other children.
                if (createdRoot)
                {
                    value.Childs.Clear();
                    value.Childs.Add(root);
                }

                // Marks the session as based on a sales order.
                value["BaseDocumentType"] = (int)BoObjectTypes.oOrders;
                string wfType = value.Header["BaseDocType"];
                // The document is locked for this client address and user, keyed by workflow type
                // and DocEntry, so parallel edits of the same document are refused.
                SemaphorTools.Manager.ToPassBySemaphorWithValidation(
                    Connection,
                    RequestTools.GetAddressIPv4(Request),
                    RequestTools.GetUserNameWMS(Request),
                    wfType,
                    value.Header.GetValue<int>("DocEntry"));
            }
            else if (docType == 3)
            {
                processedDelivery = -5;
                var transfer = (StockTransfer)Connection.Company.GetBusinessObject(BoObjectTypes.oInventoryTransferRequest);
                transfer.GetByKey(value.Header.GetValue<int>("DocEntry"));
                value.Childs.Clear();

                value["CardCode"] = transfer.CardCode;
                value["WhsCode"] = transfer.FromWarehouse;
                value["ToWhsCode"] = transfer.ToWarehouse;
                value["DefaultToWhsCode"] = transfer.ToWarehouse;
                value["FilterText"] = "";

                var lines = transfer.Lines;
                var root = new SubBusinessItem();
                root.Id = "Items";
                var binEnabledCached = new BinEnabledCached();
                for (int i = 0; i < lines.Count; i++)
                {
                    lines.SetCurrentLine(i);
                    // Fully transferred lines are skipped, but WMSLineNum below still uses the
                    // loop index, so line numbers can have gaps.
                    if (lines.RemainingOpenQuantity == 0)
                        continue;
                    var container = new BusinessProperties
                    {
                        new BusinessProperty { Name = "ItemCode", Value = lines.ItemCode },
                        new BusinessProperty { Name = "ItemName", Value = lines.ItemDescription },
                        new BusinessProperty { Name = "Quantity", Value = 0 },
                        new BusinessProperty { Name = "QuantityBaseUnits", Value = 0 },
                        new BusinessProperty { Name = "OpenQuantity", Value = lines.RemainingOpenInventoryQuantity },
                        new BusinessProperty { Name = "Ordered", Value = lines.RemainingOpenInventoryQuantity },
                    };
                    // Picked quantity starts at zero, so Completed is "1" only when the open
                    // quantity is zero or less.
                    container.Add(new BusinessProperty { Name = "Completed", Value = (container["Quantity"] >= container["OpenQuantity"] ? "1" : "0") });
                    // Shown as picked/open, for example "0/12" for a line with 12 units still
                    // open.
                    container.Add(new BusinessProperty { Name = "DisplayQty", Value = string.Format("{0}/{1}", container["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), container["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)) });
                    container.Add(new BusinessProperty { Name = "WhsCode", Value = lines.FromWarehouseCode });
                    container.Add(new BusinessProperty { Name = "ToWhsCode", Value = lines.WarehouseCode });
                    container.Add(new BusinessProperty { Name = "WMSLineNum", Value = i });
                    container.Add(new BusinessProperty { Name = "BaseDocEntry", Value = value.Header.GetValue<int>("DocEntry") });
                    container.Add(new BusinessProperty { Name = "BaseDocLineNum", Value = lines.LineNum });
                    container.Add(new BusinessProperty { Name = "CardCode", Value = value["CardCode"] });
                    // The target bin comes from the line's U_ToBinCode field only when the
                    // destination warehouse uses bins; otherwise it stays empty.
                    if (Connection.BinEnabled(transfer.ToWarehouse))
                        container.Add(new BusinessProperty { Name = "ToBinCode", Value = lines.UserFields.Fields.Item("U_ToBinCode").Value });
                    else
                        container.Add(new BusinessProperty { Name = "ToBinCode", Value = "" });

                    // Single quotes in the item code are doubled before the code is embedded in
                    // the SQL literal, and a null code becomes an empty string.
                    var uomCode = Connection.ExecuteScalar<string>(string.Format("SELECT \"InvntryUom\" FROM \"OITM\" WHERE \"ItemCode\" = N'{0}'", (lines.ItemCode ?? string.Empty).Replace("'", "''")));
                    container.Add(new BusinessProperty { Name = "UoM", Value = uomCode });
                    var qty = new HelperQty(value, container, Connection, lines.ItemCode);
                    qty.SetQuantityProperty();

                    var sbic = new SubBusinessItemContainer
                    {
                        Properties = container
                    };

                    // Stock status is checked in the source warehouse against the open inventory
                    // quantity.
                    BusinessItemTools.SetStockStatusProperty(sbic, Connection, TransactionWMS.Inbound, lines.ItemCode, lines.FromWarehouseCode, lines.RemainingOpenInventoryQuantity);
                    BusinessItemTools.AddFirstLocationProperty(transactionWMS, sbic, Connection, lines.ItemCode, lines.FromWarehouseCode, binEnabledCached.BinEnabled(Connection, lines.FromWarehouseCode));
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.Inbound, value, sbic, Connection);
                    root.Properties.Add(sbic);
                }
                // The transfer request object is released once all of its lines have been copied.
                transfer.Dispose();

                // Transfer request sessions are flagged to use drafts.
                value.Header["UseDrafts"] = true;
                value.Childs.Add(root);
                string wfType = value.Header["BaseDocType"];
                SemaphorTools.Manager.ToPassBySemaphorWithValidation(
                    Connection,
                    RequestTools.GetAddressIPv4(Request),
                    RequestTools.GetUserNameWMS(Request),
                    wfType,
                    value.Header.GetValue<int>("DocEntry"));
            }
            // Both branches converge here, and this step reads Childs[0], so an Items root must
            // already exist on the document.
            SUPickAndPackTools suPickAndPackTools = new SUPickAndPackTools(Connection);
            // Storage units already on the delivery are attached here for both document types;
            // processedDelivery is -4 for sales orders and -5 for transfer requests, and any other
            // docType keeps -4.
            suPickAndPackTools.LoadSUsToDelivery(value, value.Header.GetValue<int>("DocEntry"), CustomConfiguration.ReadBoolValue("DeliverySUHideScannedOnItemList"), processedDelivery);
            value["SUPickAndPackLoaded"] = true;

            // This pass runs after storage units are attached, so quantities are recomputed with
            // the license plates now on the document and each line's WMSLineNum.
            foreach (var container in value.Childs[0].Properties)
            {
                var helperQty = new HelperQty(value, container.Properties, Connection, container.Properties["ItemCode"], container.GetValue<int>("WMSLineNum"), value.LicensePlates);
                helperQty.SetQuantityProperty();
            }
            var dd = SUPickAndPackTools.GetDisplayData(value);
            // The full document is stored in the session under its workflow id, while the client
            // receives only the display data.
            Session.Set(value.WorkflowID, value);

            return Content(HttpStatusCode.OK, dd);
        }
    }
}
