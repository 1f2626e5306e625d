/*
 * Web API endpoints that propose, preview and extend packaging box trees, with most of the tree
 * work handed to TreeBuilder. ProposeBoxes first reshapes the posted tree through
 * ExtractMergedItems. That gives one item per unmarked entry of the Items container, holding rows
 * that pair header lines, layer-1 child lines and their batches, plus an optional row of layer-2
 * merged lines. Each such item goes to TreeBuilder in turn with one TreeResult passed by ref, so
 * each call builds on and replaces the previous result. Afterwards the posted boxes are flagged,
 * matching result boxes are highlighted, and the result's boxes are ordered by the number that
 * starts each box name.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : BaseController
    {
        /// <summary>
        /// Builds one new item per kept Items entry, carrying over Id and FullBoxesQty and filling
        /// its sub items with RowData rows. Quantities on the posted lines are changed along the
        /// way, so the input tree is modified too.
        /// </summary>
        private BusinessItem[] ExtractMergedItems(BusinessItem bi)
        {
            // Entries whose Highlighted text contains "mergedSUSelected" are skipped and yield no
            // item.
            var split = bi.SubContainers.First(sb => sb.Id == "Items").SubBusinessItems.Where(sb => !sb["Highlighted"].ToString().Contains("mergedSUSelected")).ToArray();
            List<BusinessItem> result = new List<BusinessItem>();
            for (int i = 0; i < split.Length; i++)
            {
                var subContainer = split[i];

                BusinessItem item = new BusinessItem() { Id = subContainer.Id };
                // Full Boxes Qty Calculations
                item.SetValue("FullBoxesQty", subContainer.GetValue<double>("FullBoxesQty"));

                var headerLines = subContainer.SubBusinessItems.Where(x => x.Id == "HeaderLines").Cast<SimpleBusinessItem>().Select(sb => sb.Header).ToList();
                var childLines = subContainer.SubBusinessItems.Where(x => x.Id == "ChildLines").Cast<SimpleBusinessItem>().Select(sb => sb.Header).ToList();

                // U_Layer splits child lines: 1 marks lines paired with a pack instruction in the
                // row loop, 2 marks merged lines handled after it.
                var mappedChildLines = childLines.Where(x => x.GetValue<int>("U_Layer") == 1).Select(x => x);
                var mergedSU = childLines.Where(x => x.GetValue<int>("U_Layer") == 2).Select(x => x);

                var batch = mappedChildLines.Where(x => x.SubBusinessItems.Any(y => y.Id.Equals("Batches"))).Select(mc => mc.SubBusinessItems.FirstOrDefault(y => y.Id.Equals("Batches")).SubBusinessItems);
                // Keeps only the batch lists of layer-1 lines with at least one selected batch, so
                // the index j used on it later counts those lists, not all child lines.
                var fullBatchSU = batch.Where(b => b.Any(y => y["Selected"] == true)); ;

                var batchSelection = mappedChildLines.Where(mc => mc.SubBusinessItems.Any(y => y.Id.Equals("Batches")) && mc.SubBusinessItems.FirstOrDefault(y => y.Id.Equals("Batches")).SubBusinessItems.Any(y => y["Selected"] == true)).Select(mc => mc.SubBusinessItems.FirstOrDefault(y => y.Id.Equals("Batches")).SubBusinessItems);

                //if batch items aren't selected
                if (batchSelection.Count() == 0)
                {
                    // With no selected batch anywhere, every sub item quantity under header and
                    // child lines is reset to 0 before rows are built.
                    headerLines.ForEach(h => h.SubBusinessItems.ToList().ForEach(c => c.Header["Quantity"] = 0));
                    childLines.ForEach(h => h.SubBusinessItems.ToList().ForEach(c => c.Header["Quantity"] = 0));
                }

                // One row-building pass runs per layer-1 child line, in their order.
                var expLiqId = mappedChildLines.Select(r => r.GetValue<string>("PackInstruction"));

                List<RowData> rows = new List<RowData>();

                for (int j = 0; j < expLiqId.Count(); j++)
                {
                    foreach (var hl in headerLines)
                    {
                        if (hl.SubBusinessItems.First(x => x.Id == "Batches").SubBusinessItems.Count() > 0)
                        {
                            var bachesQty = hl.SubBusinessItems.First(x => x.Id == "Batches").SubBusinessItems.Select(x => x.GetValue<double>("Quantity")).Sum();
                            // If the batches of a header line already add up to that line's own
                            // quantity, their quantities are cleared. This check is repeated on
                            // every pass of the loop.
                            if (bachesQty >= hl.GetValue<double>("Quantity"))
                            {
                                hl.SubBusinessItems.First(x => x.Id == "Batches").SubBusinessItems.ToList().ForEach(x => x.Header.SetValue("Quantity", 0));
                            }
                        }
                    }

                    SubBusinessItem[] headerLine = new SubBusinessItem[] { };
                    SubBusinessItem[] childLine = new SubBusinessItem[] { };
                    SubBusinessItem[] batches = new SubBusinessItem[] { };

                    // The header ItemCode to look for is the text after the first '-' of the pack
                    // instruction, without leading zeros, prefixed with "SH-": "PI-0042" gives
                    // "SH-42". Without a '-', IndexOf is -1 and the whole value is used, so "0042"
                    // also gives "SH-42".
                    int searchStringIdx = expLiqId.ElementAt(j).IndexOf('-');
                    string searchString = "SH-" + expLiqId.ElementAt(j).Substring(searchStringIdx + 1).TrimStart('0');

                    // get Header Lines from Data for custom index
                    if (headerLines.Where(hl => hl.GetValueObject("ItemCode").ToString() == searchString).Count() > 0)
                    {
                        // Every header line with that ItemCode is kept; if none matches,
                        // headerLine stays empty.
                        headerLine = headerLines.Where(hl => hl.GetValueObject("ItemCode").ToString() == searchString).Cast<SubBusinessItem>().ToArray();
                    }
                    // get Child Lines from Data for custom index
                    if (childLines.Count > 0)
                    {
                        // Child lines are matched to pack instructions by position, so the j-th
                        // pack instruction pairs with the j-th layer-1 child line.
                        childLine = mappedChildLines.ElementAtOrDefault(j) != null ? new SubBusinessItem[] { mappedChildLines.ElementAtOrDefault(j) } : new SubBusinessItem[] { };
                    }

                    // When some batch list has a selection, the batch is the first entry of the
                    // j-th such list, which is its first entry overall and not its first selected
                    // one; with no selections, the j-th layer-1 line's whole Batches list is used.
                    if (fullBatchSU.Count() > 0)
                    {
                        var fullBatch = fullBatchSU.ElementAtOrDefault(j);
                        batches = fullBatch != null ? new SubBusinessItem[] { fullBatch.FirstOrDefault() } : new SubBusinessItem[] { };
                    }
                    else
                    {
                        if (batchSelection.Count() > 0)
                        {
                            batches = batchSelection.ElementAtOrDefault(j).Where(x => x["Selected"] == true).ToArray();
                        }
                        else
                        {
                            if (mappedChildLines.Count() > 0)
                            {
                                batches = mappedChildLines.ToArray()[j].SubBusinessItems.First(x => x.Id == "Batches").SubBusinessItems;
                            }
                        }
                    }

                    if (item.SubBusinessItems.Count() < 1)
                    {
                        // A row needs a matched header line and a child line with an ItemCode, and
                        // then holds only the first matching header line; otherwise this pass adds
                        // nothing.
                        if (headerLine.Count() > 0 && (childLine.Count() > 0 && childLine.First().GetValueObject("ItemCode") != null))
                        {
                            rows.Add(new RowData() { header = new SubBusinessItem[] { headerLine.First() }, child = new SubBusinessItem[] { childLine.First() }, batches = batches.ToList() });
                            continue;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    // Reached only when item already has sub items; any child line then gives a
                    // row with all matching header lines, which may be none.
                    if (childLine.Count() > 0)
                    {
                        rows.Add(new RowData() { header = headerLine, batches = batches.ToList(), child = childLine.ToArray() });

                        continue;
                    }
                    else
                    {
                        continue;
                    }
                }
                // Merged layer-2 lines add at most one more row to the item.
                if (mergedSU.Count() > 0)
                {
                    //in this place we are checking previous layer what will be base of MERGEd Product in new container

                    var batchSU = mergedSU.Thru(l => l.SubBusinessItems.Where(b => b.Id.StartsWith("Batches"))).Select(x => new { data = x, sub = x.SuperBusinessItem.SubBusinessItems.Where(z => z.Id != "Batches") });
                    var batch1 = batchSU.Where(x => x.sub.Thru(s => s.Header.Properties.Where(p => p.Name == "MergeId").Select(p => p.Value)).Any());
                    var batch2 = batch1.Thru(b => b.data).Cast<SubBusinessItem>().ToArray();

                    // If any of those siblings carries a MergeId property, the paired batch items
                    // form one mergedSU row directly.
                    if (batch1.Any())
                    {
                        rows.Add(new RowData() { mergedSU = batch2 });

                    }
                    else
                    {
                        var batchQty1 = mergedSU.Where(l => (((int)l.Header.GetValue("U_Layer")) % 2) == 0).Cast<SimpleBusinessItem>().Thru(l => l.SubBusinessItems.Where(i => i.Id == "Items"));

                        // Every Items entry under the merged lines gets Quantity 1 before being
                        // regrouped.
                        batchQty1.ForEach(l => l.Header.SetValue(Constants.Quantity, 1));

                        // step is the sub item count of the first Items entry, and the quantity
                        // set on screen for its first sub item decides how many step-sized blocks
                        // form a group. Example: step 4 and quantity 10 give floor(10 / 4) = 2, so
                        // blocks of 4 sub items are grouped in pairs; a quantity below step still
                        // gives groups of one block.
                        var step = batchQty1.ToArray().FirstOrDefault().SubBusinessItems.Length;

                        // preventing from overdelivery by taking value from quantity set manual on screen
                        var overdeliveryFixBatchQty = batchQty1.ToArray().FirstOrDefault().SubBusinessItems.FirstOrDefault().Header.GetValue(Constants.Rows.Quantity);

                        var splitBy1 = batchQty1.Thru(x => x.SubBusinessItems).Cast<SubBusinessItem>().Chunk(step).Chunk(Math.Max(1, (int)Math.Floor((double)overdeliveryFixBatchQty / step)));

                        var splitBy = splitBy1.ToArray().ToList();

                        // The group is picked by the outer index i, so the i-th kept Items entry
                        // takes the i-th group and only that group's first block becomes its
                        // mergedSU row; with fewer groups than entries, no merged row is added.
                        if (splitBy.ElementAtOrDefault(i) != null)
                        {
                            rows.Add(new RowData() { mergedSU = splitBy.ElementAtOrDefault(i).FirstOrDefault() });
                        }
                    }
                }
                item.SubBusinessItems = rows.ToArray();
                result.Add(item);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Starting result shared by the endpoints: an empty warning list, Status true, and
        /// IgnoreStock from the request.
        /// </summary>
        private TreeResult GetBasicTreeResult(bool IgnoreStock)
        {
            return new TreeResult()
            {
                Warnings = new List<string>(),
                Status = true,
                IgnoreStock = IgnoreStock,
            };
        }

        /// <summary>
        /// result.Data starts as the posted item itself, and each TreeBuilder call may replace
        /// result, so later steps read whatever the last call returned.
        /// </summary>
        [HttpPost]
        public TreeResult ProposeBoxes([FromBody] BusinessItem bi)
        {

            TreeResult result = GetBasicTreeResult(bi.Properties.GetValue<bool>("IgnoreStock"));

            result.Data = bi;
            BusinessItem[] bis = ExtractMergedItems(bi);
            for (int i = 0; i < bis.Length; i++)
            {
                // Items go one at a time and in order; the ref parameter lets each call see the
                // previous call's output.
                GetProposeBoxesTree(bis[i], ref result);
            }

            // Boxes are read from the posted item but compared against the boxes in result.Data,
            // which after TreeBuilder can be a different tree; First throws if the posted item has
            // no Boxes container.
            foreach (var _box in bi.SubContainers.First(s => s.Id == "Boxes").SubBusinessItems)
            {
                _box["Selected"] = true;
                _box.SetProperty("Highlighted", "fisnished");

                foreach (var _item in result.Data.SubContainers.FirstOrDefault(s => s.Id == "Boxes").SubBusinessItems)
                {
                    var diff = false;

                    // Two boxes match when ItemMergeQuantity agrees at every inner-box index of
                    // the result box; the loop stops at the first difference.
                    for (int i = 0; i < _item.SubContainers.FirstOrDefault(s => s.Id == "InnerBoxes").SubBusinessItems.Count; i++)
                    {
                        if ((double)_box["ItemMergeQuantity", i] != (double)_item["ItemMergeQuantity", i])
                        {
                            diff = true;
                            break;
                        }
                    }
                    // Only a posted box keyed "LastBox" marks its matching result boxes as
                    // selected with the "mergedSUSelected" highlight, the same text
                    // ExtractMergedItems checks on Items entries.
                    if (!diff && _box.Key.Equals("LastBox"))
                    {
                        _item["Highlighted"] = "mergedSUSelected";
                        _item["Selected"] = true;
                    }
                }
            }

            if (result.Data.SubContainers.FirstOrDefault(s => s.Id == "Boxes") != null)
            {
                // Sorts by the integer at the start of BoxName, so "10 Large" comes after "9
                // Small", where a plain string compare would put it first. A name without leading
                // digits gives an empty match and Int32.Parse throws.
                result.Data.SubContainers.FirstOrDefault(s => s.Id == "Boxes").SubBusinessItems.Sort((box1, box2) =>
                {
                    Regex box1Regex = new Regex(@"^\d+");
                    Regex box2Regex = new Regex(@"^\d+");

                    Match box1Match = box1Regex.Match(box1.GetValue<string>("BoxName"));
                    Match box2Match = box2Regex.Match(box2.GetValue<string>("BoxName"));

                    int box1Number = Int32.Parse(box1Match.Value);
                    int box2Number = Int32.Parse(box2Match.Value);

                    return box1Number.CompareTo(box2Number);
                });
            }

            return result;
        }

        /// <summary>
        /// On failure the basic result is returned with Status false and the exception attached,
        /// because the assignment from TreeBuilder never took place.
        /// </summary>
        public TreeResult GetExistingDataTree()
        {
            TreeResult result = GetBasicTreeResult(false);

            try
            {
                result = TreeBuilder.GetExistingDataTree();
            }
            catch (Exception ex)
            {
                result.Status = false;
                result.Exception = ex;
            }

            return result;
        }

        /// <summary>
        /// The basic result goes to TreeBuilder by ref, and the returned result replaces it.
        /// </summary>
        [HttpPost]
        public TreeResult PreviewTree([FromBody] BusinessItem bi)
        {
            TreeResult result = GetBasicTreeResult(bi.Properties.GetValue<bool>("IgnoreStock"));

            result = TreeBuilder.GetPreviewTree(bi, ref result);

            return result;

        }

        /// <summary>
        /// Writes TreeBuilder's returned result back through the ref parameter, so ProposeBoxes
        /// sees it on its next iteration.
        /// </summary>
        public void GetProposeBoxesTree(BusinessItem bi, ref TreeResult result)
        {
            result = TreeBuilder.GetProposeBoxesTree(bi, ref result);
        }

        /// <summary>
        /// Returns a fresh result carrying a NotSupportedException and no Data; the same message is
        /// stored in Messages.
        /// </summary>
        [HttpPost]
        public TreeResult Save([FromBody] BusinessItem bi)
        {
            Messages = "Not Supported Yet";
            return new TreeResult() { Exception = new NotSupportedException(Messages) };
        }

        /// <summary>
        /// Handles only requests whose first sub item of the first container parses to an item with
        /// Id "Boxes", in any case; anything else returns the basic result with Status false.
        /// </summary>
        [HttpPost]
        public TreeResult GetTreeWithNewBox([FromBody] BusinessItem bi)
        {
            TreeResult result = GetBasicTreeResult(bi.Properties.GetValue<bool>("IgnoreStock"));

            BusinessItem item = BusinessItemContainer.ParseToRealValues(bi.SubContainers[0].SubBusinessItems[0]);
            if (item.Id.Equals("Boxes", StringComparison.InvariantCultureIgnoreCase))
            {
                bi = new BusinessItemContainer(item);

                // Runs two preview passes. The first container of the first pass's output becomes
                // the base for the second pass, which also receives a new container holding the
                // first sub item from GetBusinessItemContainer. Warnings from both passes are
                // kept, and Data comes from the second.
                TreeResult ext_result_extended = PreviewTree(bi.SubContainers[0], false);
                result.Warnings.AddRange(ext_result_extended.Warnings);
                bi = ext_result_extended.Data.SubContainers[0];
                result.Data = bi;

                TreeResult aTreeResult = PreviewTree(bi, new BusinessItemContainer()
                {
                    SubBusinessItems = new List<SubBusinessItem>()
                    {
                        BusinessItemContainer.GetBusinessItemContainer().SubBusinessItems[0]
                    }}, false);
                result.Data = aTreeResult.Data;
                result.Warnings.AddRange(aTreeResult.Warnings);
            }
            else
            {
                result.Status = false;
            }
            return result;
        }

        /// <summary>
        /// Before the stock-aware preview, Quantity in the Stock container and U_ProLQty in the
        /// PackLayers container are rewritten as double values.
        /// </summary>
        [HttpPost]
        public TreeResult PreviewTreeWithStock([FromBody] BusinessItem bi)
        {
            TreeResult result = GetBasicTreeResult(bi.Properties.GetValue<bool>("IgnoreStock"));

            // The conversion runs only when the runtime type is exactly BusinessItem; any other
            // type goes to TreeBuilder unchanged.
            if (bi.GetType().Equals(typeof(BusinessItem)))
            {
                foreach (var bic in bi.SubContainers)
                {
                    if (bic.Id.ToUpper().Equals(Constants.Containers.Stock))
                    {
                        foreach (var subItem in bic.SubBusinessItems)
                        {
                            subItem.Header.SetProperty("Quantity", Convert.ToDouble(subItem.Header.GetValueObject("Quantity", CultureInfo.CurrentCulture).ToString()));
                        }
                    }
                    else if (bic.Id.ToUpper().Equals(Constants.Containers.PackLayers))
                    {
                        foreach (var subItem in bic.SubBusinessItems)
                        {
                            subItem.Header.SetProperty("U_ProLQty", Convert.ToDouble(subItem.Header.GetValueObject("U_ProLQty", CultureInfo.CurrentCulture).ToString()));
                        }
                    }
                }
            }

            result = TreeBuilder.GetPreviewTreeWithStock(bi, ref result);
            return result;
        }
    }
}
