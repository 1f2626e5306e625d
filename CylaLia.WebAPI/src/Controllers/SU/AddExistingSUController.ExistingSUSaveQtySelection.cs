/*
 * Implements a PUT endpoint that records a selected quantity for one item line in a client-sent
 * BusinessItem tree and returns the updated tree as JSON. It rejects a quantity above the line's
 * own quantity. Otherwise it writes the value into the matching row and optional sub-line, and
 * then into the matching licence-plate line and its sub-line. For ManageType "B" rows, it rebuilds
 * the "StorageInfo" child from the row's sub-lines. The same header object is changed in place at
 * every step, so later steps read values written by earlier ones.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Core2;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Connection;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers.SU
{
    public partial class AddExistingSUController : Base.BaseController
    {
        [HttpPut]
        [Route("api/su/ExistingSUSaveQtySelection")]
        public HttpResponseMessage ExistingSUSaveQtySelection(BusinessItem header)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var company = this.Request.GetWMSConnection(true);
            string SUCode = header["SUCode"];
            string MasterSuCode = header["MasterSuCode"];
            string distNumber = header["CurrentItemDistNumber"];
            string itemCode = header["CurrentItemItemCode"];
            int subLineNum = header["CurrentItemSubLineNum"];
            int wmsLineNum = header["CurrentItemWMSLineNum"];
            double qty = header["CurrentItemSelectedQty"];
            double qtyOrg = header["CurrentItemQuantity"];

            // Equal quantities pass. For example, a selected quantity of 5 against 3 returns the
            // translated prefix followed by 3, and nothing in the tree is changed.
            if (qty > qtyOrg)
            {
                var errorMessage = String.Format("{0} {1}", Translator.Translate("Quantity cannot be greater than"), qtyOrg);
                return ResponseTools.GetErrorResponse(errorMessage);
            }
            
            #region Assign selected qty to quantity row.
            
            // parent
            var row = header.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["WMSLineNum"] == wmsLineNum && prp.Properties["MasterSuCode"].Equals(MasterSuCode, StringComparison.InvariantCultureIgnoreCase));
            // The row is the first entry in the header's first child whose WMSLineNum matches and
            // whose MasterSuCode matches ignoring case. If no entry matches, row is null here.
            row["SelectedQty"] = qty;

            // A sub-line number of -1 or below means the row is edited directly. A number of 0 or
            // above targets the sub-line whose LineId equals it.
            if (subLineNum > -1)
            {
                // child
                var parentLine = row.SubLines.Where(prp => prp["LineId"] == subLineNum).FirstOrDefault();
                    // The row total is then rebuilt from every sub-line rather than taken from
                    // qty. For example, sub-lines holding 2 and 3 give a total of 6 once the
                    // second one is set to 4.
                    parentLine["SelectedQty"] = qty;

                // recalculate row qty
                row["SelectedQty"] = row.SubLines.Sum(ln => ln.GetValue<double>("SelectedQty"));
            }
            
            // Shows selected over total, for example "6/10", using the recalculated SelectedQty.
            row["DisplayQty"] = string.Format("{0}/{1}", row["SelectedQty"], row["Quantity"]);

            SetRowVisualTemplate(row); // put newly calculated qty to row

            #endregion

            #region Assign selected qty to sublines or sublines sublines
            // get lp
            var selectedLp = DocumentsTools.FindLicencePlate(header, MasterSuCode);

            // find target sli line for serial or lot
            SubBusinessItemContainer subline = null;
            // With a lot or serial number, a line is chosen only if it has a DistNumber property
            // equal to that number, ignoring case.
            if (!string.IsNullOrEmpty(distNumber))
            {
                subline = selectedLp.Childs[0].Properties.Where(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && prp.Properties.Exists(k => k.Name.EqualsICIC("DistNumber")) &&
                                                    prp.Properties["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            }
            // This covers both an empty distNumber and a lot or serial number that matched
            // nothing. It falls back to the first line with the same ItemCode.
            if (subline == null)
            {
                subline = selectedLp.Childs[0].Properties.Where(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            }

            // The licence-plate line receives the requested qty, not the summed row total computed
            // above.
            subline["SelectedQty"] = qty;

            // if sublines exist
            if (subline.SubLines != null)
            {
                // find particular bin line and subline
                var subSubLine = !string.IsNullOrEmpty(distNumber)
                   ? subline.SubLines.Where(k => k.GetValue("DistNumber", String.Empty).EqualsICIC(distNumber)).FirstOrDefault()
                   : subline.SubLines.First();

                // If no sub-line carries the given DistNumber, the first sub-line takes the
                // quantity instead.
                if(subSubLine == null)
                {
                    subSubLine = subline.SubLines.First();
                }

                subSubLine["SelectedQty"] = qty;

            }

            #endregion

            #region recalculate su quantity

            string manageType = row["ManageType"];

            // Only batch-style rows marked "B", compared ignoring case, get their StorageInfo list
            // rebuilt.
            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase) == true)
            {
                var zeroSu = header.Childs.Where(x => x.Id.Equals("StorageInfo", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                // Clearing first means the list ends up with exactly one entry per current
                // sub-line, with no leftovers from earlier calls.
                zeroSu.Properties.Clear();

                // add sublines FG
                foreach (SubBusinessItemContainer parent in row.SubLines)
                {
                    SubBusinessItemContainer prMasterLp = new SubBusinessItemContainer();
                    prMasterLp.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = parent["DistNumber"] });
                    prMasterLp.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = string.Format("{0}/{1}", parent["SelectedQty"], parent["Quantity"]) });
                    prMasterLp.Properties.Add(new BusinessProperty { Name = "Quantity", Value = parent["Quantity"] });

                    // metadata for title and update call for returned row
                    prMasterLp.Properties.Add(new BusinessProperty { Name = "BinAbsEntry", Value = -1 });
                    prMasterLp.Properties.Add(new BusinessProperty { Name = "AbsEntry", Value = parent["AbsEntry"] });
                    prMasterLp.Properties.Add(new BusinessProperty { Name = "Location", Value = string.Empty });
                    // SubLineId carries the sub-line's LineId, which is the same key the child
                    // lookup above matches CurrentItemSubLineNum against.
                    prMasterLp.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = wmsLineNum });
                    prMasterLp.Properties.Add(new BusinessProperty { Name = "SubLineId", Value = parent["LineId"] });

                    zeroSu.Properties.Add(prMasterLp);
                }
            }
            #endregion

            // The whole mutated header is sent back with status 200, not just the changed row.
            result.Content = new ObjectContent<BusinessItem>(header, new JsonMediaTypeFormatter());
            return result;
        }
    }
}
