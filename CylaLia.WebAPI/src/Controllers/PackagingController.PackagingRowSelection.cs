/*
 * Toggles the selection of one row in a packaging business item kept in session, and recolours
 * rows through their "Highlighted" state. PackagingRowSelection reads the clicked row's state and
 * flips it. For merged SU rows it hands the group update to SelectAllHeaderChildren, which copies
 * the clicked row's Selected flag to every row sharing its MergeId. The updated item is saved back
 * to session under its WorkflowID, and display data built from it is returned.
 */
using CylaLia.Base;
using CylaLia.ProcessForce.API;
using Newtonsoft.Json;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Net;
using CylaLia.WebAPI.Tools;
using System.Web.Http.Results;
namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : BaseController
    {
        [HttpPut]
        [Route("api/packaging/rowSelection")]
        public IHttpActionResult PackagingRowSelection(BusinessItem bi, string selectionType = "", int row = -1, bool selected = false)
        {
            // The item from session replaces the posted one, so every change acts on the stored
            // state.
            bi = GetBusinessItemFromSession(bi);
            var highlitedValue = bi.Childs[0].Properties[row]["Highlighted"];
            dynamic isManco = bi.Childs[0].Properties[row]["Highlighted"] == "manco";
            // "manco" rows and any state starting with "finished" cannot be toggled; 204 is
            // returned and nothing is changed or saved.
            if (isManco || highlitedValue.StartsWith("finished"))
                return StatusCode(HttpStatusCode.NoContent);
            if (highlitedValue == "mergedSU")
            {
                bi.Childs[0].Properties[row]["Highlighted"] = "mergedSUSelected";
                bi.Childs[0].Properties[row]["Selected"] = true;
                // Selected must be set before this call, because the helper reads it to decide the
                // state of the whole group.
                SelectAllHeaderChildren(bi.Childs[0].Properties, row);
            }
            else if (highlitedValue.ToString().Equals("mergedSUSelected", StringComparison.InvariantCultureIgnoreCase))
            {
                bi.Childs[0].Properties[row]["Highlighted"] = "mergedSU";
                bi.Childs[0].Properties[row]["Selected"] = false;
                SelectAllHeaderChildren(bi.Childs[0].Properties, row);
            }
            else if (highlitedValue == "mergedSUHeader")//header mergedSU
            {
                bi.Childs[0].Properties[row]["Highlighted"] = "mergedSUSelectedHeader";
                bi.Childs[0].Properties[row]["Selected"] = true;
                SelectAllUnderHeader(bi.Childs[0].Properties, row);
            }
            else if (bi.Childs[0].Properties[row]["Highlighted"] == "mergedSUSelectedHeader")//header mergedSU
            {
                bi.Childs[0].Properties[row]["Highlighted"] = "mergedSUHeader";
                bi.Childs[0].Properties[row]["Selected"] = false;
                SelectAllUnderHeader(bi.Childs[0].Properties, row);
            }
            else
            {
                // For an ordinary row, merged SU children that are still selected are cleared
                // first; rows in "mergedSUSelectedHeader" don't match this test and keep their
                // state.
                bi.Childs[0].Properties.ForEach(s => { if (s["Highlighted"].ToString().Equals("mergedSUSelected", StringComparison.InvariantCultureIgnoreCase)) { s["Highlighted"] = "mergedSU"; s["Selected"] = false; }; });
                // The stored flag is flipped, and the selected argument passed in is overwritten
                // here.
                selected = bi.Childs[0].Properties[row]["Selected"];
                selected = !selected;
                bi.Childs[0].Properties[row]["Selected"] = selected;
                if (!selected)
                {
                    bi.Childs[0].Properties[row]["Highlighted"] = "standard";
                }
                // Row states follow the number of selected rows: one row becomes "selected", two
                // or more all become "merge", and with zero the deselected row stays "standard".
                var highlighted = bi.Childs[0].Properties.Where(r => r["Selected"] == true).ToList();
                if (highlighted.Count() == 1)
                    highlighted[0]["Highlighted"] = "selected";
                else if (highlighted.Count() > 1)
                {
                    highlighted.ForEach(r => r["Highlighted"] = "merge");
                }
            }
            // Display data is built from the same item that is saved next, so the response matches
            // the session.
            var dataToSend = SUPickAndPackTools.GetDisplayData(bi);
            Session.Set<BusinessItem>(bi.WorkflowID, bi);
            return Content(HttpStatusCode.OK, dataToSend);
        }

        /// Every row of the clicked row's merged SU (same MergeId) takes its selection; header rows keep the "Header" marker.
        private static void SelectAllHeaderChildren(List<SubBusinessItemContainer> lines, int row)
        {
            bool selected = lines[row]["Selected"];
            // Only rows that have a MergeId property, share the clicked row's MergeId and have a
            // state starting with "mergedSU" are touched, and the clicked row itself is included.
            foreach (var line in lines.Where(l => l.Properties.Exists(p => p.Name == "MergeId") && l["MergeId"] == lines[row]["MergeId"] && l["Highlighted"].ToString().StartsWith("mergedSU")))
            {
                line["Selected"] = selected;
                // The suffix is kept: with selected true, "mergedSUHeader" becomes
                // "mergedSUSelectedHeader" and "mergedSU" becomes "mergedSUSelected".
                line["Highlighted"] = (selected ? "mergedSUSelected" : "mergedSU") + (line["Highlighted"].ToString().EndsWith("Header") ? "Header" : "");
            }
        }

        /// The rows under a merged SU's header row are the same group as the header's children.
        private static void SelectAllUnderHeader(List<SubBusinessItemContainer> lines, int row) => SelectAllHeaderChildren(lines, row);
    }
}
