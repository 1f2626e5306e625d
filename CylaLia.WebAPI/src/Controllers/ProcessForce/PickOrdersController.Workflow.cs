/*
 * Builds the UI workflow for a pick order action chosen by the route id and returns it as JSON.
 * Most ids pick a workflow XML file and a business object XML file, collect values in a
 * dictionary, and copy each value onto the same-named header property as its default before the
 * workflow is deserialized and bound to the resulting business item. The two change-warehouse ids
 * return early through GetWorkflow, with a small item copied from the parent. For issueitem, item
 * master data, configuration switches, stock, batch and bin lookups on the WMS connection fill the
 * dictionary, and the workflow is passed through WorkflowBuilder before translation.
 */
using CylaLia.Base;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Base.UDF;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Base.WorkflowStepSettings.Tools;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickOrdersController : Base.BaseController
    {
        /// <summary>
        /// Answers both GET and PUT. parent is the current pick document: the issueitem path finds
        /// the line whose WMSLineNum equals wmsLineNum among the properties of its first child, and
        /// reads TransactionWMS, WhsCode and LineNum from it for the warehouse-change ids.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/pickorders/workflow/{id}")]
        public HttpResponseMessage Workflow(BusinessItem parent, string id, string itemCode = "",
                                          double quantity = 0, double openQty = 0, string cardCode = "", string whsCode = "", int lineId = -1,
                                           int wmsLineNum = -1, string displayQty = "", string distNumber = "", bool fromScan = false, int binAbsEntry = -1)
        {
            // The status stays OK on every path that reaches the end; only the content is filled
            // in afterwards.
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var wf = new Model.UI.Workflows.Workflow();

            var AppDir = FileTools.GetApplicationDirectory();

            string fileName = "";
            string boFileName = "";

            // Remains null unless addmor or issueitem narrow the definition to a single child. If
            // it is still null, the whole business object file is loaded further down.
            Model.BO.BusinessObject tmpBO = null;
            // Seeded with TransactionWMS so that every path sets it. Keys with no header property
            // of the same name are ignored when the defaults are applied.
            Dictionary<string, object> keyValuePairs = new Dictionary<string, object>();
            keyValuePairs["TransactionWMS"] = TransactionWMS.PickOrder;
            // Placeholder bin data child. The issueitem path replaces it with the result of
            // GetChildsLine, and it is attached to the bound item whenever it is not null.
            SubBusinessItem sBi = new SubBusinessItem() { Id = "BinData" };

            if (id.Equals("addmor"))
            {
                fileName = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10, ""), "PFPickOrder\\PFPickOrderAddMOR.xml");
                keyValuePairs["ShowItem"] = true;
                boFileName = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOPFPickOrder.xml");
                using (var xReader = System.Xml.XmlReader.Create(boFileName))
                {
                    tmpBO = serBusinessobject.Deserialize(xReader) as Model.BO.BusinessObject;
                }
                // Keeps only the properties of the child named addmor as the header. The
                // definition file must contain that child, because its Properties are read without
                // a null check.
                tmpBO = new Model.BO.BusinessObject()
                {
                    Header = tmpBO.Childs.FirstOrDefault(c => c.Name.Equals("addmor", StringComparison.InvariantCultureIgnoreCase)).Properties
                };
            }
            else if (id.Equals("addlicenseplateworkflow", StringComparison.InvariantCultureIgnoreCase))
            {
                // Neither value is set on tmpBO here, so the complete BOAddLicensePlate definition
                // is used as the header source.
                fileName = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10, ""), "PFPickOrder\\addlicenseplate.xml");
                boFileName = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "PFPickOrder\\BOAddLicensePlate.xml");
            }
            else if (id.Equals("changewhs", StringComparison.InvariantCultureIgnoreCase))
            {
                // Returns straight away. No business object file or default dictionary is
                // involved; only the transaction type, warehouse and line number are carried over
                // from parent.
                string path = System.IO.Path.Combine(FileTools.GetWorkflowFolder(0, 0, ""), "PFPickOrder\\ChangeWhs.xml");
                Dictionary<string, object> defaultValues = new Dictionary<string, object>();
                var businessItem = new BusinessItem();
                businessItem["TransactionWMS"] = parent["TransactionWMS"];
                businessItem["WhsCode"] = parent["WhsCode"];
                businessItem["LineNum"] = parent["LineNum"];
                wf = GetWorkflow(path, businessItem);
                return ResponseTools.GetWorkflowResponse(wf);
            }
            else if (id.Equals("changewhsbatchnextlocation", StringComparison.InvariantCultureIgnoreCase))
            {
                // Same early-return shape as changewhs, but it loads the batch next-location
                // workflow file.
                string path = System.IO.Path.Combine(FileTools.GetWorkflowFolder(0, 0, ""), "PFPickOrder\\ChangeWhsBatchNextLocation.xml");
                Dictionary<string, object> defaultValues = new Dictionary<string, object>();
                var businessItem = new BusinessItem();
                businessItem["TransactionWMS"] = parent["TransactionWMS"];
                businessItem["WhsCode"] = parent["WhsCode"];
                businessItem["LineNum"] = parent["LineNum"];
                wf = GetWorkflow(path, businessItem);
                return ResponseTools.GetWorkflowResponse(wf);
            }
            else if (id.Equals("issueitem", StringComparison.InvariantCultureIgnoreCase))
            {
                fileName = System.IO.Path.Combine(FileTools.GetWorkflowFolder(10, 10, ""), "PFPickOrder\\PFPickOrderItem.xml");
                boFileName = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOPFPickOrder.xml");

                var wmsConnection = this.Request.GetWMSConnection(true);
                TransactionWMS transactionWMS = parent.GetTransactionWMS();
                // The line must exist for the given wmsLineNum, because childs is dereferenced
                // right after without a null check.
                var childs = parent.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["WMSLineNum"].Equals(wmsLineNum));

                // Lines of type SU get a 204 response and no workflow.
                var isSU = childs.GetValue<string>("ItemType").EqualsICIC("SU");
                if(isSU)
                    return ResponseTools.GetNoContentResponse();

                SimpleBusinessItem item = ItemsExtensions.GetItemDetails(Connection, itemCode);
                bool fromBinEnabled = wmsConnection.BinEnabled(whsCode);
                var setQty = CustomConfiguration.ReadBoolValue("PFCopyAvailableQuantitiesPickOrder");

                string manageType = item.Header["ManageType"];
                keyValuePairs["TransactionWMS"] = transactionWMS;
                keyValuePairs["ItemCode"] = itemCode;
                keyValuePairs["ItemName"] = item.Header["ItemName"];
                keyValuePairs["Revision"] = childs["Revision"];
                keyValuePairs["MorDocEntry"] = childs["MorDocEntry"];
                keyValuePairs["MorDocLineNum"] = childs["MorDocLineNum"];
                keyValuePairs["BomItemCode"] = wmsConnection.ExecuteScalar<string>("SELECT \"U_ItemCode\" FROM \"@CT_PF_OMOR\"");
                keyValuePairs["BomRevCode"] = wmsConnection.ExecuteScalar<string>("SELECT \"U_Revision\" FROM \"@CT_PF_OMOR\"");
                keyValuePairs["WhsCode"] = whsCode;
                keyValuePairs["FromBinEnabled"] = false;
                keyValuePairs["Type"] = "None";
                // Pre-fills the remaining open quantity only when the configuration switch is on.
                // For example, openQty 10 and quantity 4 give 6, quantity 12 gives 0, and with the
                // switch off the value is always 0.
                keyValuePairs["Quantity"] = setQty ? (openQty - quantity > 0 ? openQty - quantity : 0) : 0;
                keyValuePairs["OpenQuantity"] = openQty;
                // A caller-supplied display text wins. Otherwise it is built as picked/open in the
                // quantity number format, for example "4/10".
                keyValuePairs["DisplayQty"] = !string.IsNullOrEmpty(displayQty) ? displayQty : string.Format("{0}/{1}", quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), openQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                keyValuePairs["LineNum"] = lineId;
                // The item master unit of measure wins, and the line's UoM is the fallback when
                // the master has none.
                keyValuePairs["UoM"] = string.IsNullOrEmpty(item.Header["UoM"]) ? childs.GetValue<string>("UoM") : item.Header["UoM"];
                keyValuePairs["WMSLineNum"] = wmsLineNum;
                keyValuePairs["ShowUDF"] = UDFConfigReader.ShowUDFButton(wmsConnection, UDFConfigReader.ConfigTransactionType.PickOrder);
                keyValuePairs["ShowBatchStatus"] = WorkflowStepSettings.Manager.GetValueShowBatchStatus(wmsConnection, TransactionWMS.PickOrder);
                keyValuePairs["TimeStampCheckPoint"] = DateTime.Now;
                keyValuePairs["ShowSubstitute"] = CustomConfiguration.ReadBoolValue("PFPickOrderEnableSubstitutesItem");
                // An auto-issue value of "Y" hides the batch, serial and none info panels set in
                // the branches below.
                string autoIssue = wmsConnection.ExecuteScalar<string>(@"SELECT ""U_AutoIssue"" FROM ""@CT_PF_CONFIG""");
                // Comes after ShowSubstitute is read from configuration, so a scanned entry always
                // overrides that setting.
                if (fromScan) 
                {
                    keyValuePairs["ShowSubstitute"] = false;
                    keyValuePairs["ShowSUOptions"] = false;
                }
                // True only while the line's picked Quantity is still zero.
                keyValuePairs["FromWhsBinEnabled"] = childs["Quantity"] == 0;
                WorkflowStepSettings.Manager.SetOptionBlockManualQty(wmsConnection, keyValuePairs, parent, Request);

                // B items switch the workflow file to the configured batch details file and let
                // catch weight add its values. S items get serial settings. Every other manage
                // type is treated as a non-managed item with a warehouse stock figure.
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    fileName = WorkflowStepSettings.Manager.GetFileWorkflowItemDetailsBatch(wmsConnection, TransactionWMS.PickOrder);
                    keyValuePairs["Type"] = "BN";
                    keyValuePairs["ShowBatchQueueOption"] = true;
                    keyValuePairs["ShowBatchInfo"] = !fromScan && !(autoIssue == "Y");
                    keyValuePairs["ShowSelectedBatches"] = true;
                    CatchWeightManager.Manager.PrepareWorkflowObject(wmsConnection, keyValuePairs, itemCode);
                    
                }
                else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    keyValuePairs["ShowBatchQueueOption"] = false;
                    keyValuePairs["Type"] = "SN";
                    keyValuePairs["ShowSerialInfo"] = !fromScan && !(autoIssue == "Y");
                }
                else
                {
                    keyValuePairs["ShowBatchQueueOption"] = false;
                    // Warehouse on-hand minus what this line already picked. For example, 50 on
                    // hand and 4 picked give 46. A resolved bin or a batch lookup below may
                    // overwrite this value.
                    keyValuePairs["StockQuantity"] = wmsConnection.ItemOnHandQuantityForWhs(TransactionWMS.PickOrder, itemCode, whsCode) - quantity;
                    keyValuePairs["ShowNoneInfo"] = !fromScan && !(autoIssue == "Y");
                }
                // Once a batch or serial number is known, the queue and SU choices are turned off.
                if (!string.IsNullOrEmpty(distNumber))
                {
                    keyValuePairs["ShowBatchQueueOption"] = false;
                    keyValuePairs["DistNumber"] = distNumber;
                    keyValuePairs["ShowSUOptions"] = false;
                    keyValuePairs["ShowSUSelection"] = false;
                }
                // In a bin-enabled warehouse the code tries to settle on one bin so that bin
                // selection can be hidden. binAbs starts at -1, meaning no bin resolved.
                if (fromBinEnabled)
                {


                    keyValuePairs["FromBinEnabled"] = true;
                    keyValuePairs["ShowBinSelection"] = true;
                    var binAbs = -1;
                    // Only N items use the binAbsEntry argument, and only when it is positive.
                    // Other manage types always look the bin up, by batch number when one is
                    // given.
                    if (manageType.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (binAbsEntry > 0) binAbs = binAbsEntry;
                        else
                        {
                            if (!string.IsNullOrEmpty(distNumber))
                                binAbs = wmsConnection.GetIsOneBinAbsBatchNumber(itemCode, distNumber, whsCode);
                            else
                                binAbs = ItemsExtensions.GetBinAbsItem(wmsConnection, itemCode, whsCode);
                        }
                        if (binAbs > 0)
                            keyValuePairs["ShowBinSelection"] = false;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(distNumber))
                            binAbs = wmsConnection.GetIsOneBinAbsBatchNumber(itemCode, distNumber, whsCode);
                        else
                            binAbs = ItemsExtensions.GetBinAbsItem(wmsConnection, itemCode, whsCode);
                    }
                    if (binAbs != -1)
                    {
                        // The stock figure is replaced by a bin-level quantity, for the batch when
                        // distNumber is given and for the item otherwise.
                        keyValuePairs["BinAbsEntry"] = binAbs;
                        keyValuePairs["BinCode"] = wmsConnection.BinCode(binAbs);
                        keyValuePairs["ShowBinSelection"] = false;
                        if (!string.IsNullOrEmpty(distNumber))
                            keyValuePairs["StockQuantity"] = wmsConnection.BatchOnHandQuantityForBin(transactionWMS, distNumber, itemCode, binAbs);
                        else
                            keyValuePairs["StockQuantity"] = wmsConnection.ItemOnHandQuantityForBin(binAbs, itemCode);

                        // For N items, quantity already allocated to the same bin on this line is
                        // deducted. For example, 20 in the bin and 5 allocated leave 15. Both
                        // values are unboxed as double, so they must be stored as double.
                        if (manageType.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var currentBin = parent.Childs[0].Properties.FirstOrDefault(k => k["WMSLineNum"] == wmsLineNum);
                            if (currentBin != null)
                            {
                                var requestedBin = currentBin.BinAllocations.FirstOrDefault(k => k["BinAbsEntry"] == binAbs);
                                if (requestedBin != null)
                                {
                                    keyValuePairs["StockQuantity"] = (double)keyValuePairs["StockQuantity"] - (double)requestedBin["Quantity"];
                                }
                            }
                        }
                        // For a scanned batch, quantities of the same batch already used in lines
                        // and in SU lines (base units) are deducted. For example, 30 in the bin, 8
                        // in lines and 2 in SU lines leave 20.
                        if (fromScan && !string.IsNullOrEmpty(distNumber)) 
                        {
                            keyValuePairs["ShowBatches"] = false;
                            double qty = (double)keyValuePairs["StockQuantity"];
                            qty -= BatchTools.Manager.BatchQtyExistInLines(parent, itemCode, whsCode, distNumber, binAbs, false);
                            qty -= DocumentsTools.BatchQtyBaseUnitsExistInSULines(parent, itemCode, whsCode, distNumber, 0, true, "");
                            keyValuePairs["StockQuantity"] = qty;
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(distNumber))
                {
                    // Warehouses without bins take the batch quantity at warehouse level instead.
                    keyValuePairs["StockQuantity"] = wmsConnection.BatchOnHandQuantityForWhs(transactionWMS, distNumber, itemCode, whsCode);
                }
                // For a scanned batch, the batch list is hidden when bins are off. With bins on,
                // it is hidden only for the SelectBinBatch and SelectBinBatchActive step settings.
                if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (fromScan && !string.IsNullOrEmpty(distNumber))
                    {
                        ItemDetailsBatchWorkflowEnum detailsBatchWorkflowEnum = WorkflowStepSettings.Manager.GetItemDetailsBatchWorkflowEnum(wmsConnection, TransactionWMS.PickOrder);
                        if (fromBinEnabled)
                        {
                            if (detailsBatchWorkflowEnum == ItemDetailsBatchWorkflowEnum.SelectBinBatch || detailsBatchWorkflowEnum == ItemDetailsBatchWorkflowEnum.SelectBinBatchActive)
                                keyValuePairs["ShowBatches"] = false;
                        }
                        else
                        {
                            keyValuePairs["ShowBatches"] = false;
                        }
                    }
                }
                sBi = GetChildsLine(wmsConnection, childs);
                using (var xReader = System.Xml.XmlReader.Create(boFileName))
                {
                    tmpBO = serBusinessobject.Deserialize(xReader) as Model.BO.BusinessObject;
                }
                // Narrows the header to the pickitem child's properties, which must exist in
                // BOPFPickOrder.xml.
                tmpBO = new Model.BO.BusinessObject()
                {
                    Header = tmpBO.Childs.FirstOrDefault(c => c.Name.Equals("pickitem", StringComparison.InvariantCultureIgnoreCase)).Properties
                };
            }
            // Reached with null only on the license plate path, which uses the complete
            // definition.
            if (tmpBO == null)
            {
                using (var xReader = System.Xml.XmlReader.Create(boFileName))
                {
                    tmpBO = serBusinessobject.Deserialize(xReader) as Model.BO.BusinessObject;
                }
            }
            if (keyValuePairs.Count > 0)
            {
                foreach (var item in keyValuePairs)
                {
                    // Names are matched exactly and case-sensitively. The dictionary value
                    // replaces the definition's default without any type conversion.
                    var prop = tmpBO.Header.FirstOrDefault(pp => pp.Name == item.Key);
                    if (prop != null)
                        prop.DefaultValue = item.Value;
                }
            }

            // fileName may by now be the configured batch details file rather than the one chosen
            // at the top of the issueitem branch.
            using (var xReader = System.Xml.XmlReader.Create(fileName))
            {
                wf = (Model.UI.Workflows.Workflow)serWorkflow.Deserialize(xReader);
                // The bound item is built from tmpBO, so it carries the defaults applied above.
                var bisreal = new BusinessItem(tmpBO);
                if (sBi != null)
                    bisreal.Childs.Add(sBi);

                // Runs after the bin data child is attached, using the same fromScan flag that
                // already cleared the substitute and SU options.
                SetVisibleSubstitutesAndSUOptions(parent, fromScan, bisreal);

                wf.DataBinding.Object = bisreal;
            }
            if (id.Equals("issueitem", StringComparison.InvariantCultureIgnoreCase))
            {
                // Only issueitem workflows pass through WorkflowBuilder, and only after the data
                // object has been bound.
                WorkflowBuilder workflowBuilder = new WorkflowBuilder(wf, TransactionWMS.PickOrder, Connection);
                workflowBuilder.Execute();
            }
            // Translation happens last, just before the workflow is written with the JSON
            // formatter.
            WorkflowTranslator.TranslateWorkflow(wf, Translator);
            result.Content = new ObjectContent<Model.UI.Workflows.Workflow>(wf, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }
    }
}
