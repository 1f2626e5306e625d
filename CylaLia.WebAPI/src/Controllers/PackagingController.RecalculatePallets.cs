/*
 * Assigns pallet labels to the lines of a packaging item, marks an item as the last box, and
 * resets line highlighting. RecalculatePallets walks the first child's lines in their current
 * order and labels each MergeId group once. It then sorts those lines by Order.
 * ClearOtherSelections leaves the chosen index untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Barcode;
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Tools.Documents;
using CylaLia.Base.SU;
using System.Web.Http.Results;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : BaseController
    {
        public void RecalculatePallets(BusinessItem bi)
        {
            // Pallet numbers rise once per distinct MergeId, in the order each id is first met.
            int palNum = 1;

            // Records the MergeIds already labelled so that later lines of the same group are
            // skipped.
            Dictionary<string, int> mergeSUs = new Dictionary<string, int>();
            for (int i = 0; i < bi.Childs[0].Properties.Count; i++)
            {
                SubBusinessItemContainer line = bi.Childs[0].Properties[i];

                bool isMergeRow = line.Properties.Count(pr => pr.Name == "MergeId") > 0;
                if (isMergeRow)
                {
                    dynamic mergeId = line["MergeId"];
                    if (!mergeSUs.ContainsKey(mergeId))
                    {
                        // Collects every line with this MergeId, including lines further down.
                        // Example: lines A(M1), B, C(M1), D(M2) give A 1/2 and C 2/2 on Pallet 1,
                        // D 1/1 on Pallet 2, and B blank.
                        List<SubBusinessItemContainer> mergeLines =
                            bi.Childs[0].Properties.Where(pr => pr.Properties.Count(p => p.Name == "MergeId") > 0 && (pr["MergeId"] == mergeId)).ToList();
                        for (int k = 0; k < mergeLines.Count; k++)
                        {
                            mergeLines[k]["SUNumberDisplay"] = $"{k + 1}/{mergeLines.Count}";
                            mergeLines[k]["SUCodeDisplay"] = string.Format("Pallet {0}", palNum);
                        }

                        mergeSUs[mergeId] = mergeLines.Count;

                        palNum++;
                    }
                } else
                {
                    // Lines outside any merge group get empty labels, which clears earlier
                    // results.
                    bi.Childs[0].Properties[i]["SUNumberDisplay"] = "";
                    bi.Childs[0].Properties[i]["SUCodeDisplay"] = "";
                }
            }

            // Sorting comes after labelling, so pallet numbers follow the order before the sort.
            bi.Childs[0].Properties.Sort(ComparePallets);
        }

        private static int ComparePallets(SubBusinessItemContainer first, SubBusinessItemContainer second)
        {
            // Each line needs an integer Order value.
            return first.GetValue<int>("Order").CompareTo(second.GetValue<int>("Order"));
        }

        [HttpPutAttribute, Route("api/packaging/boxes/setlastbox")]
        public IHttpActionResult SetLastBox(BusinessItem bi)
        {
            bi["LastBox"] = true;

            return Content(System.Net.HttpStatusCode.OK, bi);
        }

        internal static void ClearOtherSelections(SubBusinessItemContainers lines, int selectedLine)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (i == selectedLine)
                    continue;

                // A selected merged line returns to mergedSU, so its merge marking is kept.
                if (lines[i]["Highlighted"] == "selected")
                    lines[i]["Highlighted"] = "standard";
                if (lines[i]["Highlighted"] == "merge")
                    lines[i]["Highlighted"] = "standard";
                if (lines[i]["Highlighted"] == "mergedSUSelected")
                    lines[i]["Highlighted"] = "mergedSU";

                lines[i]["Selected"] = false;
            }
        }
    }
}
