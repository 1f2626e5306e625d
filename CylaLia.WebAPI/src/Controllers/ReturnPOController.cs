/*
 * Builds one of three ReturnPO workflow screens, chosen by the lowercased id, and returns it as
 * JSON. Each branch picks a workflow XML and a business-object XML and fills a dictionary of
 * default values. The business object is then deserialized and each default is copied into the
 * header property of the same name. Next the workflow is deserialized and bound to a new item
 * built from that object. For "returnitem" a WorkflowBuilder also runs, and any raw scan data is
 * decoded to prefill batch, serial or quantity. The workflow is translated before it is
 * serialized.
 */
using CylaLia.Base.CatchWeight;
using System;
using CylaLia.Base.WorkflowStepSettings.Tools;
using CylaLia.Base.ServiceLayer;
using CylaLia.WebAPI.Model.BO;
using CylaLia.Base.Managers;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.UDF;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml;
using CylaLia.Base;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Configuration;
using CylaLia.Tools;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Controllers;
using CylaLia.WebAPI.Managers;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using Item = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;
using BOProperty = CylaLia.WebAPI.Model.BO.PropertyInfo;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// The value parameter is the parent document item. wmsLineNum selects the line to return,
        /// and scanValueRawData is an optional scan to apply. For any id other than the three
        /// handled, both paths stay empty and XmlReader.Create fails before a workflow is built.
        /// </summary>
        HttpResponseMessage Workflow(Item value, string id, BarcodeDecoder preferredDecoder, int wmsLineNum = -1, string scanValueRawData = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            WMSConnection sapconnection = Request.GetWMSConnection();
            BasicCustomConfigDefinitions customConfigDefinitions = new BasicCustomConfigDefinitions();
            Workflow workflow = new Workflow();
            id = id.ToLower(CultureInfo.InvariantCulture);
            BusinessObject businessObject;
            string workflowPath = "";
            string boPath = "";
            Dictionary<string, object> defaultValues = new Dictionary<string, object>();
            // binData is created for every id, so every workflow gets it as a child. It is filled
            // only in the returnitem branch; storageInfo is not used below.
            SubBusinessItem binData = new SubBusinessItem { Id = "BinData" };
            SubBusinessItem storageInfo = new SubBusinessItem { Id = "StorageInfo" };

            // Set for every id, so the defaults loop always has at least one entry; the returnitem
            // and OpenSUList branches overwrite it with the document's own transaction type.
            defaultValues["TransactionWMS"] = (int)TransactionWMS.ReturnPO;
            if (id.Equals("adddocumentitemworkflow", StringComparison.InvariantCultureIgnoreCase))
            {
                workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), @"ReturnPO\AddItemToDocWorkflow.xml");
                boPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"ReturnPO\BoAddItemToDocWorkflow.xml");
                string whsCode = value["WhsCode"];
                defaultValues["ItemCode"] = value["ItemCode"];
                defaultValues["ItemCodeEmpty"] = string.IsNullOrEmpty(value["ItemCode"].ToString());
                defaultValues["ScanValueRawData"] = scanValueRawData;
                // A blank warehouse is stored as "" so the add-item workflow is not tied to one
                // warehouse. The same happens when the ReturnPOEnableAddingItemDifferentWarehouse
                // setting is on.
                if (string.IsNullOrEmpty(whsCode) || CustomConfiguration.ReadBoolValue(@"ReturnPOEnableAddingItemDifferentWarehouse"))
                    defaultValues["WhsCode"] = "";
                else
                    defaultValues["WhsCode"] = whsCode;
            }
            else if (id.Equals("returnitem", StringComparison.InvariantCultureIgnoreCase))
            {
                // Finds the container line whose WMSLineNum equals the requested number among the
                // first child's rows; all later reads in this branch come from that row.
                SubBusinessItemContainer subBusinessItem = value.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == wmsLineNum);
                string itmType =  subBusinessItem.Properties.Exists(prp => prp.Name.EqualsICIC("ItemType")) ? 
                    subBusinessItem.GetValue<string>("ItemType"): string.Empty;
                // Rows of item type "SU" get an empty 204 response and no workflow; a missing
                // ItemType property counts as an empty type.
                if (itmType.EqualsICIC("SU"))
                {
                    return ResponseTools.GetNoContentResponse();
                }
                int baseEntry = subBusinessItem.GetValue<int>("BaseDocEntry");
                int baseLineNum = subBusinessItem.GetValue<int>("BaseDocLineNum");
                string itemCode = subBusinessItem["ItemCode"];
                string whsCode = subBusinessItem["WhsCode"];
                string manageType = subBusinessItem["ManageType"];
                string uom = subBusinessItem["UoM"];
                bool binEnabled = sapconnection.BinEnabled(whsCode);
                double openQty = subBusinessItem["OpenQuantity"];
                double quantity = subBusinessItem["Quantity"];
                // binAbsEntry is never changed here, so ShowBinSelection below equals binEnabled:
                // a bin-enabled warehouse shows bin selection, any other does not.
                int binAbsEntry = 0;

                workflowPath = Path.Combine(FileTools.GetWorkflowFolder(), "ReturnPO\\ReturnPOItem.xml");
                boPath = Path.Combine(FileTools.GetBusinessObjectsFolder(),"ReturnPO\\BoReturnItem.xml");
                // A serialized item needs two things: the SerializationEnabled setting, and a live
                // service layer connection for this session. Otherwise a translated exception
                // stops the request.
                if (sapconnection.IsSerializationInstalled && sapconnection.IsSerializedItem(itemCode))
                {
                    if (!CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(sapconnection).ReadBoolValue("SerializationEnabled"))
                        throw new Exception(sapconnection.Translator().Translate("Serialization is disabled"));

                    if (!ServiceLayerConnection.IsServiceLayerConnected(sapconnection, Session))
                        throw new Exception(sapconnection.Translator().Translate("Cannot connect to CylaLia AppEngine"));
                    
                }

                defaultValues["TransactionWMS"] = (int)value.GetTransactionWMS();
                defaultValues["ItemCode"] = itemCode;
                defaultValues["ItemName"] = subBusinessItem["ItemName"];
                defaultValues["WhsCode"] = whsCode;
                defaultValues["CardCode"] = value["CardCode"];
                defaultValues["BinEnabled"] = binEnabled;
                defaultValues["BinAbsEntry"] = binAbsEntry;
                defaultValues["ShowBinSelection"] = (binEnabled)&&(binAbsEntry==0) ? true : false;
                defaultValues["Quantity"] =quantity;
                defaultValues["OpenQuantity"] = openQty;
                // Shows returned versus open quantity with the quantity number format, e.g.
                // quantity 2 and open quantity 5 give "2/5".
                defaultValues["DisplayQty"] = string.Format("{0}/{1}", quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), openQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                defaultValues["UoM"] = uom;
                defaultValues["WMSLineNum"] = wmsLineNum;
                defaultValues["ParentWorkflowID"] = "ReturnFromGRPO";
                defaultValues["ShowUDF"] = CylaLia.Base.UDF.UDFConfigReader.ShowUDFButton(sapconnection, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.ReturnPO);
                defaultValues["ShowCostDimensions"] = CustomConfiguration.ReadBoolValue("ReturnPOShowCostDimensions");
                defaultValues["SerializationEnabled"] = sapconnection.IsSerializationInstalled && sapconnection.IsSerializedItem(itemCode);

                // Both helpers are called after the common defaults are set and before the
                // manage-type branch adds its Type and display flags.
                ReturnWorkFlowManager.Manager.SetReturnWorkflowSteps(sapconnection, defaultValues, "ReturnPOSelectWorkflowItemDetailsReturn");
                CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.SetOptionBlockManualQty(sapconnection, defaultValues, value, Request);

                // The manage type maps to the Type default read back after binding: "B" gives
                // "BN", "S" gives "SN", "N" gives "None", and any other value sets no Type.
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    defaultValues["Type"] = "BN";
                    defaultValues["ShowBatchInfo"] = true;
                    defaultValues["ShowBatchQueue"] = true;
                    // Catch-weight preparation is done only for batch-managed items and receives
                    // the same defaults dictionary.
                    CylaLia.Base.CatchWeight.CatchWeightManager.Manager.PrepareWorkflowObject(sapconnection, defaultValues, itemCode);

                }
                else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    defaultValues["Type"] = "SN";
                    defaultValues["ShowSerialInfo"] = true;

                }
                else if (manageType.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                {
                    defaultValues["Type"] = "None";
                    defaultValues["ShowNoneInfo"] = true;
                    // Non-managed items use the item code as their distribution number. The row's
                    // existing quantity moves to PreviousQuantity, and Quantity restarts at 0.
                    defaultValues["DistNumber"] = itemCode;
                    defaultValues["PreviousQuantity"] = quantity;
                    defaultValues["Quantity"] = 0;
                }

                #region container

                // The row's sublines become the children of binData. Each one missing a
                // Highlighted flag gets true, and each one missing WMSLineNum takes its LineId.
                binData.Properties.AddRange(subBusinessItem.SubLines);
                binData.Properties.ForEach(itm =>
                {
                    if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                        itm.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });
                    if (!itm.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
                        itm.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = itm.Properties.GetValue<int>("LineId") });
                });

                // Both counts leave out "STU" rows. doneCount counts rows whose OpenQuantity (0 when
                // missing) is already covered by Quantity. For example, 4 pack rows with 3 fully
                // counted give "3/4".
                double lineCount = binData.Properties.Where(prp => prp["DisplayQty"].ToString() != "STU").Count();
                double doneCount = binData.Properties.Where(prp => prp.GetValue<double>("OpenQuantity", 0) <= prp.Properties["Quantity"] 
                && prp["DisplayQty"].ToString() != "STU").Count();

                // The counts are doubles but have no fraction, so they print as whole numbers.
                defaultValues["DisplayPackQty"] = string.Format("{0}/{1}", doneCount, lineCount);
                #endregion container
            }
            else if (id.Equals("OpenSUList", StringComparison.InvariantCultureIgnoreCase))
            {
                workflowPath = Path.Combine(FileTools.GetWorkflowFolder(),@"ReturnPO\AddSUFromBaseDoc.xml");
                boPath = Path.Combine(FileTools.GetBusinessObjectsFolder(), @"ReturnPO\BOAddLicensePlate.xml");
                defaultValues["TransactionWMS"] = (int)value.GetTransactionWMS();
                defaultValues["BaseDocEntry"] = value["BaseDocEntry"];
            }


            using (XmlReader reader = XmlReader.Create(boPath))
            {
                // serializerBusinessobject turns the chosen XML file into the business object
                // whose header receives the defaults.
                businessObject = serializerBusinessobject.Deserialize(reader) as BusinessObject;
            }

            if (defaultValues.Count > 0)
            {
                foreach (KeyValuePair<string, object> item in defaultValues)
                {
                    // Keys are matched to header properties ignoring case. A key with no matching
                    // property is dropped silently, and a property with no key keeps its default
                    // from the XML.
                    BOProperty propertyInfo = businessObject.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                    if (propertyInfo != null)
                        propertyInfo.DefaultValue = item.Value;
                }
            }

            using (XmlReader reader = XmlReader.Create(workflowPath))
            {
                workflow = (Workflow)serializerWorkflow.Deserialize(reader);
                // The item is built only after the defaults are applied, so its header starts from
                // the dictionary values.
                Item businessItem = new Item(businessObject);
                if (binData != null)
                    businessItem.Childs.Add(binData);
                workflow.DataBinding.Object = businessItem;
            }
            if (id.Equals("returnitem", StringComparison.InvariantCultureIgnoreCase))
            {
                // Only the return-item workflow is passed through WorkflowBuilder, after the item
                // has been bound.
                WorkflowBuilder WfBuilder = new WorkflowBuilder(workflow, TransactionWMS.ReturnPO, sapconnection);
                WfBuilder.Execute();
            }
            if (id.Equals("returnitem", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(scanValueRawData))
            {
                // Uses the decoder passed in when there is one, otherwise the controller's
                // Decoder; Parse must run before the Get calls below.
                BarcodeDecoder barcode = preferredDecoder == null ? Decoder : preferredDecoder;
                barcode.Parse(scanValueRawData);
                // Type comes from the bound header, so it reflects the manage-type branch above.
                string type = workflow.DataBinding.Object.Header["Type"].ToString(); 
                if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(barcode.GetBatch()))
                {
                    BusinessItemPlaceholder businessItemPlaceholder = new BusinessItemPlaceholder();
                    businessItemPlaceholder.BusinessItems.Add(value);
                    businessItemPlaceholder.BusinessItems.Add(workflow.DataBinding.Object);
                    // The placeholder holds the parent document first and the new workflow item
                    // second. After the batch is applied, the batch info panel is hidden.
                    ScannnerBatchInfo(new ScannerPlaceholder { PlaceHolder = businessItemPlaceholder, ScannerData = new ScannerData { RawData = scanValueRawData.ToCharArray() } }, barcode, "AddNewBatch");
                    workflow.DataBinding.Object.Header["ShowBatchInfo"] = false;
                    // With CommonSetAvailableQuantityInWorkflowQuantity on, Quantity takes the
                    // full stock quantity. Otherwise the scanned quantity is capped by stock:
                    // stock 10 and scan 4 give 4, scan 12 gives 10, and a scan without a positive
                    // quantity gives 0.
                    if (CustomConfiguration.ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                        workflow.DataBinding.Object.Header["Quantity"] = workflow.DataBinding.Object.Header["StockQuantity"];
                    else
                        if (barcode.GetQuantity() > 0)
                        workflow.DataBinding.Object.Header["Quantity"] = (workflow.DataBinding.Object.Header["StockQuantity"] < barcode.GetQuantity())
                        ? workflow.DataBinding.Object.Header["StockQuantity"] : barcode.GetQuantity();
                    else
                        workflow.DataBinding.Object.Header["Quantity"] = 0;

                }
                else
                {
                    // Serial scans are applied only to "SN" items when the barcode carries a
                    // serial. Unlike the batch case, the workflow item is also passed directly as
                    // BusinessItem.
                    if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(barcode.GetSerial()))
                    {
                        BusinessItemPlaceholder businessItemPlaceholder = new BusinessItemPlaceholder();
                        businessItemPlaceholder.BusinessItems.Add(value);
                        businessItemPlaceholder.BusinessItems.Add(workflow.DataBinding.Object);
                        ScannnerSerialInfo(new ScannerPlaceholder { BusinessItem = workflow.DataBinding.Object, PlaceHolder = businessItemPlaceholder, ScannerData = new ScannerData { RawData = scanValueRawData.ToCharArray() } }, barcode);
                    } 
                    else if(workflow.DataBinding.Object.Header["Type"].ToString().Equals("None", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Non-managed items take the scanned quantity as is, with no stock cap.
                        workflow.DataBinding.Object.Header["Quantity"] = barcode.GetQuantity();
                    }
                }
            }

            // Translation runs last, so texts set by the builder and scan handling are translated
            // too.
            WorkflowTranslator.TranslateWorkflow(workflow, Translator);
            response.Content = new ObjectContent<Workflow>(workflow, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }
    }
}
