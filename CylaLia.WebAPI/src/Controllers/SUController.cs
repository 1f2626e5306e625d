/*
 * Serves the endpoints behind a storage-unit assembly wizard and its related item screens, working
 * on a BusinessItem that the client sends on each call and that most methods send back changed.
 * SUWorkflow builds a form and workflow for one of three screens chosen by id, filling
 * placeholders from the line picked by wmsLineNum. SUAssemblyWizardExecute creates the requested
 * number of license plates and an "SUList" child with one line per plate.
 * SUAssemblyWizardSUContent and SUAssemblyAddItem prepare and record entry for one content line,
 * splitting batch ("B"), serial ("S") and other items by the manage type looked up for the item
 * code. SaveAssembledSU flattens one plate's entered lines into save rows, marks its SUList line
 * completed and saves that plate.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using CylaLia.WebAPI.Model.Placeholders;
using Newtonsoft.Json;
using System.IO;
using CylaLia.Tools;
using CylaLia.Configuration;
using CylaLia.WebAPI.Model;
using CylaLia.BaseLayer;
using CylaLia.WebAPI.LicensePlates;

using CylaLia.WebAPI.Model.BO;
using CylaLia.Base.WorkflowStepSettings;
namespace CylaLia.WebAPI.Controllers
{
    [Model.TimeActionFilter.TimeActionFilter]
    public class SUController : BaseController
    {
        private static XmlSerializer serWorkflow = new XmlSerializer(typeof(Workflow));

        /// <summary>
        /// Accepts GET and PUT; id is compared ignoring case, and an id matching none of the three
        /// branches returns the response created first, a 200 with no content.
        /// </summary>
        [HttpGet, HttpPut, Route("api/suold/workflow/{id}", Name = "suworkflowold")]
        public HttpResponseMessage SUWorkflow(BusinessItem bi, string id = "", int wmsLineNum = -1)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            // Builds the pick-item screen from the BOSUDisassembly form, copying the chosen line's
            // values into placeholders that GetBusinessObject reads.
            if (id.Equals("pickitem", StringComparison.InvariantCultureIgnoreCase))
            {
                string formPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOSUDisassembly.xml");
                string workflowPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(0, 0, ""), @"SU/PickItem.xml");

                Dictionary<string, object> placeholders = new Dictionary<string, object>();

                // Takes the first line of the first child list whose WMSLineNum equals the
                // requested one.
                SubBusinessItemContainer lpContainer = bi.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
                double quantity = lpContainer.GetValue<double>("Quantity");

                // A zero quantity ends the call with an error before any form or workflow is
                // built; only exactly zero is caught here.
                if (quantity == 0)
                {
                    response = Tools.ResponseTools.GetErrorResponse("Quanity must be greater than zero");
                    return response;
                }

                placeholders["ItemCode"] = lpContainer["ItemCode"];
                placeholders["ItemName"] = lpContainer["ItemName"];
                placeholders["Quantity"] = lpContainer["Quantity"];
                placeholders["DistNumber"] = lpContainer["DistNumber"];
                placeholders["UoM"] = lpContainer["UoM"];
                placeholders["ManType"] = lpContainer["ManType"];
                placeholders["SnOrBtnAbs"] = lpContainer["SnOrBtnAbs"];


                // Runs after the line values are in placeholders and before GetBusinessObject
                // reads them, so whatever it adds reaches the form.
                WorkflowStepSettings.Manager.SetOptionBlockManualQty(Connection, placeholders, bi, Request);

                var itemManageType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, lpContainer["ItemCode"]);

                BusinessObject bo = GetBusinessObject(formPath, placeholders, "pickitem");
                BusinessItem businessItem = new BusinessItem(bo);
                // WMSLineNum is stored on the new item so later calls from this screen can find
                // the same line again.
                businessItem["WMSLineNum"] = wmsLineNum;

                Workflow workflow = GetWorkflow(workflowPath, businessItem);

                response = Tools.ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("suassemblywizard", StringComparison.InvariantCultureIgnoreCase))
            {
                string formPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), @"SU/BOSUAssemblyWizard.xml");
                string workflowPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(0, 0, ""), @"SU/SUAssemblyWizard.xml");

                Dictionary<string, object> placeholders = new Dictionary<string, object>();
                BusinessObject bo = GetBusinessObject(formPath, placeholders, "");
                BusinessItem businessItem = new BusinessItem(bo);

                WorkflowStepSettings.Manager.SetOptionBlockManualQty(Connection, businessItem, bi, Request);

                Workflow workflow = GetWorkflow(workflowPath, businessItem);

                response = Tools.ResponseTools.GetWorkflowResponse(workflow);
            }
            else if (id.Equals("assemblyitemdetails", StringComparison.InvariantCultureIgnoreCase))
            {
                string formPath = System.IO.Path.Combine(FileTools.GetBusinessObjectsFolder(), @"SU/BOSUAssemblyWizard.xml");
                string workflowPath = System.IO.Path.Combine(FileTools.GetWorkflowFolder(0, 0, ""), @"SU/SUAssemblyItemDetails.xml");

                Dictionary<string, object> placeholders = new Dictionary<string, object>();

                SubBusinessItemContainer su = bi.Childs.FirstOrDefault(lst => lst.Id.Equals("SUList", StringComparison.InvariantCultureIgnoreCase)).Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
                string itemCode = su["ItemCode"];
                string itemManageType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, itemCode);

                placeholders["ManType"] = itemManageType;

                // Exactly one entry flag is set: "B" shows batch entry, "S" serial entry, and any
                // other type, for example "N", quantity entry.
                if (itemManageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    placeholders["ShowBatchEntry"] = true;
                }
                else if (itemManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    placeholders["ShowSerialEntry"] = true;
                }
                else
                {
                    placeholders["ShowQuantityEntry"] = true;
                }

                placeholders["ItemCode"] = itemCode;
                placeholders["ItemName"] = su["ItemName"];
                placeholders["UoM"] = su["UoM"];
                placeholders["SUCode"] = bi["SUCode"];
                placeholders["WMSLineNum"] = wmsLineNum;

                WorkflowStepSettings.Manager.SetOptionBlockManualQty(Connection, placeholders, bi, Request);

                var itemManageType2 = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, su["ItemCode"]);
                BusinessObject bo = GetBusinessObject(formPath, placeholders, "itemdetails");
                // The workflow runs on the license plate whose Code equals the line's ItemCode,
                // ignoring case, the same pairing SaveAssembledSU uses to mark a line completed.
                BusinessItem businessItem = bi.LicensePlates.FirstOrDefault(lp => lp["Code"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                businessItem["WMSLineNum"] = wmsLineNum;

                Workflow workflow = GetWorkflow(workflowPath, businessItem);

                response = Tools.ResponseTools.GetWorkflowResponse(workflow);
            }

            return response;
        }

        [HttpPut, Route("api/suold/assembly/wizard/execute", Name = "executewizardold")]
        public HttpResponseMessage SUAssemblyWizardExecute(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            int suCount = bi.Header.GetValue<int>("SUCount");
            string whsCode = bi.Header.GetValue<string>("WhsCode");
            int binAbs = bi.Header.GetValue<int>("BinAbsEntry");

            // Only a zero count is rejected; with a negative count the loop does not run and the
            // item comes back with an empty SUList.
            if (suCount == 0) return Tools.ResponseTools.GetErrorResponse("Quantity must be greater than zero");

            SubBusinessItem lineOfPickItem = new SubBusinessItem();
            lineOfPickItem.Id = "SUList";

            // The SUList child is appended, so it follows any child lists bi already has and
            // bi.Childs[0] below still refers to the first of those.
            bi.Childs.Add(lineOfPickItem);

            for (int i = 0; i < suCount; i++)
            {
                var x = LicensePlateManager.GetNewLicensePlate(Connection, true, "CT_WMS_OSTU", "", "", whsCode);
                x["WhsCode"] = whsCode;

                // A bin entry of zero or less is stored as an empty string, though BinCode is
                // still looked up with the raw value.
                if (binAbs > 0)
                    x["BinAbs"] = binAbs;
                else
                    x["BinAbs"] = "";

                x["BinCode"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinCode(Connection, binAbs);
                x["Status"] = "O";

                foreach (SubBusinessItemContainer sbic in bi.Childs[0].Properties)
                {                    
                    // Each content line's ManType is looked up again for every plate and written
                    // onto the line before it is added to the plate's first child.
                    sbic["ManType"] = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, sbic.GetValue<string>("ItemCode"));                      
                    x.Childs[0].Properties.Add(sbic);                   
                }

                bi.LicensePlates.Add(x);

                // The SUList line stands for a plate, not an item: ItemCode holds the plate's
                // SUCode, ItemName its SSCC, UoM is "STU", and Completed stays 0 until
                // SaveAssembledSU sets it to 1.
                SubBusinessItemContainer line = new SubBusinessItemContainer();
                line.Properties.Add(new BusinessProperty() { Name = "Completed", Value = 0 });
                line.Properties.Add(new BusinessProperty() { Name = "ItemCode", Value = x["SUCode"] });
                line.Properties.Add(new BusinessProperty() { Name = "ItemName", Value = x["SSCC"] });
                line.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = "" });
                line.Properties.Add(new BusinessProperty() { Name = "UoM", Value = "STU" });
                line.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = i });

                lineOfPickItem.Properties.Add(line);
            }

            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Prepares the entry panel for one content line: clears the previous entry values on bi,
        /// fills item code, name and line number, then sets the three visibility flags from the
        /// manage type.
        /// </summary>
        [HttpPut, Route("api/suold/assembly/wizard/sucontent", Name = "sucontentwizardold")]
        public HttpResponseMessage SUAssemblyWizardSUContent(BusinessItem bi, int wmsLineNum)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            SubBusinessItemContainer sbic = bi.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);

            string itemCode = sbic["ItemCode"];
            string itemManageType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, itemCode);

            bi["DistNumber"] = "";
            bi["SerialNumber"] = "";
            bi["Quantity"] = 0d;
            bi["ItemCode"] = itemCode;
            bi["ItemName"] = CylaLia.Core.DI.Tools.ItemUtils.GetItemName(Connection.Token, itemCode);
            bi["WMSLineNum"] = wmsLineNum;
            bi["UoM"] = "";

            // Batch items show batch and quantity entry, serial items only serial entry, and all
            // other types only quantity entry.
            if (itemManageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                bi["ShowBatchEntry"] = true;
                bi["ShowQuantityEntry"] = true;
                bi["ShowSerialEntry"] = false;
            }
            else if (itemManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                bi["ShowBatchEntry"] = false;
                bi["ShowQuantityEntry"] = false;
                bi["ShowSerialEntry"] = true;
            }
            else
            {
                bi["ShowBatchEntry"] = false;
                bi["ShowQuantityEntry"] = true;
                bi["ShowSerialEntry"] = false;
            }

            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;

        }

        /// <summary>
        /// Records one entry against the content line named by the header's WMSLineNum, adding the
        /// entered step to the line's Quantity as long as the total stays within OpenQuantity.
        /// Example: OpenQuantity 10, Quantity 4, entered 7 gives 11, which exceeds 10, so the error
        /// reports 6 as the most that can still be added.
        /// </summary>
        [HttpPut, Route("api/suold/assembly/additem", Name = "suassemblyadditemold")]
        public HttpResponseMessage SUAssemblyAddItem(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            int lineNum = bi.Header.GetValue<int>("WMSLineNum");
            string itemCode = bi.Header.GetValue<string>("ItemCode");

            SubBusinessItemContainer subBiContainer = bi.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == lineNum);
            double quantity = subBiContainer.GetValue<double>("Quantity");
            double openQuantity = subBiContainer.GetValue<double>("OpenQuantity");
            double canAddQty = openQuantity - quantity;

            double step = 0;

            string itemManageType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, itemCode);

            // Batch entries add to an existing row with the same DistNumber, matched ignoring
            // case, or start a new row, so two entries of 3 for one batch end as one row of 6.
            if (itemManageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                string distNumber = bi.Header.GetValue<string>("DistNumber");
                step = bi.Header.GetValue<double>("Quantity");
                SubBusinessItemContainer batchLine = subBiContainer.BatchNumbers.FirstOrDefault(b => b["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));

                if (batchLine == null)
                {
                    batchLine = new SubBusinessItemContainer();
                    subBiContainer.BatchNumbers.Add(batchLine);

                    batchLine["DistNumber"] = distNumber;
                    batchLine["Quantity"] = step;
                }
                else
                {
                    batchLine["Quantity"] += step;
                }

                quantity += step;
            }
            else if (itemManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                // Each serial entry adds its own row with quantity 1, and the step is fixed at 1.
                string distNumber = bi.Header.GetValue<string>("DistNumber");

                SubBusinessItemContainer batchLine = new SubBusinessItemContainer();
                batchLine["SerialNumber"] = distNumber;
                batchLine["Quantity"] = 1d;
                subBiContainer.SerialNumbers.Add(batchLine);

                quantity += 1;
                step = 1;
            }
            else
            {
                step = bi.Header.GetValue<double>("Quantity");
                quantity += step;
            }

            // The checks run after the batch or serial row has been added to the request item;
            // since error responses are built from a message alone, that row does not reach the
            // client on failure.
            if (step == 0)
            {
                return Tools.ResponseTools.GetErrorResponse("Quanity must be greater than zero");
            }
            else if (quantity > openQuantity)
            {
                return Tools.ResponseTools.GetErrorResponse(Translator.Translate("Quantity cannot be greater than") + ": " + canAddQty);
            }

            subBiContainer["Quantity"] = quantity;
            // DisplayQty shows progress as "entered/open" using the configured quantity number
            // format, for example "5/10".
            subBiContainer["DisplayQty"] = string.Format("{0}/{1}", subBiContainer["Quantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo), subBiContainer["OpenQuantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo));

            // All entry panels are hidden after a successful add until SUAssemblyWizardSUContent
            // opens them again.
            bi["ShowBatchEntry"] = false;
            bi["ShowQuantityEntry"] = false;
            bi["ShowSerialEntry"] = false;

            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Expects two items: the first is the wizard item and the second is the edited license
        /// plate. A copy of the plate has its first child, the entered content, replaced by one
        /// flat child holding a row per batch, a row per serial number and a single row for each
        /// other item, each with its ItemCode, Quantity, SnOrBtnAbs and ManType.
        /// </summary>
        [HttpPut, Route("api/suold/assembly/save", Name = "saveassemblysuold")]
        public HttpResponseMessage SaveAssembledSU(BusinessItemPlaceholder items)
        {
            HttpResponseMessage response = new HttpResponseMessage();
            BusinessItem bi = items.BusinessItems[0];
            BusinessItem from = items.BusinessItems[1];
            BusinessItem newItem = new BusinessItem(from);
            SubBusinessItem itemsToAssemble = newItem.Childs[0];
            // Childs is cleared on the copy only after its first child has been kept in
            // itemsToAssemble, so the entered lines are still available for the loop.
            newItem.Childs.Clear();
            SubBusinessItem subLevelChild = new SubBusinessItem();

            // Replaces the wizard's plate that has the same Code with a fresh LicensePlate built
            // from the edited one; when no plate matches, nothing is added.
            LicensePlate x = bi.LicensePlates.FirstOrDefault(s => s["Code"].Equals(from["Code"], StringComparison.InvariantCultureIgnoreCase));
            if (x != null) { bi.LicensePlates.Remove(x); bi.LicensePlates.Add(new LicensePlate(from)); }

            foreach (SubBusinessItemContainer sbic in itemsToAssemble.Properties)
            {
                string itemCode = sbic["ItemCode"];
                string itemManageType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, itemCode);

                if (itemManageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (SubBusinessItemContainer batchLine in sbic.BatchNumbers)
                    {
                        SubBusinessItemContainer newBatch = new SubBusinessItemContainer();
                        newBatch["ItemCode"] = itemCode;
                        newBatch["Quantity"] = batchLine.GetValue<double>("Quantity");
                        // The batch's AbsEntry comes from OBTN by item code and batch number, with
                        // quotes in both values doubled by EscapeSqlValue.
                        newBatch["SnOrBtnAbs"] = Connection.ExecuteScalar<int>(string.Format(@"SELECT ""AbsEntry"" FROM ""OBTN"" WHERE ""ItemCode"" = '{0}' AND ""DistNumber"" = '{1}'", EscapeSqlValue(itemCode), EscapeSqlValue((object)batchLine["DistNumber"])));
                        newBatch["ManType"] = itemManageType;

                        subLevelChild.Properties.Add(newBatch);
                    }
                }
                else if (itemManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {

                    foreach (SubBusinessItemContainer serialLine in sbic.SerialNumbers)
                    {
                        SubBusinessItemContainer newSerial = new SubBusinessItemContainer();
                        newSerial["ItemCode"] = itemCode;
                        newSerial["Quantity"] = 1;
                        // Serial rows read AbsEntry from OSRN using the value stored under
                        // SerialNumber by SUAssemblyAddItem.
                        newSerial["SnOrBtnAbs"] = Connection.ExecuteScalar<int>(string.Format(@"SELECT ""AbsEntry"" FROM ""OSRN"" WHERE ""ItemCode"" = '{0}' AND ""DistNumber"" = '{1}'", EscapeSqlValue(itemCode), EscapeSqlValue((object)serialLine["SerialNumber"])));
                        newSerial["ManType"] = itemManageType;

                        subLevelChild.Properties.Add(newSerial);
                    }
                }
                else
                {
                    SubBusinessItemContainer customItem = new SubBusinessItemContainer();
                    customItem["ItemCode"] = itemCode;
                    customItem["Quantity"] = sbic.GetValue<double>("Quantity");
                    // Items without batch or serial management carry 0 as SnOrBtnAbs and their
                    // total entered quantity.
                    customItem["SnOrBtnAbs"] = 0;
                    customItem["ManType"] = itemManageType;

                    subLevelChild.Properties.Add(customItem);
                }
            }

            newItem.Childs.Add(subLevelChild);

            // Marks as completed the SUList line whose ItemCode equals the plate's Code, the same
            // match used when the details screen was opened.
            SubBusinessItemContainer l = bi.Childs.FirstOrDefault(lst => lst.Id.Equals("SUList", StringComparison.InvariantCultureIgnoreCase)).Properties.FirstOrDefault(ln => ln["ItemCode"].Equals(from["Code"], StringComparison.InvariantCultureIgnoreCase));
            if (l != null) 
            {
                l["Completed"] = 1;                            
            }

            // Only the flattened copy is saved, with status "O"; the response returns the wizard
            // item so the client sees the completed flag and the replaced plate.
            LicensePlateManager.SaveLplWithoutDocument(Connection, new List<BusinessItem> { newItem }, "O");            

            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Converts the value to a string and doubles each single quote for use inside a quoted SQL
        /// literal, for example AB'C becomes AB''C; a null object gives an empty string.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
