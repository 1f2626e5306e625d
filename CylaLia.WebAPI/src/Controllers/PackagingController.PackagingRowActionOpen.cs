/*
 * Builds a details workflow for one packaging row. It takes the posted business item, or the copy
 * stored in the session for its workflow, and loads a details business object from an XML
 * template. It fills that object from the chosen calculation line and from the pack instruction
 * tables. It then merges the quantities of the matching sales order line's license plates by batch
 * number into a "LineDetails" sub-item. The result is rendered through the packaging details
 * workflow template.
 */
using CylaLia.Tools;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : Base.BaseController
    {
        #region ROW ACTION
        [HttpPut]
        [Route("api/packaging/rowAction/details")]
        public IHttpActionResult PackagingRowActionOpen(BusinessItem bi, int row = -1)
        {
            // Replaces the posted item with the session copy when one exists, so later lookups see
            // the state kept on the server.
            bi = GetBusinessItemFromSession(bi);
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            var query = Request.GetQueryNameValuePairs();
            string templateFilePath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "packaging/BOPackagingdetails.xml");
            var bo = GetBusinessObject(templateFilePath, parameters);
            BusinessItem detailsItem = new BusinessItem(bo);

            string workflowTemplateFilepath = Path.Combine(FileTools.GetWorkflowFolder(), "packaging/packagingdetails.xml");

            // The row must be a valid index into the first child's properties, otherwise indexing
            // fails.
            var currentCalculationLine = bi.Childs[0].Properties[row];
            // Throws if no license plate has the same SUCode, ignoring case.
            var salesOrderLine = bi.LicensePlates.First(s => s["SUCode"].Equals(currentCalculationLine["SUCode"], System.StringComparison.InvariantCultureIgnoreCase));

            object packInstruction = currentCalculationLine["PackInstruction"];
            // Doubles single quotes so the code stays inside the SQL string literals below.
            string packInstructionCode = System.Convert.ToString(packInstruction).Replace("'", "''");
            int count = 0;
            // The code below reads rows 0, 1 and 2 in the order returned, so the instruction needs
            // at least three rows.
            var packCodes = Connection.ExecuteList(string.Format("SELECT * FROM \"@CT_WMS_PKI1\" WHERE \"Code\" = '{0}'", packInstructionCode), ref count);
            detailsItem["BaseDocType"] = "PackagingSalesOrder";
            detailsItem["DocType"] = 1;
            var containerCode = Connection.ExecuteScalar<string>(string.Format("SELECT \"U_ContainerId\" FROM \"@CT_WMS_OPKI\" WHERE \"Code\" = '{0}'", packInstructionCode));
            detailsItem["DisplayQty"] = CylaLia.Core.DI.Tools.ItemUtils.GetItemName(Connection.Token, containerCode);
            detailsItem["UoM"] = packCodes[0].Header["U_Count"];
            detailsItem["BoxesOnLayer"] = packCodes[1].Header["U_Count"];
            string packContainerCode = CylaLia.Core.DI.Tools.ItemUtils.GetItemName(base.Connection.Token, packCodes[1].Header["U_ContainerId"]);
            detailsItem["BoxType"] = string.IsNullOrEmpty(packContainerCode) ? "" : packContainerCode;
            // Multiplies the counts from rows 0 and 1; for example, counts of 4 and 6 give 24.
            detailsItem["BoxQty"] = packCodes[0].Header["U_Count"] * packCodes[1].Header["U_Count"];
            detailsItem["SUCode"] = currentCalculationLine["SUCode"];
            detailsItem["InBoxQty"] = packCodes[2].Header["U_Count"];
            detailsItem["WMSLineNum"] = row;

            SubBusinessItem lines = new SubBusinessItem()
            {
                Id = "LineDetails"
            };
            SubBusinessItemContainer sbic = new SubBusinessItemContainer();
            // Seeds the list with the sales order line's own first sub-line before any license
            // plate is merged.
            lines.Properties.Add(salesOrderLine.Childs[0].Properties[0].SubLines[0]);
            foreach (var item in salesOrderLine.LicensePlates)
            {
                var sbi = lines.Properties.FirstOrDefault(ln => ln.GetValue<string>("DistNumber").Equals(item.Childs[0].Properties[0].SubLines[0]["DistNumber"], System.StringComparison.InvariantCultureIgnoreCase));
                if (sbi != null)
                {
                    // Adds into the sub-line object already in the list rather than into a new
                    // entry.
                    sbi["Quantity"] += item.Childs[0].Properties[0].SubLines[0]["Quantity"];
                }
                else
                {
                    sbi = item.Childs[0].Properties[0].SubLines[0];
                    lines.Properties.Add(sbi);
                }
            }
            detailsItem.Childs.Add(lines);
            var wf = GetWorkflow(workflowTemplateFilepath, detailsItem);
            return ResponseMessage(ResponseTools.GetWorkflowResponse(wf));
        }
        #endregion
        private BusinessItem GetBusinessItemFromSession(BusinessItem bi)
        {
            // Looks the item up by its WorkflowID; if nothing is stored, the posted item is
            // returned unchanged.
            if (Session.Get<BusinessItem>(bi.WorkflowID) != null)
                bi = Session.Get<BusinessItem>(bi.WorkflowID);
            return bi;
        }
    }
}
