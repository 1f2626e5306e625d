/*
 * Merges a multi-batch line item's sub-lines into a parent business item, matching entries by
 * their WMSLineNum property. UpdateParameters first flags the parent sub-lines that share the
 * item's WMSLineNum for deletion. For each of the item's sub-lines it then reuses or appends a
 * parent sub-line slot and posts the child's values into it with the controller's Parameters and
 * SBOCompany. UpdateParameters_Old goes down to bin allocations and serial numbers, matched by
 * LineId and DistNumber. It either appends a new sub-sub-line built from a context, or adds the
 * allocation's quantity onto an existing serial-number entry.
 */
using CylaLia.Base;
using System.Web.Mvc;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        public void UpdateParameters(BusinessItem parent, BusinessItem item)
        {
            int? wmsLineNum = (int?)item["WMSLineNum"];

            // Nothing happens unless the item is multi-batch and carries a WMSLineNum.
            if (item.IsMultiBatch && wmsLineNum != null)
            {


                try
                {
                    var lo_FoundSlines = parent.SubLines.Where(prp => prp.Properties["WMSLineNum"] == wmsLineNum);
                    foreach (var prp in lo_FoundSlines)
                    {
                        prp.MarkedForDeletion = true;
                    }

                    foreach (SubBusinessItemContainer childSubLines in item.SubLines)
                    {
                        // The filter compares against the item's WMSLineNum, not the child's, so
                        // every child resolves to the same parent sub-line once one matches; the
                        // query is lazy and re-runs on each Count() and First().
                        var lo_Found = parent.SubLines.Where(prp => prp["WMSLineNum"] == item["WMSLineNum"]);

                        int subLineNum;
                        if (lo_Found.Count() == 0)
                        {
                            // The new slot is numbered with the current count, so a parent with
                            // three sub-lines gets slot 3.
                            subLineNum = parent.SubLines.Count();
                            parent.SubLines.Add(subLineNum);
                        }
                        else
                        {
                            subLineNum = lo_Found.First()["LineId"];
                        }
                        // First() throws if no parent sub-line carries that LineId, and the
                        // generic catch below rethrows it.
                        var lo_FinSLine = parent.SubLines.Where(prp => prp.Properties["LineId"] == subLineNum).First();

                        // Writes this child's values into the parent sub-line numbered subLineNum.
                        parent.SubLines.PostParameters(this.Parameters, subLineNum, parent, childSubLines, this.Parameters.SBOCompany);

                    }
                }
                catch (SubLinesException ex) { throw ex; }
                catch (Exception ex)
                {
                    throw ex;
                }

            }

        }
        public void UpdateParameters_Old(BusinessItem parent, BusinessItem item)
        {
            // One dictionary serves every iteration, so keys set here (WMSPallet, U_ISC_Pallet)
            // carry into later GetContext calls.
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            if (item.IsMultiBatch)
            {
                Int32? wmsLineNum = (int?)item["WMSLineNum"];
                string itemCode = (string)item["ItemCode"];

                if (wmsLineNum != null)
                {

                    try
                    {
                        // Selects the parent sub-lines whose WMSLineNum equals the item's and
                        // flags each for deletion.
                        foreach (var prp in parent.SubLines.FilterSubLines(prp =>
                           {
                               if (prp.Properties["WMSLineNum"] != wmsLineNum)
                                   return false;
                               else
                                   return true;
                           }))
                        {
                            prp.MarkedForDeletion = true;

                        }


                        item.SubLines.FilterSubLines(prp =>
                        {
                            if (prp["WMSLineNum"] == item["WMSLineNum"])
                                return true;
                            return false;
                        });

                        foreach (SubBusinessItemContainer childSubLine in item.SubLines)
                        {
                            // Keeps only the child's bin allocations that belong to this item's
                            // WMSLineNum.
                            var childBinAllocations = childSubLine.SubLines.FilterSubLines(prp =>
                            {
                                if (prp["WMSLineNum"] == item["WMSLineNum"])
                                    return true;
                                return false;
                            });

                            foreach (SubBusinessItemContainer childItem in childBinAllocations)
                            {

                                // Finds the parent sub-line with the child's LineId; the indexing
                                // of subLines[0] below requires at least one match.
                                var subLines = parent.SubLines.FilterSubLines(prp =>
                                {
                                    if (prp["LineId"] == childSubLine["LineId"])
                                        return true;
                                    return false;
                                });
                                // Narrows to serial numbers whose DistNumber equals the
                                // allocation's; if the sub-line has no SerialNumbers, the ?.
                                // yields null, which the check below counts as zero.
                                subLines = subLines[0]["SerialNumbers"]?.FilterSubLines((Func<SubBusinessItemContainer, bool>)(prp =>
                                {
                                    if (prp["DistNumber"] == childItem["DistNumber"])
                                        return true;
                                    return false;
                                }));

                                // No matching serial number means a new sub-sub-line is built and
                                // appended; otherwise the existing entry is updated in place.
                                if ((subLines?.Count() ?? 0) == 0)
                                {
                                    parameters["WMSPallet"] = "";
                                    var dictionary = parameters;
                                    var contextObject = Contexts.GetContext(parameters);
                                    var businessObject = contextObject.documentBO;
                                    // The pallet column is written only when the document's
                                    // business object defines it.
                                    if (businessObject.ColumnExists("U_ISC_Pallet"))
                                    {
                                        dictionary["U_ISC_Pallet"] = childItem["PalletCode"];
                                    }

                                    childBinAllocations["U_ISC_Pallet"] = childItem["PalletCode"];
                                    var subSubLine = this.PostParameters(contextObject, item, contextObject.info["SubBatch"][0]);

                                    parent.SubLines.Add(subSubLine);
                                }
                                else
                                {
                                    var contextObject = Contexts.GetContext(parameters);
                                    var subSubLine = this.PostParameters(contextObject, item, contextObject.info["Lines"][0]["SubBatch"][0]);



                                    subLines[0]["WMSPallet"] = (string)childItem["WMSPallet"];
                                    subLines[0]["PalletCode"] = (string)childItem["PalletCode"];
                                    // Quantities accumulate: an existing BatchQuantity of 5 plus
                                    // an allocation Quantity of 2 gives 7.
                                    subLines[0]["BatchQuantity"] = (decimal)subLines[0]["BatchQuantity"] + (decimal)childItem["Quantity"];
                                    subLines[0]["AddFlag"] = 0;
                                    subLines[0]["ItemCode"] = itemCode;
                                    subLines[0]["WMSLineNum"] = wmsLineNum;

                                }
                            }
                        }

                    }
                    catch (SubLinesException ex) { throw ex; }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                }
            }
        }

    }
}
