/*
 * Handles a scan on the packaging details screen. It finds the selected row of the session
 * business item and checks the scanned item code and batch against it. It then either opens the
 * box-count workflow or marks the row finished. Rows sharing a MergeId are combined into the first
 * row's license plate once all of them are finished. That plate is saved, and the IRG1 rows for
 * the other plates are deleted. The updated item is stored back in the session before display data
 * is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.BaseLayer;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : BaseController
    {
        [HttpPut]
        [Route("api/packaging/detailsscan")]
        public IHttpActionResult ScannerDetails(ScannerPlaceholder scannerData)
        {
            BusinessItem businessItem = GetBusinessItemFromSession(scannerData.BusinessItem);
            var selectedRow = businessItem.Childs[0].Properties.FirstOrDefault(pr => pr["Selected"]);
            // Without a selected row the scan is ignored and the client gets 204 No Content.
            if (selectedRow == null)
                return StatusCode(HttpStatusCode.NoContent);
            // Parse fills the decoder's state, which the getters below read, so it must run first.
            Decoder.Parse(scannerData.ScannerData.RawData);
            string itemCode = Decoder.GetItemCodeIdentifier();
            itemCode = Connection.GetItemCode(itemCode, "");
            string batch = Decoder.GetBatch();
            // A wrong item code or batch (held in FirstLocation) also returns 204 and leaves the
            // session item unchanged.
            if (selectedRow["ItemCode"] != itemCode
                || selectedRow["FirstLocation"] != batch)
                return StatusCode(HttpStatusCode.NoContent);
            var logBoxes = selectedRow["LogBoxes"];
            var displayQty = selectedRow["DisplayQty"];
            var isQty = !string.IsNullOrEmpty(logBoxes) && logBoxes == "Y";
            // The box popup opens only when LogBoxes is "Y" and the item has exactly one child. It
            // starts with zero boxes and DisplayQty still to scan.
            if (isQty && (businessItem.Childs.Count == 1))
            {
                //open popup
                BusinessItem boxData = new BusinessItem();
                boxData["BoxCount"] = 0;
                boxData["BoxQty"] = selectedRow["DisplayQty"];
                boxData["ToScan"] = selectedRow["DisplayQty"];
                boxData["CanClose"] = false;
                boxData["FromDetails"] = true;
                boxData["SUCode"]=selectedRow["SUCode"];
                boxData.Childs.Add(new SubBusinessItem() {Id = "Boxes"});
                Workflow wf = GetWorkflow("Packaging/PackagingBoxes.xml",boxData);
                return ResponseMessage(ResponseTools.GetWorkflowResponse(wf));
            }
            // Only the presence of a MergeId property is checked here, not its value.
            bool isMergeId = selectedRow.Properties.Count(pr => pr.Name == "MergeId") > 0;
            BusinessItem merge = null;
            bool markMerge = false;
            List<string> itemsToRemoveFromWHT = new List<string>();
            if (isMergeId)
            {
                selectedRow["Highlighted"] = "finishedMerged";
                var mergeID = selectedRow["MergeId"];
                List<SubBusinessItemContainer> mergedSUs = businessItem.Childs[0].Properties.Where(pr => pr.Properties.Count(p => p.Name == "MergeId") > 0 && pr["MergeId"]==mergeID).ToList();
                // The current row was marked above, so it counts. For example, with three merged
                // rows and only two finished, nothing is saved yet.
                if (mergedSUs.Count(pr => pr["Highlighted"].ToString().StartsWith("finished")) == mergedSUs.Count) markMerge = true;
                // The header marker still starts with "finished", so the count above is
                // unaffected.
                if (mergedSUs[0]["SUCode"] == selectedRow["SUCode"]) mergedSUs[0]["Highlighted"] = "finishedMergedHeader";
                if (markMerge)
                {
                    merge = businessItem.LicensePlates.First(lp => lp["SUCode"] == mergedSUs[0]["SUCode"]);
                    for (int i = 1; i < mergedSUs.Count; i++)
                    {
                        var lps = businessItem.LicensePlates.First(lp => lp["SUCode"] == mergedSUs[i]["SUCode"]);
                        // Only the first property of each other plate's first child is moved into
                        // the merged plate.
                        merge.Childs[0].Properties.Add(lps.Childs[0].Properties[0]);
                        itemsToRemoveFromWHT.Add(lps["Code"]);
                    }

                }
            }
            else
            {
                // A row with no MergeId is saved at once on its own plate.
                markMerge = true;
                selectedRow["Highlighted"] = "finished";
                selectedRow["Selected"] = false;
                merge = businessItem.LicensePlates.First(s => s["SUCode"] == selectedRow["SUCode"]);
            }

            BusinessItem used = new BusinessItem();
            used["SUCode"] = selectedRow["SUCode"];
            if (markMerge && merge!=null)
            {
                SaveSUToDb(merge, used, "N");
                if (itemsToRemoveFromWHT.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(" \"U_LplCode\" IN (");
                    for (int i = 0; i < itemsToRemoveFromWHT.Count; i++)
                    {
                        // Single quotes are doubled for the SQL literal. Codes A and B give
                        // "U_LplCode" IN ('A', 'B').
                        sb.AppendFormat("'{0}'",(itemsToRemoveFromWHT[i] ?? string.Empty).Replace("'", "''"));
                        if (i < (itemsToRemoveFromWHT.Count - 1))
                            sb.Append(", ");
                    }
                    sb.Append(") ");
                    string irCode = Convert.ToString((object)businessItem["IRCode"]).Replace("'", "''");
                    Connection.ExecuteQuery(string.Format("DELETE FROM \"@CT_WMS_IRG1\" WHERE \"Code\" = '{0}' AND {1}",irCode,sb.ToString()));
                }
            }

            // The selection is cleared on every path that reaches here, including a merge group
            // that is not yet complete.
            selectedRow["Selected"] = false;

            var result = SUPickAndPackTools.GetDisplayData(businessItem);
            // The session is updated before returning, so the next scan sees the finished and
            // highlighted state.
            Session.Set(businessItem.WorkflowID, businessItem);

            return Content(HttpStatusCode.OK, result);
        }

    }
}
