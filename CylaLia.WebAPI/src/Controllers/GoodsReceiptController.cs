/*
 * Builds the goods-receipt screens that a client asks for and returns them as JSON. The Workflow
 * endpoint uses the id to choose a workflow XML file and a business-object XML file. It fills the
 * object's header defaults from the incoming item or from one of its lines, then deserializes both
 * files and joins them. For a goods-receipt item it also runs a WorkflowBuilder, can pass raw scan
 * data to ScannnerStorageInfo, and adds a second builder pass for serialized items. AddNewItem
 * adds a line through the GoodsReceipt manager and hands that line to ActionDoWithLine.
 */
namespace CylaLia.WebAPI.Controllers
{
    using System;
    using CylaLia.Base.Serialization;
    using CylaLia.Base.WorkflowStepSettings.Tools;
    using CylaLia.WebAPI.Model.BO;
    using CylaLia.Base.Managers;
    using CylaLia.Base.WorkflowStepSettings;
    using CylaLia.Base.UDF;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Formatting;
    using System.Web.Http;
    using System.Xml;
    using System.Xml.Serialization;

    using CylaLia.Barcode.Decoder;
    using CylaLia.Base;
    using CylaLia.Base.Extensions.Http;
    using CylaLia.Base.Extensions.Warehouse;
    using CylaLia.Base.Tools.Http;
    using CylaLia.Connection;
    using CylaLia.Tools;
    using CylaLia.Tools.Documents;
    using CylaLia.Tools.Translations;
    using CylaLia.Tools.WMSConfiguration;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.BusinessItem.Base;
    using CylaLia.WebAPI.Model.Placeholders;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using CylaLia.WebAPI.Model.UI.Workflows;
    using CylaLia.WebAPI.Tools;
    using CylaLia.WebAPI.Tools.Extensions;

    [TimeActionFilter]
    [System.Web.Mvc.SessionState(System.Web.SessionState.SessionStateBehavior.Disabled)]
    public partial class GoodsReceiptController : CylaLia.Base.BaseController
    {

        /// <summary>
        /// Public entry point for GET and PUT; it passes a null decoder so the private overload
        /// uses the controller's default Decoder.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/GoodsReceipt/Workflow/{id}")]
        public HttpResponseMessage Workflow(BusinessItem value, string id, int wmsLineNum = -1, string scanValueRawData = "")
        {
            return this.Workflow(value, id, null, wmsLineNum, scanValueRawData);
        }

        /// <summary>
        /// The response starts as 200 OK, and only its content is set later, so every path that
        /// finishes returns that status.
        /// </summary>
        private HttpResponseMessage Workflow(BusinessItem value, string id, BarcodeDecoder preferredDecoder, int wmsLineNum = -1, string scanValueRawData = "")
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

            WMSConnection conn = this.Request.GetWMSConnection(true);
            // A decoder supplied by the caller takes precedence; null falls back to this.Decoder,
            // which is used only if raw scan data reaches ScannnerStorageInfo.
            BarcodeDecoder decoder = preferredDecoder == null ? this.Decoder : preferredDecoder;

            Model.UI.Workflows.Workflow workflow = new Model.UI.Workflows.Workflow();
            // id must not be null, because ToLower is called on it before any comparison.
            id = id.ToLower(CultureInfo.InvariantCulture);

            BusinessObject businessObject = null;
            string wfPath = "";
            string boPath = "";
            // Keys are matched case-insensitively against the business object's header property
            // names in the loop below, and keys with no matching header property are dropped;
            // TransactionWMS is copied for every id.
            Dictionary<string, object> propertiesToSet = new Dictionary<string, object>();
            propertiesToSet["TransactionWMS"] = value["TransactionWMS"];

            // Starts as an empty BinData child; only the goodsreceiptitem branch replaces it, and
            // it is attached to the built item only when it is not null.
            SubBusinessItem bins = new SubBusinessItem { Id = "BinData" };
            if (id.Equals("adddocumentitemworkflow", StringComparison.InvariantCultureIgnoreCase))
            {
                wfPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10), "GoodsReceipt\\AddItemToDocWorkflow.xml");
                boPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "Return\\BOAddItemToDocWorkflow.xml");

                string tempWhsCode = value["WhsCode"];
                propertiesToSet["Series"] = value["Series"];
                propertiesToSet["ItemCode"] = value["ItemCode"];
                // ItemCodeEmpty is true when the incoming ItemCode renders as an empty string.
                propertiesToSet["ItemCodeEmpty"] = string.IsNullOrEmpty(value["ItemCode"].ToString());
                propertiesToSet["ScanValueRawData"] = scanValueRawData;

                // Example: WhsCode "01" with the flag off keeps "01" and leaves ShowBtnNext at its
                // XML default; an empty WhsCode gives "" and ShowBtnNext false; "01" with the flag
                // on gives "" and ShowBtnNext true.
                if (string.IsNullOrEmpty(tempWhsCode) || this.CustomConfiguration.ReadBoolValue("GoodsReceiptEnableAddingItemDifferentWarehouse"))
                {
                    propertiesToSet["WhsCode"] = "";
                    propertiesToSet["ShowBtnNext"] = !string.IsNullOrEmpty(tempWhsCode);
                }
                else
                {
                    propertiesToSet["WhsCode"] = tempWhsCode;
                }


            }
            else if (id.Equals("goodsreceiptitem", StringComparison.InvariantCultureIgnoreCase))
            {

                // wmsLineNum must match a line in the first child collection, and the default -1
                // matches only a line numbered -1; every value below is read from that line.
                SubBusinessItemContainer prop = value.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == wmsLineNum);

                string itemCodeExport = prop["ItemCode"];
                string whsCodeExport = prop["WhsCode"];
                string manType = prop["ManageType"];
                string uom = prop["UoM"];
                bool warhouseSupportBins = WarehouseExtensions.BinEnabled(conn, whsCodeExport);
                double quantity = prop["Quantity"];
                // The header's DefaultBinCode is used only if the header has that property and the
                // bin belongs to the line's warehouse; otherwise it becomes "", and BinCode and
                // DefaultBinCode both receive the result.
                string defaultBinCode = ((BusinessItemBase)value).Header.Exists(prp => prp.Name.Equals("DefaultBinCode")) && WarehouseExtensions.BinCodeBelongWhs(conn, ((BusinessItemBase)value).Header.GetValue<string>("DefaultBinCode"), whsCodeExport) ? value["DefaultBinCode"] : "";

                wfPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10), "GoodsReceipt\\GoodsReceiptItem.xml");
                boPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "GoodsReceipt\\BOGoodsReceiptItem.xml");

                propertiesToSet["ItemCode"] = itemCodeExport;
                propertiesToSet["ItemName"] = prop["ItemName"];


                propertiesToSet["WhsCode"] = whsCodeExport;
                propertiesToSet["BinEnabled"] = warhouseSupportBins;
                propertiesToSet["BinCode"] = defaultBinCode;
                propertiesToSet["DefaultBinCode"] = defaultBinCode;
                // Bin selection is offered only when the warehouse has bins enabled and the parent
                // workflow id is GoodsReceipt, compared case-insensitively.
                propertiesToSet["ShowBinSelection"] = warhouseSupportBins && value.WorkflowID.Equals("GoodsReceipt", StringComparison.InvariantCultureIgnoreCase);
                // The quantity to enter starts at 0, while the line's existing quantity is shown
                // as text formatted with the quantity number format.
                propertiesToSet["Quantity"] = 0.0d;
                propertiesToSet["DisplayQty"] = string.Format((quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo) ?? ""));
                propertiesToSet["UoM"] = uom;

                // The line number and parent workflow id link the detail screen back to the line
                // it came from.
                propertiesToSet["WMSLineNum"] = wmsLineNum;
                propertiesToSet["ParentWorkflowID"] = value.WorkflowID;
                propertiesToSet["ShowStorageInfo"] = true;

                propertiesToSet["ShowUDF"] = UDFConfigReader.ShowUDFButton(conn, UDFConfigReader.ConfigTransactionType.OPDN);
                propertiesToSet["Revision"] = prop["Revision"];
                propertiesToSet["RevisionCode"] = prop["Revision"];
                propertiesToSet["RevisionName"] = prop["RevisionName"];
                propertiesToSet["ShowCostDimensions"] = this.CustomConfiguration.ReadBoolValue("GoodsReceipShowCostDimensions");
                // True only when serialization is installed and the item is serialized; the batch
                // branch reads it to hide auto creation.
                propertiesToSet["SerializedItem"] = conn.IsSerializationInstalled && ItemsExtensions.IsSerializedItem(conn, itemCodeExport);

                ReturnWorkFlowManager.Manager.SetReturnWorkflowSteps(conn, propertiesToSet, "GoodsReceiptSelectWorkflowItemDetailsReturn");
                WorkflowStepSettings.Manager.SetOptionBlockManualQty(conn, propertiesToSet, value, this.Request);


                // ManageType is compared case-insensitively: B gives BN, S gives SN and N gives
                // None, and any other value leaves Type at its XML default.
                if (manType.Equals("B", StringComparison.InvariantCultureIgnoreCase)) // BatchGoodsReceiptItem
                {
                    propertiesToSet["Type"] = ("BN");
                    propertiesToSet["ShowUDFBatch"] = UDFConfigReader.ShowUDFButton(conn, UDFConfigReader.ConfigTransactionType.Batch);
                    propertiesToSet["ShowGenLastBatch"] = true;
                    propertiesToSet["ShowBtnAutoCreation"] = !(bool)propertiesToSet["SerializedItem"];

                    bool catchWeight = ItemsExtensions.IsCatchWeightItem(conn, itemCodeExport);

                    // A catch-weight batch item also gets its inventory UoM and a catch-weight
                    // quantity that starts at 1.
                    if (catchWeight)
                    {
                        propertiesToSet["UoMCatchWeight"] = (ItemsExtensions.GetCatchWeightInventoryUoM(conn, itemCodeExport));
                        propertiesToSet["QuantityCatchWeight"] = 1;
                    }
                }
                else if (manType.Equals("S", StringComparison.InvariantCultureIgnoreCase)) // SerialGoodsReceiptItem
                {
                    propertiesToSet["Type"] = ("SN");
                    propertiesToSet["ShowUDFSerial"] = (UDFConfigReader.ShowUDFButton(conn, UDFConfigReader.ConfigTransactionType.Serial));
                    // A serial item always has a quantity of 1, replacing the 0.0 set earlier.
                    propertiesToSet["Quantity"] = (1);
                    propertiesToSet["ShowBtnAutoCreation"] = true;
                }
                else if (manType.Equals("N", StringComparison.InvariantCultureIgnoreCase)) // NotManaged
                {
                    propertiesToSet["Type"] = ("None");
                    // A non-managed item uses its item code as DistNumber.
                    propertiesToSet["DistNumber"] = (itemCodeExport);
                }

                // The line's child data replaces the empty BinData placeholder; a null result
                // means no child is attached later.
                bins = GetChildsLine(conn, prop);
            }


            // The business object is loaded before the workflow so its header defaults can be
            // filled in before a BusinessItem wraps it.
            using (XmlReader reader = XmlReader.Create(boPath))
                businessObject = serializerBusinessobject.Deserialize(reader) as BusinessObject;

            if (propertiesToSet.Count > 0)
                foreach (var item in propertiesToSet)
                {
                    // When more than one header property has the same name, only the first one
                    // found gets the default.
                    Model.BO.PropertyInfo p = businessObject.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                    if (p != null)
                        p.DefaultValue = item.Value;
                }


            using (XmlReader reader = XmlReader.Create(wfPath))
            {
                // The workflow's data binding gets a BusinessItem built from the business object
                // after its defaults have been applied.
                workflow = (Model.UI.Workflows.Workflow)(serializerWorkflow.Deserialize(reader));

                var bObject = new BusinessItem(businessObject);

                if (bins != null) bObject.Childs.Add(bins);
                workflow.DataBinding.Object = bObject;
            }

            // Only the goods-receipt item screen is run through the builder; other ids return the
            // deserialized workflow without it.
            if (id.Equals("goodsreceiptitem", StringComparison.InvariantCultureIgnoreCase))
            {

                WorkflowBuilder builder = new WorkflowBuilder(workflow, TransactionWMS.MaintenanceTransaction, conn);
                builder.Execute();
                // IndexOf returns -1 when this method is reached through another route, such as
                // api/GoodsReceipt/AddNewItem, so storage info is hidden there even though it was
                // set to true above.
                if (this.Request.RequestUri.AbsoluteUri.IndexOf("api/GoodsReceipt/Workflow", StringComparison.InvariantCultureIgnoreCase) <= 0)
                {

                    ((BusinessItemBase)workflow.DataBinding.Object).Header["ShowStorageInfo"] = false;
                    // The placeholder holds the incoming item first and the new item second, and
                    // ScannnerStorageInfo receives it in the AddNew mode with the chosen decoder.
                    if (!string.IsNullOrEmpty(scanValueRawData))
                    {
                        BusinessItemPlaceholder placeholder = new BusinessItemPlaceholder();
                        placeholder.BusinessItems.Add(value);
                        placeholder.BusinessItems.Add(workflow.DataBinding.Object);
                        ScannnerStorageInfo(new ScannerPlaceholder { PlaceHolder = placeholder, ScannerData = new ScannerData { RawData = scanValueRawData.ToCharArray() } }, decoder, "AddNew");
                    }

                }

                // The item code is read from the built header after the builder has run, not from
                // the original line.
                string itemCode = (string)((BusinessItemBase)workflow.DataBinding.Object).Header["ItemCode"];

                // The caller's value is reused as the request for serialization details: its
                // document and base references are reset to -1 or empty, and the revision is set
                // to the item's default revision.
                if (conn.IsSerializationInstalled && ItemsExtensions.IsSerializedItem(conn, itemCode))
                {
                    //SetSerializationData
                    value["DocEntry"] = (-1);
                    value["ItemCode"] = (itemCode);
                    value["RevisionCode"] = (CylaLia.ProcessForce.API.Tools.ItemUtils.ItemDetails.GetDefaultRevision(conn.Token, itemCode).Code);
                    value["SSCC"] = (string.Empty);
                    value["BaseDocumentType"] = (string.Empty);
                    value["BaseDocEntry"] = (-1);



                    SerializationDocument.Manager.LoadDetailsLineGoodsReceipt(conn, value, workflow.DataBinding.Object);

                    workflow.DataBinding.Object["ClientToken"] = (RequestTools.GetToken(this.Request));

                    // A second pass in search mode runs after the serialization details and the
                    // client token have been loaded into the bound object.
                    WorkflowBuilder detailsBuilder = new WorkflowBuilder(workflow, TransactionWMS.SearchTransaction, conn);
                    detailsBuilder.Execute();
                }
            }


            // Texts are translated before the workflow is written as JSON, so the client receives
            // the translated workflow.
            WorkflowTranslator.TranslateWorkflow(workflow, this.Translator);
            result.Content = new ObjectContent<Model.UI.Workflows.Workflow>(workflow, new JsonMediaTypeFormatter());

            return result;

        }

        /// <summary>
        /// Public entry point; it passes a null decoder so the private overload uses the
        /// controller's default.
        /// </summary>
        [HttpPut]
        [Route("api/GoodsReceipt/AddNewItem")]
        public HttpResponseMessage AddNewItem(BusinessItem value, string itemCode, string whsCode, string scanValueRawData = "", string printerName = "")
        {
            return this.AddNewItem(value, itemCode, whsCode, null, scanValueRawData, printerName);
        }

        private HttpResponseMessage AddNewItem(BusinessItem value, string itemCode, string whsCode, BarcodeDecoder preferredDecoder, string scanValueRawData = "", string printerName = "")
        {
            int wmsLineNum = -1;
            // The manager returns the updated item and the number of the new line; First then
            // finds that line and throws if no line carries that number.
            value = ControllerTools.GoodsReceipt.Manager.AddNewItem(this.Request, value, itemCode, whsCode, this.Connection, out wmsLineNum);
            SubBusinessItemContainer prop = value.Childs[0].Properties.First(prp => prp.Properties["WMSLineNum"] == wmsLineNum);
            // The new line, the raw scan data and the printer name are passed to ActionDoWithLine,
            // which produces the response.
            return this.ActionDoWithLine(value, prop, preferredDecoder, scanValueRawData, printerName);

        }
    }
}
