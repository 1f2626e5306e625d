/*
 * Completes packing of one storage unit (SU) line in a packaging workflow, using two business
 * items kept in session: the SU list and the item being packed. If every packed row is highlighted
 * and the line logs boxes, it opens a box-scanning workflow instead of finishing. Otherwise it
 * marks the line finished, either alone or as part of a merge group, and writes the SU list to the
 * database once a whole merge group is finished. The updated SU list is stored back in session and
 * its display form is returned.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.Base;
using System.Web;
using CylaLia.Core2;
using CylaLia.WebAPI.Model.Placeholders;
using Hangfire;
using CylaLia.WMS.API;
using CylaLia.ProcessForce.API;
using ProcessForce = CylaLia.ProcessForce.API;
using CylaLia.Barcode.Decoder;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : BaseController
    {
        private IHttpActionResult SaveFinishedSU(BusinessItemPlaceholder placeholder)
        {
            // Index 0 of the placeholder's items is taken as the SU list and index 1 as the packed
            // item, so callers must send them in that order.
            Model.BusinessItem.BusinessItem tmpSUDatails = GetBusinessItemFromSession(placeholder.BusinessItems[0]);
            Model.BusinessItem.BusinessItem tmpNewBusinessItem = GetBusinessItemFromSession(placeholder.BusinessItems[1]);
            // Every row of the packed item's first child must be highlighted "true" before the SU
            // can be finished; otherwise an error with an empty message is returned.
            if (!tmpNewBusinessItem.Childs[0].Properties.TrueForAll(sb => sb["Highlighted"].ToString().Equals("true", StringComparison.InvariantCultureIgnoreCase)))
                return ResponseMessage(ResponseTools.GetErrorResponse(""));

            // WMSLineNum in the packed item's header selects the SU list row; its LogBoxes flag
            // decides the boxes step.
            var tmpSUCode = tmpSUDatails.Childs[0].Properties[tmpNewBusinessItem.Header.GetValue<int>("WMSLineNum")]["LogBoxes"];
            Object tmpBoxQty = tmpNewBusinessItem["BoxQty"];
            // The boxes step is offered only when LogBoxes is "Y" and the packed item has exactly
            // one child.
            if (!String.IsNullOrEmpty(tmpSUCode) && tmpSUCode.Equals("Y", StringComparison.InvariantCultureIgnoreCase) && tmpNewBusinessItem.Childs.Count == 1)
            {
                Model.BusinessItem.BusinessItem tmpBusinessItem = new Model.BusinessItem.BusinessItem();
                // Seeds the boxes workflow with no boxes counted and all BoxQty still to scan.
                tmpBusinessItem["BoxCount"] = 0;
                tmpBusinessItem["BoxQty"] = tmpNewBusinessItem["BoxQty"];
                tmpBusinessItem["ToScan"] = tmpNewBusinessItem["BoxQty"];
                tmpBusinessItem["CanClose"] = false;
                tmpBusinessItem["FromDetails"] = false;
                tmpBusinessItem["SUCode"] = tmpNewBusinessItem["SUCode"];
                tmpBusinessItem.Childs.Add(new Model.BusinessItem.SubBusinessItem() { Id = "Boxes" });
                Workflow tmpWorkflow = GetWorkflow("Packaging/PackagingBoxes.xml", tmpBusinessItem);
                return ResponseMessage(ResponseTools.GetWorkflowResponse(tmpWorkflow));
            }

            int tmpLine = tmpNewBusinessItem.Header.GetValue<int>("WMSLineNum");
            // A row counts as merged only if it carries a MergeId property at all.
            bool tmpMergeID = tmpSUDatails.Childs[0].Properties[tmpLine].Properties.Where(pr => (pr.Name == "MergeId")).Count() > 0;
            bool tmpAllSUInMerge = false;

            if (tmpMergeID)
            {
                tmpSUDatails.Childs[0].Properties[tmpLine]["Highlighted"] = "finishedMerged";
                var tmpMergeCode = tmpSUDatails.Childs[0].Properties[tmpLine]["MergeId"];
                // Collects every row with the same MergeId, including the current one.
                var tmpMergeSUS = tmpSUDatails.Childs[0].Properties.Where((pr) =>
                {
                    return (pr.Properties.Where((p) => p.Name == "MergeId").Count() > 0 && pr["MergeId"] == tmpMergeCode);

                }).ToList();

                // For example, with three rows in the group, two already finished and this one
                // just set to finishedMerged, the count is 3 of 3 and the group is complete.
                if (tmpMergeSUS.Where((pr) => pr["Highlighted"].ToString().StartsWith("finished")).Count() == tmpMergeSUS.Count())
                    tmpAllSUInMerge = true;

                // The first row of the group is marked as header only when it is the row being
                // finished now.
                if (tmpMergeSUS[0]["SUCode"] == tmpSUDatails.Childs[0].Properties[tmpLine]["SUCode"])
                    tmpMergeSUS[0]["Highlighted"] = "finishedMergedHeader";

            }
            else
            {
                tmpSUDatails.Childs[0].Properties[tmpNewBusinessItem.Header.GetValue<int>("WMSLineNum")]["Highlighted"] = "finished";
                tmpSUDatails.Childs[0].Properties[tmpNewBusinessItem.Header.GetValue<int>("WMSLineNum")]["Selected"] = false;
            }
            // The flag is set only in the merged branch, so a single unmerged line is never saved
            // here.
            if (tmpAllSUInMerge)
                SaveSUToDb(tmpSUDatails, tmpNewBusinessItem, tmpSUCode);

            Model.BusinessItem.BusinessItem tmpDisplayData = SUPickAndPackTools.GetDisplayData(tmpSUDatails, null);
            // The SU list is saved under its WorkflowID so the next request sees the new highlight
            // states.
            Session.Set<Model.BusinessItem.BusinessItem>(tmpSUDatails.WorkflowID, tmpSUDatails);
            return Content(HttpStatusCode.OK, tmpDisplayData);
        }

    }
}
