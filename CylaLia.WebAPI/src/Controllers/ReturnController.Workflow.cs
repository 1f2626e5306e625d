/*
 * Builds the workflow definition that a return screen opens, either for adding an item to a return
 * document or for returning one line of a base document, and returns it as JSON with status OK.
 * The id picks a workflow XML and a business-object XML. Header defaults are gathered into a
 * dictionary from the incoming business item, the connection and the configuration, then written
 * into the deserialized business object. A business item built from that object, with any sublines
 * attached as "BinData" children, is bound to the deserialized workflow. For "returnitem" the
 * workflow is then built, and any raw scan that came with the request is replayed through the
 * batch, serial or non-managed handlers, so the opened workflow already reflects that scan.
 */
using CylaLia.Base.CatchWeight;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.WorkflowStepSettings.Tools;
using CylaLia.Base.ServiceLayer;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Base.Managers;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.UDF;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools.Return;
using CylaLia.WebAPI.Tools.Extensions;
using Hangfire;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using System.Xml;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// The result depends on id: "adddocumentitemworkflow" and "returnitem" each fill their own
        /// defaults. wmsLineNum selects the line of the first child of value and is only read for
        /// "returnitem". scanValueRawData is copied into the add-item defaults and, for
        /// "returnitem", decoded with preferredDecoder or, if that is null, the controller's
        /// Decoder.
        /// </summary>
        HttpResponseMessage Workflow(BusinessItem value, string id, BarcodeDecoder preferredDecoder, int wmsLineNum = -1, string scanValueRawData = "")
        {
            HttpResponseMessage message = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection connection = Request.GetWMSConnection(true);
            BasicCustomConfigDefinitions config = new BasicCustomConfigDefinitions();
            CylaLia.WebAPI.Model.UI.Workflows.Workflow workflow = new CylaLia.WebAPI.Model.UI.Workflows.Workflow();
            // The id is lower-cased here, and every later comparison is also case-insensitive.
            id = id.ToLower(CultureInfo.InvariantCulture);
            string file = string.Empty;
            string businessObjectFile = string.Empty;
            BusinessObject businessObject;

            // Keys in this dictionary are matched case-insensitively to business-object header
            // property names further down. A key with no matching header property is silently
            // dropped.
            Dictionary<string, object> valueToAssign = new Dictionary<string, object>();
            // Stays empty for the add-item workflow but is still attached as a child of the bound
            // business item.
            SubBusinessItem placeholderLines = new SubBusinessItem() { Id = "BinData" };

            // Set for every id, so each business object that declares a TransactionWMS header gets
            // the return-item transaction as its default.
            valueToAssign["TransactionWMS"] = (int)TransactionWMS.ReturnItem;

            if (id.Equals("adddocumentitemworkflow", StringComparison.InvariantCultureIgnoreCase))
            {
                file = Path.Combine(FileTools.GetWorkflowFolder(10, 10), @"Return\AddItemToDocWorkflow.xml");
                businessObjectFile = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"Return\BoAddItemToDocWorkflow.xml");

                string whsCode = value["WhsCode"];

                valueToAssign["ItemCode"] = value["ItemCode"];
                valueToAssign["ItemCodeEmpty"] = string.IsNullOrEmpty(value["ItemCode"].ToString());
                valueToAssign["ScanValueRawData"] = scanValueRawData;

                // The warehouse default is cleared when the item has no warehouse or when the
                // configuration allows adding items from another warehouse. Otherwise the item's
                // warehouse is kept as the default.
                if (string.IsNullOrEmpty(whsCode) || this.CustomConfiguration.ReadBoolValue("ReturnEnableAddingItemDifferentWarehouse"))
                    valueToAssign["WhsCode"] = "";
                else
                    valueToAssign["WhsCode"] = whsCode;
            }
            else if (id.Equals("returnitem", StringComparison.InvariantCultureIgnoreCase))
            {
                // The line is the one in the first child collection whose WMSLineNum equals the
                // requested number. Its values feed every default that follows.
                var line = value.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == wmsLineNum);
                int baseDocEntry = line.GetValue<int>("BaseDocEntry");
                int baseDocLine = line.GetValue<int>("BaseDocLineNum");
                string itemCode = line["ItemCode"];
                string whsCode = line["WhsCode"];
                string manageType = line["ManageType"];
                string uom = line["UoM"];

                bool isBinEnabled = connection.BinEnabled(whsCode);
                double openQty = line["OpenQuantity"];
                double qty = line["Quantity"];

                // An absEntry of 0 means no default bin was found. ShowBinSelection below depends
                // on that.
                int absEntry = CylaLia.WebAPI.Tools.ControllerTools.Return.Manager.GetDefaultBinAbsToReturn(connection, whsCode, itemCode);

                file = Path.Combine(FileTools.GetWorkflowFolder(10, 10), @"Return\ReturnItem.xml");
                businessObjectFile = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"Return\BoReturnItem.xml");
                // For serialized items the request fails early with a translated message when
                // serialization is turned off in the configuration or the service layer session is
                // not connected.
                if (Connection.IsSerializationInstalled && ItemsExtensions.IsSerializedItem(Connection, itemCode))
                {

                    if (!CustomConfiguration.ReadBoolValue("SerializationEnabled"))
                        throw new Exception(Translator.Translate("Serialization is disabled"));

                    if (!ServiceLayerConnection.IsServiceLayerConnected(Connection, Session))
                        throw new Exception(Translator.Translate("Cannot connect to CylaLia AppEngine"));
                }

                valueToAssign["ItemCode"] = itemCode;
                valueToAssign["ItemName"] = line["ItemName"];
                valueToAssign["WhsCode"] = whsCode;
                valueToAssign["CardCode"] = value["CardCode"];
                valueToAssign["BinEnabled"] = isBinEnabled;
                valueToAssign["BinAbsEntry"] = absEntry;
                // The bin picker is shown only in a bin-enabled warehouse when no default bin was
                // found. Example: bin-enabled with absEntry 0 gives true, and absEntry 12 gives
                // false.
                valueToAssign["ShowBinSelection"] = isBinEnabled && absEntry == 0;

                valueToAssign["Quantity"] = qty;
                valueToAssign["OpenQuantity"] = openQty;
                // Shows entered quantity over open quantity, both formatted with the quantity
                // number format. Example: qty 2 and openQty 5 give "2/5".
                valueToAssign["DisplayQty"] = $"{qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{openQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                valueToAssign["UoM"] = uom;

                valueToAssign["WMSLineNum"] = wmsLineNum;
                valueToAssign["ParentWorkflowID"] = "ReturnFromDelivery";



                valueToAssign["ShowCostDimensions"] = CustomConfiguration.ReadBoolValue("ReturnShowCostDimensions");
                valueToAssign["SerializationEnabled"] = connection.IsSerializationInstalled && ItemsExtensions.IsSerializedItem(connection, itemCode);
                valueToAssign["BaseDocEntry"] = line.GetValue<int>("BaseDocEntry");
                valueToAssign["ShowUDF"] = UDFConfigReader.ShowUDFButton(connection, UDFConfigReader.ConfigTransactionType.Return);

                // Both managers write further keys into valueToAssign. They must run before the
                // dictionary is applied to the business object.
                ReturnWorkFlowManager.Manager.SetReturnWorkflowSteps(connection, valueToAssign, "ReturnSelectWorkflowItemDetailsReturn");
                CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.SetOptionBlockManualQty(connection, valueToAssign, value, Request);

                // ManageType chooses the Type header ("BN", "SN" or "None") that the scan replay
                // below branches on. Any other value leaves Type unset.
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    valueToAssign["Type"] = "BN";
                    valueToAssign["ShowBatchInfo"] = true;

                    // Batch-managed items also get the catch-weight values for the item added to
                    // the defaults.
                    CatchWeightManager.Manager.PrepareWorkflowObject(connection, valueToAssign, itemCode);
                }
                else
                if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    valueToAssign["Type"] = "SN";
                    valueToAssign["ShowSerialInfo"] = true;

                }
                else
                if (manageType.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Non-managed items use the item code as their distribution number. The line
                    // quantity moves to PreviousQuantity, and Quantity starts at 0.
                    valueToAssign["ShowNoneInfo"] = true;
                    valueToAssign["Type"] = "None";
                    valueToAssign["DistNumber"] = itemCode;
                    valueToAssign["PreviousQuantity"] = qty;
                    valueToAssign["Quantity"] = 0;

                }



                // The line's sublines become the "BinData" child rows. Each row missing
                // Highlighted gets true, and each row missing WMSLineNum gets its LineId, so
                // existing values are never overwritten.
                placeholderLines.Properties.AddRange(line.SubLines);
                placeholderLines.Properties.ForEach(itm =>
                {
                    if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                        itm.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = true });

                    if (!itm.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
                        itm.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = itm.Properties.GetValue<int>("LineId") });
                });


                // Rows whose DisplayQty is "STU" are left out of both counts. The second count
                // keeps only rows whose OpenQuantity is at most their Quantity. Example: rows
                // (open 5, qty 5), (open 5, qty 2) and one "STU" row give "1/2".
                var scannedBatches = placeholderLines.Properties.Where(prp => prp.Properties["DisplayQty"] != "STU").Count();
                var scannedQty = placeholderLines.Properties.Where(prp => prp.Properties["OpenQuantity"] <= prp.Properties["Quantity"] && prp.Properties["DisplayQty"] != "STU").Count();
                valueToAssign["DisplayPackQty"] = string.Format("{0}/{1}", scannedQty, scannedBatches);

            }


            // The business object is read from XML on each call, so the defaults written below
            // only affect this request's copy.
            using (XmlReader reader = XmlReader.Create(businessObjectFile))
            {
                businessObject = serializerBusinessobject.Deserialize(reader) as BusinessObject;
            }
            if (valueToAssign.Count > 0)
                foreach (var item in valueToAssign)
                {
                    // The first header property whose name matches the key, ignoring case,
                    // receives the value as its DefaultValue.
                    var property = businessObject.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                    if (property != null)
                        property.DefaultValue = item.Value;
                }


            // The defaults must already be in the business object, because the bound business item
            // is built from it here.
            using (XmlReader reader = XmlReader.Create(file))
            {
                workflow = (CylaLia.WebAPI.Model.UI.Workflows.Workflow)serializerWorkflow.Deserialize(reader);
                var businessItem = new BusinessItem(businessObject);
                if (placeholderLines != null)
                    businessItem.Childs.Add(placeholderLines);
                workflow.DataBinding.Object = businessItem;
            }


            if (id.Equals("returnitem", StringComparison.InvariantCultureIgnoreCase))
            {
                // Only the return-item workflow goes through the builder, and it runs before the
                // scan replay reads the bound header.
                WorkflowBuilder workflowBuilder = new WorkflowBuilder(workflow, TransactionWMS.ReturnItem, connection, 0);
                workflowBuilder.Execute();
            }


            #region ScanValueAfterWorkflow
            if (id.Equals("returnitem", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(scanValueRawData))
            {
                // Parse must run before GetBatch and GetQuantity are read below.
                BarcodeDecoder barcodeDecoder = preferredDecoder ?? Decoder;
                barcodeDecoder.Parse(scanValueRawData);

                // The batch path runs only when the decoder found a batch. A "BN" workflow scanned
                // without a batch matches none of the branches and is left unchanged.
                if ((workflow.DataBinding.Object.Header["Type"]).ToString().ToUpper().Equals("BN", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(barcodeDecoder.GetBatch()))
                {
                    ScannerPlaceholder scannerPlaceholder = new ScannerPlaceholder();
                    scannerPlaceholder.PlaceHolder = new BusinessItemPlaceholder();
                    // The placeholder carries the original request item first and the bound
                    // workflow item second, with the raw scan as characters.
                    scannerPlaceholder.PlaceHolder.BusinessItems.Add(value);
                    scannerPlaceholder.PlaceHolder.BusinessItems.Add(workflow.DataBinding.Object);
                    scannerPlaceholder.ScannerData = new ScannerData() { RawData = scanValueRawData.ToCharArray() };
                    var responseBatch = ScannnerBatchInfo(scannerPlaceholder, barcodeDecoder);
                    // A batch response without the WMSContentType header hides the batch info
                    // panel.
                    if (responseBatch.Headers.Contains("WMSContentType") == false)
                    {
                        workflow.DataBinding.Object.Header["ShowBatchInfo"] = false;
                    }

                    // Quantity comes from StockQuantity when the configuration says so. Otherwise
                    // it is the smaller of StockQuantity and a positive scanned quantity, or 0.
                    // Example: stock 8 and scanned 10 give 8, stock 8 and scanned 3 give 3.
                    if (this.CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                        workflow.DataBinding.Object.Header["Quantity"] = workflow.DataBinding.Object.Header["StockQuantity"];
                    else if (barcodeDecoder.GetQuantity() > (double)0)
                        workflow.DataBinding.Object.Header["Quantity"] = workflow.DataBinding.Object.Header["StockQuantity"] < barcodeDecoder.GetQuantity() ? workflow.DataBinding.Object.Header["StockQuantity"] : barcodeDecoder.GetQuantity();
                    else
                        workflow.DataBinding.Object.Header["Quantity"] = 0;


                }
                else if ((workflow.DataBinding.Object.Header["Type"]).ToString().ToUpper().Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                {
                    ScannerPlaceholder scannerPlaceholder = new ScannerPlaceholder();
                    scannerPlaceholder.PlaceHolder = new BusinessItemPlaceholder();
                    scannerPlaceholder.PlaceHolder.BusinessItems.Add(value);
                    scannerPlaceholder.PlaceHolder.BusinessItems.Add(workflow.DataBinding.Object);
                    scannerPlaceholder.ScannerData = new ScannerData() { RawData = scanValueRawData.ToCharArray() };
                    // A serial response without the WMSContentType header hides the serial info
                    // panel. The quantity is not touched on this path.
                    HttpResponseMessage responseSerial = ScannnerSerialInfo(scannerPlaceholder, barcodeDecoder);
                    if (responseSerial.Headers.Contains("WMSContentType") == false)
                    {
                        workflow.DataBinding.Object.Header["ShowSerialInfo"] = false;
                    }

                }
                else if ((workflow.DataBinding.Object.Header["Type"]).ToString().ToUpper().Equals("NONE", StringComparison.InvariantCultureIgnoreCase))
                {
                    // The bound item is passed directly, and a response without WMSContentType
                    // hides the non-managed info panel.
                    HttpResponseMessage responseNone = DoAddNone(workflow.DataBinding.Object);
                    if (responseNone.Headers.Contains("WMSContentType") == false)
                    {
                        workflow.DataBinding.Object.Header["ShowNoneInfo"] = false;
                    }
                    // Quantity is set to the decoded quantity whatever the response was.
                    workflow.DataBinding.Object.Header["Quantity"] = barcodeDecoder.GetQuantity();
                }

            #endregion

            }

            // Translation runs after all header changes, so the serialized workflow carries
            // translated texts.
            WorkflowTranslator.TranslateWorkflow(workflow, Translator);
            message.Content = new ObjectContent<CylaLia.WebAPI.Model.UI.Workflows.Workflow>(workflow, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return message;
        }
    }
}
