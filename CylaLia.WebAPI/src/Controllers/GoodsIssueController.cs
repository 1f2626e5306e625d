/*
 * Builds a goods-issue workflow screen for the client from an XML workflow file and an XML
 * business-object template. For "addDocumentItemWorkflow" it only picks the add-item workflow and
 * its template. For "issueitem" it looks up the item, its stock on hand (less what the posted
 * document already issues) and its bin, and collects the screen defaults in a dictionary.
 * Storage-unit lines (UoM "STU") instead return a separate SU workflow built from the matching
 * license plate. The dictionary values are copied onto the template header, and the filled
 * business item, with bin data as a child, becomes the workflow's data binding before the optional
 * builder and the translator run.
 */
using CylaLia.WebAPI.Model.TimeActionFilter;
namespace CylaLia.WebAPI.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Runtime.CompilerServices;
    using System.Web.Http;
    using System.Xml;

    using CylaLia.Base;
    using CylaLia.Base.CatchWeight;
    using CylaLia.Base.Extensions;
    using CylaLia.Base.Extensions.Http;
    using CylaLia.Base.Extensions.Warehouse;
    using CylaLia.Base.SU;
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
    using CylaLia.WebAPI.Model.BO;
    using CylaLia.WebAPI.Model.UI.Workflows;
    using CylaLia.WebAPI.Tools;
    using CylaLia.WebAPI.Tools.Extensions;

    [TimeActionFilter]
    public partial class GoodsIssueController : BaseController
    {
        /// <summary>
        /// Answers both PUT and GET, and the id picks which workflow is built. The optional query
        /// values describe the scanned line, and defaults such as -1 for wmsLineNum or 0 for
        /// binAbsFromScan mean the value was not supplied.
        /// </summary>
        [HttpPut, HttpGet]
        [Route("api/goodsissue/Workflow/{id}")]
        public HttpResponseMessage Workflow(BusinessItem value, string id, int wmsLineNum = -1, string itemCode = "", double quantity = 0, string cardCode = "", string whsCode = "", double openQty = 0, string distNumber = "", string serialNumber = "", double scanQuantity = 0, bool lplEnabled = false, int binAbsFromScan = 0)
        {
            var r = new HttpResponseMessage(HttpStatusCode.OK);
            Workflow w = new Workflow();
            var connection = Request.GetWMSConnection(true);
            string app = FileTools.GetApplicationDirectory();
            string path = "";
            string path2Bo = "";
            BusinessObject bo = null;

            id = id.ToLower(CultureInfo.InvariantCulture);
            var d = new Dictionary<string, object>();
            // binData starts as an empty child with Id "BinData". For issueitem it is replaced by
            // the result of GetChildsLine, and it is added to the bound item whenever it is not
            // null.
            SubBusinessItem binData = new SubBusinessItem() { Id = "BinData" };
            List<LicensePlate> licensePlatesShortSerial = new List<LicensePlate>();

            // When the caller passes no warehouse, the warehouse from the posted document header
            // is used.
            if (string.IsNullOrEmpty(whsCode))
            {
                whsCode = value["WhsCode"];
            }

            // Each dictionary entry is later copied onto the template header property with the
            // same name (matched case-insensitively) as its default value. Keys with no matching
            // property are ignored.
            d["WhsCode"] = whsCode;
            d["TransactionWMS"] = value["TransactionWMS"];
            if (id.Equals("addDocumentItemWorkflow", StringComparison.InvariantCultureIgnoreCase))
            {
                path = Path.Combine(FileTools.GetWorkflowFolder(10, 10), "goodsissue\\addItemToDocumentWorkflow.xml");
                path2Bo = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOaddItemToDocumentWorkflow.xml");
            }
            else if (id.Equals("issueitem", StringComparison.InvariantCultureIgnoreCase))
            {
                // Childs[0] is read as the document's line collection, and the line whose
                // WMSLineNum equals the wmsLineNum parameter is picked.
                var item = value.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == wmsLineNum);
                string uom = item["UoM"];
                // A storage-unit line is answered at once with the SU workflow, and the item stock
                // logic below is skipped.
                if (uom.Equals("STU", StringComparison.InvariantCultureIgnoreCase))
                {
                    var suCode = (string)item["ItemCode"];
                    path = Path.Combine(FileTools.GetWorkflowFolder(10, 10), "goodsissue\\SU.xml");
                    // The license plate is matched by its SUCode against the line's ItemCode.
                    var lplItem = value.LicensePlates.FirstOrDefault(prp => ((string)prp["SUCode"]).Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
                    // These flags set up the SU workflow for goods issue. They hide warehouse, bin
                    // and base-document selection, turn off adding items and area use, and show
                    // delete and UDF.
                    lplItem["ShowWarehouses"] = false;
                    lplItem["ShowBinEntry"] = false;
                    lplItem["ShowListItemBaseDoc"] = false;
                    lplItem["TransactionWMS"] = CylaLia.Tools.Documents.TransactionWMS.GoodsIssue;
                    lplItem["EnableAddItem"] = false;
                    lplItem["UseArea"] = false;
                    lplItem["ShowDelete"] = true;
                    lplItem["ShowUDF"] = true;
                    w = base.GetWorkflow(path, lplItem);
                    // Each SU workflow response gets a new random 20-character Uid.
                    w.Uid = Utils.RandomString(20);
                    return ResponseTools.GetWorkflowResponse(w);
                }

                path = Path.Combine(FileTools.GetWorkflowFolder(10, 10), "goodsissue\\issueItem.xml");

                var itemDetails = base.Connection.GetItemDetails(itemCode);
                // ManageType decides the branch below: "B" for batch, "S" for serial and "N" for
                // none.
                var type = itemDetails.Header["ManageType"];
                var transactionWMS = CylaLia.Tools.Documents.TransactionWMS.GoodsIssue;
                bool showUDF = UDFConfigReader.ShowUDFButton(base.Connection, UDFConfigReader.ConfigTransactionType.Issue);
                var showCostDimensions = base.CustomConfiguration.ReadBoolValue("GoodsIssueShowCostDimensions");

                // Sets a first warehouse stock value, which the bin and batch logic below may
                // replace with stock that is reduced by the quantity already on the document.
                d["StockQuantity"] = connection.ItemOnHandQuantityForWhs(transactionWMS, itemCode, whsCode);
                d["ItemCode"] = itemCode;
                d["ItemName"] = itemDetails.Header["ItemName"];
                d["WhsCode"] = whsCode;
                d["FromBinEnabled"] = false;
                d["ShowBinSelection"] = false;
                d["Type"] = "None";
                d["Quantity"] = scanQuantity;
                d["OpenQuantity"] = openQty;
                // For example, quantity 3 and openQty 10 give "3/10" in the quantity number
                // format. The entry is overwritten later with the line's own DisplayQty.
                d["DisplayQty"] = string.Format("{0}/{1}", quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
                                openQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                d["UoM"] = itemDetails.Header["UoM"];
                d["PreviousQuantity"] = quantity;
                // This takes the WMSLineNum of the child line matched by the wmsLineNum parameter.
                d["WMSLineNum"] = item["WMSLineNum"];
                d["ShowUDF"] = showUDF;
                d["ShowCostDimensions"] = showCostDimensions;
                // The tooltip is shown when either the UDF or the cost-dimension option is on.
                d["ShowToolTip"] = showUDF || showCostDimensions;
                d["ShowBatchStatus"] = WorkflowStepSettings.Manager.GetValueShowBatchStatus(base.Connection, CylaLia.Tools.Documents.TransactionWMS.GoodsIssue);
                d["SerializationEnabled"] = itemDetails.Header["SerializationEnabled"].ToString().Equals("Y", StringComparison.InvariantCultureIgnoreCase);
                d["LplEnabled"] = lplEnabled;

                // The dictionary is passed in, so the manual-quantity option is set together with
                // the other defaults.
                WorkflowStepSettings.Manager.SetOptionBlockManualQty(connection, d, value, Request);

                double issuedQuantity = 0;
                if (type.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    // When no batch was scanned, the configured batch-details workflow file
                    // replaces issueItem.xml so that a batch can be chosen there.
                    if (string.IsNullOrEmpty(distNumber))
                    {
                        path = WorkflowStepSettings.Manager.GetFileWorkflowItemDetailsBatch(base.Connection, CylaLia.Tools.Documents.TransactionWMS.GoodsIssue);
                    }

                    d["Type"] = "BN";
                    d["ShowBatchQueue"] = true;
                    d["ShowBatchInfo"] = true;
                    // Catch-weight values are prepared into the dictionary only for batch-managed
                    // items.
                    CatchWeightManager.Manager.PrepareWorkflowObject(connection, d, itemCode);
                }
                else if (type.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    d["Type"] = "SN";
                    d["ShowSerialInfo"] = true;
                }
                else if (type.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                {
                    d["ShowNoneInfo"] = true;
                }
                    
                // In a bin-enabled warehouse the bin is found in this order: the scanned bin, then
                // the item's bin when no batch is given, otherwise the single bin that holds the
                // batch. A result of -1 means no bin was found.
                if (connection.BinEnabled(whsCode))
                {
                    d["FromBinEnabled"] = true;
                    d["ShowBinSelection"] = true;
                    var binAbs = -1;
                    if (binAbsFromScan > 0)
                    {
                        binAbs = binAbsFromScan;
                    }
                    else if (string.IsNullOrEmpty(distNumber))
                    {
                        binAbs = connection.GetBinAbsItem(itemCode, whsCode);
                    }
                    else
                    {
                        binAbs = connection.GetIsOneBinAbsBatchNumber(itemCode, distNumber, whsCode);
                    }

                    // When no bin was found, a second lookup tries the serial number first and
                    // then the batch number.
                    if (binAbs == -1)
                    {
                        if (Base.Extensions.Warehouse.WarehouseExtensions.IsSerialNumber(this.Connection, serialNumber))
                        {
                            binAbs = this.Connection.GetBinAbsSerialNumber(itemCode, serialNumber, whsCode);
                        }
                        else if (Base.Extensions.Warehouse.WarehouseExtensions.IsBatchNumber(this.Connection, distNumber))
                        {
                            binAbs = connection.GetIsOneBinAbsBatchNumber(itemCode, distNumber, whsCode);
                        }
                    }

                    // With a known bin, bin selection is hidden and the shown stock is that bin's
                    // stock minus what the document already issues for this item and warehouse.
                    // For example, 20 on hand in the bin with sublines totalling 5 gives a
                    // StockQuantity of 15.
                    if (binAbs != -1)
                    {
                        d["BinAbsEntry"] = binAbs;
                        d["ShowBinSelection"] = false;
                        // For non-managed items every subline counts. For batch and serial items
                        // only sublines whose DistNumber equals distNumber are summed.
                        if (type.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                        {
                            issuedQuantity = value.Childs[0].Properties.Where(p => p.GetValue<string>("ItemCode").Equals(itemCode) && p.GetValue<string>("WhsCode").Equals(whsCode)).Sum(p => p.SubLines.Sum(pr => pr.GetValue<double>("Quantity")));
                        }
                        else
                        {
                            issuedQuantity = value.Childs[0].Properties.Where(p => p.GetValue<string>("ItemCode").Equals(itemCode) && p.GetValue<string>("WhsCode").Equals(whsCode)).Sum(p => p.SubLines.Where(sl => sl.GetValue<string>("DistNumber").Equals(distNumber)).Sum(pr => pr.GetValue<double>("Quantity")));
                        }

                        if (!string.IsNullOrEmpty(distNumber))
                        {
                            d["StockQuantity"] = connection.BatchOnHandQuantityForBin(transactionWMS, distNumber, itemCode, binAbs) - issuedQuantity;
                        }
                        else
                        {
                            d["StockQuantity"] = connection.ItemOnHandQuantityForBin(binAbs, itemCode) - issuedQuantity;
                        }
                    }
                }
                else
                {
                    // Without bins, the deduction applies only when a batch is given or the item
                    // is not managed. Otherwise issuedQuantity stays 0 and the full warehouse
                    // stock is shown.
                    if (!string.IsNullOrEmpty(distNumber))
                    {
                        issuedQuantity = value.Childs[0].Properties.Where(p => p.GetValue<string>("ItemCode").Equals(itemCode) && p.GetValue<string>("WhsCode").Equals(whsCode)).Sum(p => p.SubLines.Where(sl => sl.GetValue<string>("DistNumber").Equals(distNumber)).Sum(pr => pr.GetValue<double>("Quantity")));
                    }
                    else
                    {
                        if (type.Equals("N", StringComparison.InvariantCultureIgnoreCase))
                        {
                            issuedQuantity = value.Childs[0].Properties.Where(p => p.GetValue<string>("ItemCode").Equals(itemCode) && p.GetValue<string>("WhsCode").Equals(whsCode)).Sum(p => p.SubLines.Sum(pr => pr.GetValue<double>("Quantity")));
                        }
                    }

                    if (!string.IsNullOrEmpty(distNumber))
                    {
                        d["StockQuantity"] = connection.BatchOnHandQuantityForWhs(transactionWMS, distNumber, itemCode, whsCode) - issuedQuantity;
                    }
                    else
                    {
                        d["StockQuantity"] = connection.ItemOnHandQuantityForWhs(transactionWMS, itemCode, whsCode) - issuedQuantity;
                    }
                }

                // A scanned batch hides the batch queue and fixes DistNumber, and PreviousQuantity
                // becomes what the document already issues from that batch.
                if (!string.IsNullOrEmpty(distNumber))
                {
                    d["ShowBatchQueue"] = false;
                    d["DistNumber"] = distNumber;
                    if (value.Childs.Count > 0)
                    {
                        // Only the first document line with this ItemCode is read, so the same
                        // batch on other lines for the item is not summed here.
                        var previousQuantity = value.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).SubLines.Where(prp => prp.Properties["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).Sum(prp => (double)prp.Properties["Quantity"]);
                        d["PreviousQuantity"] = previousQuantity;
                    }
                }
                
                // Bin rows for the selected line become the "BinData" child that the screen shows.
                binData = GetChildsLine(connection, item);
                var suTools = new SUTools();

                // License plates from the posted document are resolved from their short values.
                // Only those holding the item in this warehouse are kept, and these are passed to
                // GetSelectedItemSUs together with binData.
                licensePlatesShortSerial = suTools.GetLicensePlateFromShortValue(connection, value.LicensePlates, true).Where(lpl => lpl.IsItemInSU(itemCode, whsCode, true)).ToList();
                GetSelectedItemSUs(value, item["ItemCode"], whsCode, binData, base.Connection, licensePlatesShortSerial);

                // maxPackQty counts the bin rows that are not STU, and qty counts those whose
                // OpenQuantity is 0. For example, 4 such rows with 1 at 0 give "1/4".
                decimal maxPackQty = binData.Properties.Count(prp => prp.Properties["DisplayQty"] != "STU");
                decimal qty = binData.Properties.Count(prp => prp.Properties["OpenQuantity"] == 0 && prp.Properties["DisplayQty"] != "STU");

                d["DisplayPackQty"] = string.Format("{0}/{1}", qty, maxPackQty);
                d["DisplayQty"] = item["DisplayQty"];
                // For issueitem the template is BOGoodsIssue.xml, and only the properties of its
                // "issueitem" child are kept as the header.
                path2Bo = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOGoodsIssue.xml");

                using (XmlReader reader = XmlReader.Create(path2Bo))
                {
                    bo = serBusinessobject.Deserialize(reader) as BusinessObject;
                }

                bo = new BusinessObject()
                {
                    Header = bo.Childs.FirstOrDefault(c => c.Name.Equals("issueitem", StringComparison.InvariantCultureIgnoreCase)).Properties
                };
            }

            // Only the add-item path reaches here with bo still null, so its template is loaded
            // whole.
            if (bo == null)
            {
                using (XmlReader reader = XmlReader.Create(path2Bo))
                {
                    bo = serBusinessobject.Deserialize(reader) as BusinessObject;
                }
            }

            if (d.Count > 0)
            {
                foreach (var item in d)
                {
                    var property = bo.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                    if (property != null)
                        property.DefaultValue = item.Value;
                }
            }

            // The workflow definition is read from the chosen path and bound to a business item
            // built from the filled template.
            using (XmlReader reader = XmlReader.Create(path))
            {
                w = (Workflow)serWorkflow.Deserialize(reader);
                var bItem = new BusinessItem(bo);
                if (binData != null)
                    bItem.Childs.Add(binData);

                w.DataBinding.Object = bItem;
            }

            // Only the issue-item workflow goes through WorkflowBuilder for goods issue.
            if (id.Equals("issueitem", StringComparison.InvariantCultureIgnoreCase))
            {
                var builder = new WorkflowBuilder(w, CylaLia.Tools.Documents.TransactionWMS.GoodsIssue, connection, 0);
                builder.Execute();
            }


            // Translation runs after all building steps so that it covers the finished workflow,
            // which is then returned as JSON with status 200.
            WorkflowTranslator.TranslateWorkflow(w, Translator);
            r.Content = new ObjectContent<Workflow>(w, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return r;
        }
    }
}
