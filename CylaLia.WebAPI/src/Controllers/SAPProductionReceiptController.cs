/*
 * Serves the production-receipt endpoints of the warehouse client. GetDetailsFromProductionOrder
 * reads one production order and turns each result row into an item line. Each line gets open
 * quantity, strike-through and colour flags, and a synthetic WMSLineNum. The Workflow actions use
 * that number to find the chosen line and copy its values into the header defaults of a
 * business-object template loaded from XML. They then bind the template to a workflow definition
 * and return it as JSON, feeding in a raw scan if one was sent. BeforeAddNewSubLine resets a
 * sub-line's quantity, bin and batch or serial fields before the next entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Mvc;
using System.Xml;
using System.Xml.Serialization;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Base.UDF;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Base.WorkflowStepSettings.Extensions.BusinessItem;
using CylaLia.Base.WorkflowStepSettings.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.Resolver;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Tools.Extensions;
using BO = CylaLia.WebAPI.Model.BO;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class SAPProductionReceiptController : Base.BaseController
    {
        #region Actions

        #region PUT
        /// <summary>
        /// Public entry point for both GET and PUT; it forwards to the private overload with no
        /// preferred barcode decoder.
        /// </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/SAPProductionReceipt/Workflow/{id}")]
        public HttpResponseMessage Workflow(BusinessItem value, string id, int wmsLineNum = -1, string scanValueRawData = "")
        {
            return Workflow(value, id, null, wmsLineNum, scanValueRawData);
        }

        /// <summary>
        /// Builds and returns the workflow for id; the template and workflow paths are set only
        /// when id is "SAPProductionReceiptItem", ignoring case.
        /// </summary>
        private HttpResponseMessage Workflow(BusinessItem value, string id, BarcodeDecoder preferredDecoder, int wmsLineNum = -1, string scanValueRawData = "")
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Connection;
            var wf = new Workflow();
            BO.BusinessObject bo;
            string wfPath = "";
            string boPath = "";
            // Keys here are matched case-insensitively to header property names of the template,
            // and keys with no matching property are dropped.
            Dictionary<string, object> ParentValues = new Dictionary<string, object>();

            ParentValues["TransactionWMS"] = TransactionWMS.SAPProductionReceipt;

            // Default child; for the item id it is replaced by GetChildsLine, whose result may be
            // null and is checked before use.
            SubBusinessItem c = new SubBusinessItem { Id = "BinData" };
            if (id.Equals("SAPProductionReceiptItem",
                StringComparison.InvariantCultureIgnoreCase))
            {
                wfPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder((CylaLia.Tools.Documents.Enums.WorkflowFolder.Standard),(CylaLia.Tools.Documents.Enums.WorkFlowType.Standard)),
                    @"SAPProductionReceipt\SAPProductionReceiptItem.xml");
                boPath = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetBusinessObjectsFolder(),
                    @"SAPProductionReceipt\BOSAPProductionReceiptItem.xml");

                // wmsLineNum must equal one of the numbers built in GetDetailsFromProductionOrder,
                // since this is the only way the chosen order line is located.
                var subitem = value.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == wmsLineNum);
                string uom = subitem["UoM"];
                string itemCode = subitem["ItemCode"];
                string itemName = subitem["ItemName"];
                string whsCode = subitem["WhsCode"];
                string managementType = subitem["ManageType"];
                string displayQty = subitem["DisplayQty"];
                double quantity = subitem["Quantity"];
                double openQty = subitem["OpenQuantity"];
                bool binEnabled = WarehouseExtensions.BinEnabled(conn, whsCode);

                // The header's DefaultBinCode is used only if the header has that property and the
                // bin belongs to the line's warehouse; otherwise the bin stays empty.
                string binCode = value.Header.Exists(prp => prp.Name.Equals("DefaultBinCode")) && WarehouseExtensions.BinCodeBelongWhs(conn, value.Header.GetValue<string>("DefaultBinCode"), whsCode) ? value.Header.GetValue<string>("DefaultBinCode") : "";


                // Same configuration key that greys out fully received lines in
                // GetDetailsFromProductionOrder; here it stops the line from being opened at all.
                if (openQty == 0 && CustomConfiguration.ReadBoolValue("ProductionReceiptDoNotAllowQtyMoreThanOnOrder"))
                {
                    throw new Exception(Translator.Translate("Cannot receipt more than planned"));
                }

                ParentValues["ItemCode"] = itemCode;
                ParentValues["ItemName"] = itemName;
                ParentValues["WhsCode"] = whsCode;
                ParentValues["BinEnabled"] = binEnabled;
                ParentValues["BinCode"] = binCode;
                ParentValues["DefaultBinCode"] = binCode;
                // Bin selection is offered only when the warehouse uses bins and the calling
                // workflow is the receipt workflow itself.
                ParentValues["ShowBinSelection"] = (binEnabled && value.WorkflowID.Equals("SAPProductionReceipt", StringComparison.InvariantCultureIgnoreCase));
                // Starts at 0; the serial branch below sets it to 1.
                ParentValues["Quantity"] = 0;
                ParentValues["OpenQuantity"] = openQty;
                ParentValues["DisplayQty"] = displayQty;
                ParentValues["UoM"] = uom;
                ParentValues["WMSLineNum"] = wmsLineNum;
                ParentValues["ParentWorkflowID"] = value.WorkflowID;
                ParentValues["ShowStorageInfo"] = true;
                ParentValues["ShowUDF"] = Base.UDF.UDFConfigReader.ShowUDFButton(conn, Base.UDF.UDFConfigReader.ConfigTransactionType.SAPProductionReceipt_Line);

                ReturnWorkFlowManager.Manager.SetReturnWorkflowSteps(conn, ParentValues, "SAPProductionReceiptSelectWorkflowItemDetailsReturn");

                Base.WorkflowStepSettings.WorkflowStepSettings.Manager.SetOptionBlockManualQty(conn, ParentValues, value, this.Request);
                // Management type B leads to batch handling, S to serial handling and N to no
                // tracking; any other value leaves Type unset.
                if (managementType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    ParentValues["Type"] = "BN";
                    ParentValues["ShowUDFBatch"] =
                        UDFConfigReader.ShowUDFButton(conn,
                            UDFConfigReader.ConfigTransactionType.SAPProductionReceipt_Batch);
                    ParentValues["ShowGenLastBatch"] = true;

                    ParentValues["ShowBtnAutoCreation"] = true;

                    // Catch-weight batch items also get their inventory unit of measure and a
                    // catch-weight quantity of 1.
                    var catchWeight = ItemsExtensions.IsCatchWeightItem(conn, itemCode);
                    if (catchWeight)
                    {
                        ParentValues["UoMCatchWeight"] = ItemsExtensions.GetCatchWeightInventoryUoM(conn, itemCode);
                        ParentValues["QuantityCatchWeight"] = 1;
                    }
                }
                else if (managementType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    ParentValues["Type"] = "SN";
                    ParentValues["ShowUDFSerial"] = UDFConfigReader.ShowUDFButton(conn, UDFConfigReader.ConfigTransactionType.SAPProductionReceipt_Serial);
                    ParentValues["Quantity"] = 1;

                    ParentValues["ShowBtnAutoCreation"] = true;
                }
                else
                {
                    if (managementType.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                    {
                        ParentValues["Type"] = "None";
                        // Untracked items use the item code as their DistNumber.
                        ParentValues["DistNumber"] = itemCode;
                    }
                }

                c = GetChildsLine(conn, subitem);
            }

            // The template is read fresh on each call, so the defaults written below affect only
            // this response.
            using (var boReader = XmlReader.Create(boPath))
            { bo = serializerBusinessobject.Deserialize(boReader) as BO.BusinessObject; }
            if (ParentValues.Count > 0)
            {
                foreach (var item in ParentValues)
                {
                    var prp = bo.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                    if (prp != null)
                        prp.DefaultValue = item.Value;
                }
            }

            // The workflow definition is bound to a new business item built from the seeded
            // template, with the child line attached when present.
            using (var r = XmlReader.Create(wfPath))
            {
                wf = (Workflow)serializerWorkflow.Deserialize(r);
                var bi = new BusinessItem(bo);
                if (c != null)
                    bi.Childs.Add(c);
                wf.DataBinding.Object = bi;
            }

            if (id.Equals("SAPProductionReceiptItem", StringComparison.InvariantCultureIgnoreCase))
            {
                var wfBuilder = new WorkflowBuilder(wf, TransactionWMS.SAPProductionReceipt, conn);
                wfBuilder.Execute();
                // The route text must appear after the start of the absolute URI; an absolute URI
                // begins with its scheme, so a match is never at position 0.
                if (Request.RequestUri.AbsoluteUri.IndexOf("api/SAPProductionReceipt/Workflow", StringComparison.InvariantCultureIgnoreCase) > 0)
                {
                    wf.DataBinding.Object.Header["ShowStorageInfo"] = false;
                    // With a raw scan, the incoming item and the new workflow's item are passed
                    // together in "AddNew" mode, with the preferred decoder (null from the public
                    // action).
                    if (!string.IsNullOrEmpty(scanValueRawData))
                    {
                        var placeHolder = new BusinessItemPlaceholder();
                        placeHolder.BusinessItems.Add(value);
                        placeHolder.BusinessItems.Add(wf.DataBinding.Object);
                        ScannnerStorageInfo(new ScannerPlaceholder
                        {
                            PlaceHolder = placeHolder,
                            ScannerData = new ScannerData
                            {
                                RawData = scanValueRawData.ToCharArray()
                            }
                        }, preferredDecoder, "AddNew");
                    }
                }
            }

            // Translation runs last so that labels added by the builder and the scan handling are
            // translated too.
            WorkflowTranslator.TranslateWorkflow(wf, Translator);
            response.Content = new ObjectContent<Workflow>(wf, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/SAPProductionReceipt/GetDetailsFromProductionOrder")]
        public HttpResponseMessage GetDetailsFromProductionOrder(BusinessItem value)
        {
            var ret = new HttpResponseMessage()
            {
                StatusCode = System.Net.HttpStatusCode.OK
            };
            var conn = Connection;
            var c = new SubBusinessItem { Id = "Items" };
            TransactionWMS transactionWMS = BusinessItemTools.GetTransactionWMS(value);
            string receiptedString = Translator.Translate("Receipted");
            int orderDocEntry;
            // A DocEntry that does not parse leaves 0, and 0 is then used in the query.
            int.TryParse(Convert.ToString(value.Header["DocEntry"]), out orderDocEntry);
            // Returns the order's product item with planned, completed and open quantities, the
            // unit of measure, the warehouse and the card code.
            string query = $@"
SELECT 
T0.""ItemCode"", 
T2.""ItemName"", 
T0.""PlannedQty"", 
T0.""DocEntry"", 
(T0.""PlannedQty"" - T0.""CmpltQty"") AS ""OpenQty"", 
T2.""InvntryUom"" AS ""UoM"", 
T0.""Warehouse"" AS ""WhsCode"", 
T0.""CardCode"", 
T0.""CmpltQty"" AS ""ReceiptedQty"", 
T0.""DocEntry""  
FROM ""OWOR"" T0 
    INNER JOIN ""OITM"" T2 ON T0.""ItemCode"" = T2.""ItemCode"" 
WHERE T0.""DocEntry"" = {orderDocEntry} ";
            var rc = 0;
            List<SimpleBusinessItem> result = conn.ExecuteList(query, ref rc);

            // One cache is shared across all rows, so a warehouse's bin setting is looked up
            // through the same instance for every line.
            var binEnabledCached = new BinEnabledCached();
            int counter = 0;
            result.ForEach(b =>
            {
                var item = new SubBusinessItemContainer(transactionWMS) { Id = "Item" };
                var ins = new SubBusinessItemContainer(transactionWMS) { Id = "Instance" };
                item["ParameterCol"] = "Orders";
                item["ParameterRow"] = item["DocEntry"];
                item["AppStrikThrough"] = false;

                item.SetValue("ItemCode", b, typeof(string));
                item.SetValue("ItemName", b, typeof(string));
                item.SetValue("PlannedQty", b, typeof(double));
                item.SetValue("DocEntry", b, typeof(int));
                item.SetValue("OpenQty", b, typeof(double));
                item.SetValue("UoM", b, typeof(string));
                item.SetValue("WhsCode", b, typeof(string));
                item.SetValue("CardCode", b, typeof(string));
                item.SetValue("ReceiptedQty", b, typeof(double));

                ins.Properties.Add(item);
                // The stock-transfer type is derived from the line wrapped in an instance
                // container; Unknown marks the line as struck through.
                var transaction = WarehouseExtensions.GetStockTransferType(ins);
                var receiptedQty = item.GetValue<double>("ReceiptedQty");
                // Nothing is taken on the line yet; open is planned minus received, floored at zero.
                item["Quantity"] = 0;
                item["OpenQuantity"] = Math.Max(item.GetValue<double>("PlannedQty") - receiptedQty, 0);

                // A line is struck through as soon as anything has been received, not only when it
                // is complete.
                item.SetValue("AppStrikThrough", transaction.Equals(StockTransferTypeEnum.Unknown) || receiptedQty != 0);

                // Example: counter 0, item A, 2 received of 10 planned in pcs gives "0 - A (2 pcs
                // - Receipted 8)"; the last figure is planned minus received and is not floored.
                item["DisplayQty"] = string.Format("{0} - {1} ({2} {3} - {4} {5})", counter, item["ItemCode"],
                    receiptedQty, item["UoM"],
                    receiptedString, item["PlannedQty"] - receiptedQty);

                // Example: DocEntry 57, PlannedQty 10 and counter 0 give 10,000,057; counter is
                // incremented after use, so later rows of the same order differ by position. The
                // product stays within int range only while PlannedQty is at most 2147.
                item.SetValue("WMSLineNum",
                    item.GetValue<int>("DocEntry") + 1000000 * item.GetValue<int>("PlannedQty") + counter++, typeof(int));

                BinEnabledCached binCached = binEnabledCached;
                item.SetManageType(conn, new CompoundStoringMethodConfigReader(conn, transactionWMS));
                item["BinEnabled"] = binCached.IsBinEnabled(conn, item["WhsCode"]);
                // The default bin is resolved from the warehouse alone, with no extra parameters.
                item["BinCode"] = BinCodeResolver.Resolve(conn, (string)item["WhsCode"], (Hashtable)null);

                // Tests the raw OpenQty from the query rather than the floored OpenQuantity; a
                // zero value with the configuration key set greys the line and appends the
                // warning.
                if (b["OpenQty"] == 0 &&
                    CustomConfiguration.ReadBoolValue("ProductionReceiptDoNotAllowQtyMoreThanOnOrder"))
                {
                    item["BackColor"] = CylaLia.WebAPI.Tools.BackColors.ReadColor(CustomConfiguration,
                        transactionWMS.ToString() + ".Disabled", "Colors.Disabled");
                    item["ForeColor"] = CylaLia.WebAPI.Tools.BackColors.ReadColor(CustomConfiguration,
                        transactionWMS.ToString() + ".Disabled.Text", "Colors.DisabledText");
                    item["AppStrikThrough"] = true;
                    item["DisplayQty"] = item["DisplayQty"] +
                                         $" - {Translator.Translate("Cannot receipt more than planned")}";
                }

                c.Properties.Add(item);
            });

            // Replaces every existing child with the single "Items" list built above.
            value.Childs.Clear();
            value.Childs.Add(c);
            // The header warehouse is taken from the last row added.
            value["WhsCode"] = (c.Properties.Last())["WhsCode"];

            // Each line then gets its quantity properties, keyed by item code and WMSLineNum.
            foreach (var p in value.Childs[0].Properties)
            {
                HelperQty helper = new HelperQty(value, p.Properties, conn, p.Properties["ItemCode"],
                    p.Properties["WMSLineNum"]);
                helper.SetQuantityProperty();
            }

            ret.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return ret;
        }


        /// <summary>
        /// Clears the entry fields of a sub-line so that the next batch, serial or plain entry
        /// starts from defaults.
        /// </summary>
        [System.Web.Http.HttpPut]
        [System.Web.Http.Route("api/SAPProductionReceipt/BeforeAddNewSubLine")]
        public HttpResponseMessage BeforeAddNewSubLine(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection conn = this.Connection;

            bool catchWeightObject = ItemsExtensions.IsCatchWeightItem(conn, bi.GetValue<string>("ItemCode", ""));

            bi["Quantity"] = 0;
            bi["NoOfCreate"] = 0;
            // Unless configured to keep the bin chosen last, the bin falls back to the line's
            // default bin.
            if (!this.CustomConfiguration.ReadBoolValue("SAPProductionReceiptKeepSelectedBinLocation"))
                bi["BinCode"] = bi["DefaultBinCode"];
            bi["ShowEditQty"] = false;

            bi.UserFields.Clear();

            string type = bi["Type"].ToString();
            if (type.Equals("BN"))
            {
                // Catch-weight batches reset their catch-weight quantity to 1 and keep DistNumber;
                // other batches clear DistNumber.
                if (catchWeightObject)
                    bi["QuantityCatchWeight"] = 1;
                else
                    bi["DistNumber"] = "";
                bi["ShowGenLastBatch"] = true;
                // Batch custom fields are cleaned so that values from the previous batch do not
                // carry over.
                CustomFieldWorkflowReader cfReader = new CustomFieldWorkflowReader(conn, TransactionWMS.SAPProductionReceipt, CustomFieldItemTypeEnum.Batch);
                cfReader.Clean(bi);
            }
            else if (type.Equals("SN"))
            {
                bi["DistNumber"] = "";
                // A serial entry always counts as one unit, overriding the 0 set above; types
                // other than BN and SN get only the common resets.
                bi["Quantity"] = 1;
                CustomFieldWorkflowReader cfReader = new CustomFieldWorkflowReader(conn, TransactionWMS.SAPProductionReceipt, CustomFieldItemTypeEnum.Serial);
                cfReader.Clean(bi);
            }


            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
        #endregion

        #endregion
    }
}
