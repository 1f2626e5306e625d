/*
 * Builds the workflow definition that a client loads for a production issue screen, chosen by the
 * id route value. Each known id picks a workflow XML file and a business object XML template. For
 * "issueitem" it also gathers item, quantity and warehouse defaults into a dictionary. The
 * template is deserialized, matching header properties take those defaults as DefaultValue, and
 * the workflow is loaded around the resulting business item. Items whose Uid contains "pf" are
 * dropped when the connection reports PF is not installed, and "issueitem" workflows get step
 * settings and an extra quantity-screen field before the response is returned.
 */
using System.IO;
using System.Net.Http;
using System.Xml;
using System.Xml.Serialization;
using System.Web.Http;
using System;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using System.Collections.Generic;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.Tools.WMSConfiguration;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.UDF;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.UI.Workflows;
using SAPbobsCOM;
using TransactionWMS = CylaLia.Tools.Documents.TransactionWMS;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController : CylaLia.Base.BaseController
    {
        [HttpPut, HttpGet]
        [Route("api/productionorders/Workflow/{id}")]
        public HttpResponseMessage Workflow(Model.BusinessItem.BusinessItem value, string id, string itemCode = "", double quantity = 0, string whsCode = "", double openQty = 0, int baseDocEntry = 0, int lineId = 0, int wmsLineNum = -1)
        {
            Model.UI.Workflows.Workflow workflow = new Model.UI.Workflows.Workflow();
            id = id.ToLower(System.Globalization.CultureInfo.InvariantCulture);

            var applicationPath = FileTools.GetApplicationDirectory();

            var pathToWorkflow = "";
            var pathToBo = "";

            // A null warehouse code becomes an empty string, so the dictionary and the later
            // case-insensitive Equals calls receive a string.
            whsCode = String.IsNullOrEmpty(whsCode) ? "" : whsCode;

            id = id.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            Model.BO.BusinessObject objBo;
            var dicPropValue = new Dictionary<string, object>();
            // Seeded before the branches, so every id passes at least this default into the
            // business object, and the count check at the copy loop is always true.
            dicPropValue.Add("TransactionWMS", 8);
            if (id.Equals("adddocumentitemworkflow", StringComparison.InvariantCultureIgnoreCase))
            {
                pathToWorkflow = System.IO.Path.Combine(FileTools.GetWorkflowFolder(TransactionWMS.ProductionIssue, TransactionWMSType.NA, ""), "SAPProductionIssue\\addItemToDocumentWorkflow.xml");
                pathToBo = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOaddItemToDocumentWorkflow.xml");
            }
            else if (id.Equals("addlicenseplateworkflow", StringComparison.InvariantCultureIgnoreCase))
            {
                pathToWorkflow = System.IO.Path.Combine(FileTools.GetWorkflowFolder(TransactionWMS.ProductionIssue, TransactionWMSType.NA, ""), "SAPProductionIssue\\addlicenseplate.xml");
                pathToBo = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "SAPProductionIssue\\BOAddLicensePlate.xml");
            }
            else if (id.Equals("issueitem", StringComparison.InvariantCultureIgnoreCase))
            {
                pathToWorkflow = System.IO.Path.Combine(FileTools.GetWorkflowFolder(TransactionWMS.ProductionIssue, TransactionWMSType.NA, ""), "SAPProductionIssue\\prodIssueItem.xml");
                pathToBo = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSAPProdIssueItem.xml");


                var issueConnection = Request.GetWMSConnection(true);

                var item = issueConnection.GetItemDetails(itemCode);
                var BinEnabled = issueConnection.BinEnabled(whsCode);
                dicPropValue["WhsCode"] = whsCode;
                dicPropValue["ItemCode"] = itemCode;
                dicPropValue["ItemName"] = item.Header["ItemName"];
                dicPropValue["WhsCode"] = whsCode;
                dicPropValue["BinEnabled"] = false;
                dicPropValue["Type"] = "None";
                // Default quantity is what is still open, floored at zero: openQty 10 and quantity
                // 4 give 6, while quantity 12 gives 0.
                dicPropValue["Quantity"] = openQty - quantity > 0 ? openQty - quantity : 0;
                dicPropValue["OpenQuantity"] = openQty;
                // Shows the already-entered and open quantities side by side, for example "4/10",
                // using the configured quantity number format.
                dicPropValue["DisplayQty"] = string.Format("{0}/{1}", quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), openQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
                dicPropValue["BaseDocEntry"] = baseDocEntry;
                dicPropValue["LineNum"] = lineId;
                dicPropValue["UoM"] = item.Header["UoM"];
                dicPropValue["WMSLineNum"] = lineId;
                dicPropValue["ShowUDF"] = UDFConfigReader.ShowUDFButton(Connection, UDFConfigReader.ConfigTransactionType.ProductionIssue);
                dicPropValue["UoM"] = item.Header["UoM"];
                // This later assignment replaces the lineId stored above, so WMSLineNum ends as
                // the wmsLineNum argument, which defaults to -1.
                dicPropValue["WMSLineNum"] = wmsLineNum;
                dicPropValue["ManageType"] = item.Header["ManageType"];
                dicPropValue["ShowBatchStatus"] = CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.GetValueShowBatchStatus(Connection, TransactionWMS.ProductionIssue);
                dicPropValue["ShowBinEntry"] = false;
                CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.SetOptionBlockManualQty(issueConnection, dicPropValue, value, Request);

                // Batch-managed items ("B") get type BN and catch-weight preparation.
                // Serial-managed items ("S") get type SN with a default quantity of 1, whatever
                // the open quantity is. Any other manage type keeps "None".
                if (item.Header["ManageType"].ToString().Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    dicPropValue["Type"] = "BN";
                    CylaLia.Base.CatchWeight.CatchWeightManager.Manager.PrepareWorkflowObject(issueConnection, dicPropValue, itemCode);
                }
                else if (item.Header["ManageType"].ToString().Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    dicPropValue["Type"] = "SN";
                    dicPropValue["Quantity"] = 1d;
                }

                // Bin warehouses only enable bin entry. Otherwise a stock figure is shown instead,
                // and it must account for quantities already collected in the posted document.
                if (BinEnabled)
                {
                    dicPropValue["BinEnabled"] = true;
                    dicPropValue["ShowBinEntry"] = BinEnabled;
                }
                else
                {
                    // Expects value.Childs[0] to hold a line whose ItemCode and WhsCode match the
                    // request, compared case-insensitively. Its SubLines are the quantities
                    // already picked for that line.
                    var bukLines = value.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && prp.Properties["WhsCode"].Equals(whsCode, StringComparison.InvariantCultureIgnoreCase)).SubLines;
                    var qty = bukLines.Sum(pr => (double)pr.Properties["Quantity"]);
                    // Available stock is on-hand minus already collected quantity: on-hand 50 with
                    // sublines of 5 and 3 gives 42.
                    dicPropValue["StockQuantity"] = issueConnection.ItemOnHandQuantityForWhs(TransactionWMS.ProductionIssue, itemCode, whsCode, true, 1, false) - qty;
                }
            }

            using (XmlReader xreader = XmlReader.Create(pathToBo))
            {
                objBo = serBusinessobject.Deserialize(xreader) as Model.BO.BusinessObject;
            }
            if (dicPropValue.Count > 0)
            {
                foreach (var item in dicPropValue)
                {
                    // Keys are matched to header property names case-insensitively. Keys with no
                    // matching property, such as ones the template lacks, are silently ignored.
                    PropertyInfo pi = objBo.Header.FirstOrDefault(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                    if (pi != null)
                        pi.DefaultValue = item.Value;
                }
            }
            // The business item is built only after the defaults are copied, so the workflow is
            // bound to a data object that already carries them.
            var bi = new Model.BusinessItem.BusinessItem(objBo);
            workflow = GetWorkflow(pathToWorkflow, bi);
            if (!Connection.IsPFInstalled)
            {
                foreach (Step s in workflow.Steps)
                {
                    // Matching is a case-insensitive substring test, so any Uid containing "pf"
                    // anywhere is removed, not just ones starting with it.
                    var pfitems = s.Items.Where(it => it.Uid.ToLower(System.Globalization.CultureInfo.InvariantCulture).Contains("pf")).ToArray();
                    var itms = s.Items.ToList();
                    foreach (var itm in pfitems)
                    {
                        itms.Remove(itm);
                    }
                    // A new array replaces the step's items, because the items cannot be removed
                    // from an array in place.
                    s.Items = itms.ToArray();
                }
            }

            if (id.Equals("issueitem", StringComparison.InvariantCultureIgnoreCase))
            {
                // Step settings for production issue are applied to the already-loaded workflow,
                // so they act on the PF-filtered items.
                var builder = new CylaLia.Base.WorkflowStepSettings.Tools.WorkflowBuilder(workflow, TransactionWMS.ProductionIssue, Connection, 0);
                builder.Execute();
                // Runs after the builder so the extra field is set on the final data-binding
                // object, using the posted document in value.
                SetExtraFieldOnQtyScreen(value, workflow.DataBinding.Object);
            }

            return ResponseTools.GetWorkflowResponse(workflow);
        }
    }
}
