/*
 * Merges the selected storage-unit rows of a packaging business item held in session into one
 * pallet, then returns display data for the updated item. The posted item is replaced by its
 * session copy, and the selected rows of its first child are checked for a shared pack instruction
 * or matching layer counts. Summed full boxes are then compared with pallet capacity. Accepted
 * rows get a shared MergeId, are collapsed by item and batch, reinserted, validated again and
 * passed to pallet recalculation, and the item is stored back in session under its workflow ID.
 */
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
	public partial class PackagingController : BaseController
	{
        #region Release's API

        #region LineAPI
        [HttpPut]
        [Route("api/packaging/rowAction/merge")]
        public IHttpActionResult PackagingRowActionMerge(BusinessItem bi, int row = -1)
        {
            // Row is not used yet.
            bi = GetBusinessItemFromSession(bi);
            // Selected rows are collected by reference, so the edits made below change the row
            // objects themselves.
            var toMerge = (bi.Childs[0].Properties.Where(r => (r["Selected"] == true)).ToList());

            CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.PackagingSUMerge,
                CheckPointTypeEnum.ChecksAfterLines, bi);

            // Rows with a null PackInstruction form their own group, so one null and one non-null
            // instruction give two groups.
            var groupedByInstructionsSameItem = toMerge.GroupBy(r => r.GetValue<string>("PackInstruction"));
            bool CanMergeSU = groupedByInstructionsSameItem.Count() == 1;

            if (!CanMergeSU)
            {
                // Single quotes are doubled and null keys become empty strings before the keys are
                // placed in the SQL IN list.
                var instructionsIdsQuoted = groupedByInstructionsSameItem.Select(g => $"'{(g.Key ?? string.Empty).Replace("'", "''")}'");
                int instructionsCount = 0;
                var piInstructions = Connection.ExecuteList($"SELECT * FROM \"@CT_WMS_PKI1\" WHERE \"Code\" IN  ({string.Join(",", instructionsIdsQuoted.ToArray())})", ref instructionsCount);
                var piBasedOnLayer1 = piInstructions.Where(l => l.Header.GetValue<int>("U_Layer") == 1).Select(s => s.Header.GetValue<double>("U_Count"));
                var piBasedOnLayer2 = piInstructions.Where(l => l.Header.GetValue<int>("U_Layer") == 2).Select(s => s.Header.GetValue<double>("U_Count"));
                // Different instructions still qualify when all layer-1 rows share one U_Count and
                // all layer-2 rows share one U_Count. For example, A and B both with 6 and 4 pass.
                if (piBasedOnLayer1.Distinct().Count() == 1 && piBasedOnLayer2.Distinct().Count() == 1)
                {
                    CanMergeSU = true;
                }
            }

            if (CanMergeSU)
            {
                // The sum covers every selected row, and capacity is read from the first group's
                // instruction only.
                var fullBoxesOnPall = groupedByInstructionsSameItem.SelectMany(g => g).Sum(s => s.GetValue<double>("FullBoxesQty"));
                int layersCount = 0;
                var capacityLayers = Connection.ExecuteList($"SELECT \"U_Count\" FROM \"@CT_WMS_PKI1\" WHERE \"Code\" = '{(groupedByInstructionsSameItem.First().Key ?? string.Empty).Replace("'", "''")}'", ref layersCount);
                // The capacity is the product of the first two returned U_Count values. For
                // example, 6 × 4 = 24, so a selection holding 25 full boxes throws.
                var maxFullForPall = capacityLayers[0].Header.GetValue<double>("U_Count") * capacityLayers[1].Header.GetValue<double>("U_Count");

                if (maxFullForPall < fullBoxesOnPall)
                {
                    throw new Exception("Merge  exceed maximum number of boxes on pallete");
                }

                // Remove initial merged
                bi.Childs[0].Properties.RemoveAll(r => (r["Selected"] == true));

                // One GUID is shared by every row of this merge and marks them as a group.
                var guid = Guid.NewGuid().ToString();

                var suNum = (int)toMerge[0]["SUNumber"];

                var counter = 1;
                toMerge.ForEach(mr => {
                    mr["Highlighted"] = "mergedSU";
                    mr["Selected"] = false;
                    mr["MergeId"] = guid;
                    // Numbering uses the count before collapsing. With three rows this gives 1/3,
                    // 2/3 and 3/3.
                    mr["SUNumberDisplay"] = $"{counter}/{toMerge.Count()}";
                    counter++;
                    mr["SUCodeDisplay"] = $"Pallete {suNum}";
                    mr["Order"] = 2;
                });

                // Rows with the same ItemCode and DistNumber collapse into the first row of their
                // group.
                var groupedByItemAndBatch = toMerge.GroupBy(g => new AnonymousKey<string, string>(g.Properties.GetValue<string>("ItemCode"), g.Properties.GetValue<string>("DistNumber")));

                foreach (var groupToUpdateBalance in groupedByItemAndBatch)
                {
                    var itemsOnSameBatch = groupToUpdateBalance.ToList();
                    var firstItem = itemsOnSameBatch[0];
                    for (int itemCounter = 1; itemCounter < itemsOnSameBatch.Count; itemCounter++)
                    {
                        int fullBoxQtyOfLast = 0;
                        int fullBoxQtyOfCurrent = 0;
                        // Both values are added as integers when they parse. Otherwise the stored
                        // values are combined with dynamic +=.
                        if (int.TryParse(firstItem["FullBoxesQty"].ToString(), out fullBoxQtyOfLast) && int.TryParse(itemsOnSameBatch[itemCounter]["FullBoxesQty"].ToString(), out fullBoxQtyOfCurrent))
                        {
                            firstItem["FullBoxesQty"] = fullBoxQtyOfLast + fullBoxQtyOfCurrent;
                        }
                        else
                        {
                            firstItem["FullBoxesQty"] += itemsOnSameBatch[itemCounter]["FullBoxesQty"];
                        }

                        // The absorbed row is dropped from toMerge, because it is already gone
                        // from the child list.
                        toMerge.Remove(itemsOnSameBatch[itemCounter]);
                    }
                }

                if (toMerge.Count == 1)
                {
                    // No merge is happening, it is just one child
                    toMerge[0]["Highlighted"] = "standard";
                    // Removing MergeId lets the single remaining row count as unmerged in the
                    // insertion scan below.
                    toMerge[0].Properties.RemoveAll(pr => pr.Name == "MergeId");
                }

                var inserted = false;
                // Merged rows go just before the first row that has no MergeId, so rows from
                // earlier merges stay ahead. If every row has a MergeId, they are appended.
                for (var id = 0; id < bi.Childs[0].Properties.Count; id++)
                {
                    if (bi.Childs[0].Properties[id].Properties.Count(pr => pr.Name == "MergeId") == 0)
                    {
                        bi.Childs[0].Properties.InsertRange(id, toMerge);
                        inserted = true;
                        break;
                    }
                }

                if (!inserted)
                    bi.Childs[0].Properties.AddRange(toMerge);

                // Validation runs again on the rebuilt row list before pallets are recalculated.
                CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.PackagingSUMerge,
                    CheckPointTypeEnum.ChecksAfterLines, bi);

                RecalculatePallets(bi);
            }

            // This point is also reached when the merge is refused, and then the item is saved and
            // returned unchanged.
            var displayThings = SUPickAndPackTools.GetDisplayData(bi);
            Session.Set(bi.WorkflowID, bi);
            return Content(HttpStatusCode.OK, displayThings);
        }
        #endregion
        #endregion
    }
}
