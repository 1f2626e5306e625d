/*
 * Serves a paged JSON list of the batches for one item in one warehouse, less the quantities
 * already entered on the business items in the request. The first posted item acts as the detail
 * document and the second as the header holding item, warehouse, line number and bin. Values
 * written into the header feed a custom query built by CustomQueryManager. The query rows are then
 * reduced by the per-batch quantities taken from sub-lines, or from bin allocations when bins are
 * enabled, of the request items and their unsaved license plates; rows at zero or below are
 * dropped. Finally quantities are divided by the line's NumPerMsr when it is not 1, and the
 * response carries an X-Pagination header.
 */
#region Usings
using CylaLia.Base;
using CylaLia.Base.BatchManager;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Http;
#endregion Usings

namespace CylaLia.WebAPI.Controllers
{
    public partial class BatchNumbersController : BaseController
    {
        /// <summary>
        /// Answers both GET and PUT on one route; the route name is passed again to the pagination
        /// header helper at the end.
        /// </summary>
        [HttpGet, HttpPut, Route("api/BatchNumbers/GetBatchNextBinListForWhsAndItem", Name = "BatchNextBinListForWhsAndItem")]
        public HttpResponseMessage GetBatchNextBinListForWhsAndItem(BusinessItemPlaceholder objects, int page = 0, int pageSize = 10)
        {
            // Replaces each posted item with the session copy found under its WorkflowID, so later
            // steps use the server-held state; items without a session copy stay as posted.
            if (objects != null)
                for (int i = 0; i < objects.BusinessItems.Count; i++)
                {
                    var bi = Session.Get<BusinessItem>(objects.BusinessItems[i].WorkflowID);
                    if (bi != null)
                        objects.BusinessItems[i] = bi;
                }
            // Both counts are filled by ExecuteList through ref parameters and are only used for
            // the pagination header.
            int RecordCount = 0;
            int LimitRecordCount = 0;

            var response = new HttpResponseMessage();
            var connection = Connection;

            var cacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            // The first item is swapped for its cached version from the IoC-registered cache
            // service before it is read as the detail object.
            objects.BusinessItems[0] = cacheService.GetCachedBO(objects.BusinessItems[0]);

            // The request must hold at least two items: index 0 is the detail document, index 1
            // the header with ItemCode, WhsCode, WMSLineNum and BinCode.
            var detailObject = objects.BusinessItems[0];
            var header = objects.BusinessItems[1];
            string query = string.Empty;
            string itemCode = header["ItemCode"];
            string whsCode = header["WhsCode"];
            var binEnabled = connection.BinEnabled(whsCode);
            var transactionWMS = (TransactionWMS)detailObject["TransactionWMS"];
            QueryTypeEnum queryType = connection.IsPFInstalled ? QueryTypeEnum.BatchesForWhsAndItemStatus_BatchesForWhsAndItem : QueryTypeEnum.BatchesForWhsAndItem;

            // These header entries are query fragments and flags read by the custom query built
            // below; "T0" is the table alias they are written for.
            header["StatusBatchForTransaction"] = BatchManager.Manager.BatchQuery.PreparingQueryShowBatchWithStatus(connection, transactionWMS, "T0");
            header["WMSSettingQueueByBatch"] = CylaLia.Base.Tools.BatchTools.Manager.GetOrderByQueryBatchQueue(connection, itemCode, "T0");
            header["BinEnabled"] = binEnabled;
            header["IncludePickAlloc"] = !connection.DisplayBatchAllocatedFromPFPickOrderQuery(transactionWMS);
            // The detail row in the first child whose WMSLineNum equals the header's; null when
            // there is no child or no match, in which case revision falls back to empty and
            // NumPerMsr to 1.
            var line = detailObject.Childs.Count > 0 ? detailObject.Childs[0].Properties.FirstOrDefault(pr => pr.GetValue<int>("WMSLineNum") == header.GetValue<int>("WMSLineNum")) : null;
            if (connection.IsRevisionBasedPicking())
                header["RevisionPickingBasedOnBaseDoc"] = BatchManager.Manager.BatchQuery.PreparingQueryRevisionPickingBasedOnBaseDoc(connection, itemCode, line?.GetValue<string>("Revision", string.Empty) ?? string.Empty, "T0");
            else
                header["RevisionPickingBasedOnBaseDoc"] = "";
            //GetqueryFilter
            header["BinFilterQuery"] = "";
            // Only outbound transactions narrow the query to one bin; single quotes in BinCode are
            // doubled before it goes into the SQL literal.
            if (transactionWMS == TransactionWMS.wmsTransactionOut)
            {
                //bins filter
                string BinCode = header.GetValue<string>("BinCode");
                if (!String.IsNullOrEmpty(BinCode))
                    header["BinFilterQuery"] = "AND T0.\"Loc\" ='" + BinCode.Replace("'", "''") + "'";
            }

            query = CustomQueryManager.Manager.GetQuery(connection, Request, transactionWMS, queryType, detailObject,
                    header, null, header.UserFields, false);
            // Skips page*pageSize rows and takes pageSize rows; page 2 with pageSize 10 starts at
            // row 20.
            List<SimpleBusinessItem> simpleBusinessItems = connection.ExecuteList(query, ref LimitRecordCount, ref RecordCount, page * pageSize, pageSize);
            CylaLia.Base.Tools.ItemQuantityTools.ManageBatch.Manager.PrepareListBatchForWhsRealAvailableQty(transactionWMS, connection, simpleBusinessItems, itemCode, whsCode, null);

            // Names of the quantity columns that must track OnHandQty when it is reduced or scaled
            // below.
            var colNames = CylaLia.Base.Tools.ItemQuantityTools.ListFieldsNameToChangeQty(simpleBusinessItems);

            if (objects != null)
            {
                // Collects the request items plus their license plates whose InDB is false, so
                // quantities entered on those plates are deducted too.
                var bis = new List<BusinessItem>();
                bis.AddRange(objects.BusinessItems);
                objects.BusinessItems.ForEach(bi => bis.AddRange(bi.LicensePlates.Where(lpl => lpl["InDB"] == false)));
                foreach (BusinessItem bi in bis)
                {
                    if (bi.Childs == null || bi.Childs.Count == 0)
                        continue;
                    // The item lines are the child with Id "Items" in any case, or with an empty
                    // Id; items without such a child are skipped.
                    var altItmLine = bi.Childs.FirstOrDefault(c => c.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrEmpty(c.Id));
                    if (altItmLine == null)
                    {
                        continue;
                    }
                    // Only lines for the requested item that carry sub-lines, the batch entries,
                    // are considered.
                    IEnumerable<SubBusinessItemContainer> subBusinessItemContainers = altItmLine.Properties.Where(prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && prp.SubLines.Count > 0);

                    if (subBusinessItemContainers.Count() == 0)
                    {
                        continue;
                    }

                    List<SimpleBusinessItem> batches = new List<SimpleBusinessItem>();
                    List<SimpleBusinessItem> removed = new List<SimpleBusinessItem>();
                    foreach (SubBusinessItemContainer item in subBusinessItemContainers)
                    {
                        foreach (var altItm in item.SubLines)
                        {
                            // For PickAndPack, a sub-line already stored has DbQty taken off its
                            // Quantity, so only the unsaved part is deducted; Quantity 8 with
                            // DbQty 5 leaves 3.
                            if (bi.WorkflowID != null && bi.WorkflowID.Equals("PickAndPack", StringComparison.InvariantCultureIgnoreCase))
                            {
                                if (altItm.Properties.Exists(prp => prp.Name.Equals("InDb", StringComparison.InvariantCultureIgnoreCase)) && altItm.Properties["InDb"] == true)
                                {
                                    var qty = altItm;
                                    qty["Quantity"] -= altItm["DbQty"];
                                }
                            }

                            // With bins, one entry per bin allocation whose LineId matches the
                            // sub-line, with the allocation's quantity and the bin code resolved
                            // from BinAbsEntry; without bins, one entry per sub-line with the
                            // warehouse code as Loc.
                            if (binEnabled)
                            {
                                var lineId = altItm["LineId"];
                                foreach (var binAllocation in item.BinAllocations.Where(b => b["LineId"] == lineId))
                                {
                                    var batch = new SimpleBusinessItem();
                                    batch.Header["DistNumber"] = altItm["DistNumber"];
                                    batch.Header["Quantity"] = binAllocation["Quantity"];
                                    batch.Header["Loc"] = connection.BinCode(binAllocation.GetValue<int>("BinAbsEntry"));
                                    batches.Add(batch);
                                }
                            }
                            else
                            {
                                var batch = new SimpleBusinessItem();
                                batch.Header["DistNumber"] = altItm["DistNumber"];
                                batch.Header["Quantity"] = altItm["Quantity"];
                                batch.Header["Loc"] = item.GetValue<string>("WhsCode");
                                batches.Add(batch);
                            }
                        }
                    }

                    //removing object withc qty =0 from result
                    foreach (var batch in batches)
                    {
                        SimpleBusinessItem o = null;
                        // Matches on DistNumber only, taking the first result row with that batch
                        // number whatever its Loc.
                        o = o = simpleBusinessItems.FirstOrDefault(sbi => sbi.Header.GetValue<string>("DistNumber").Equals(batch.Header.GetValue<string>("DistNumber")));
                        if (o != null)
                        {
                            double value = batch.Header.GetValue<double>("Quantity");
                            double source = o.Header.GetValue<double>("OnHandQty");
                            // OnHandQty 10 minus an entered 4 leaves 6, which is also written to
                            // every quantity column; 10 minus 10 puts the row on the removal list.
                            var result = source - value;
                            o.Header["OnHandQty"] = result;
                            if (result <= 0)
                                removed.Add(o);
                            else
                            {
                                foreach (var itm in colNames)
                                {
                                    o.Header[itm] = result;
                                }
                            }
                        }
                    }
                    // Rows are removed only after all entries of this business item have been
                    // applied.
                    removed.ForEach(sbi =>
                    {
                        simpleBusinessItems.Remove(sbi);
                    });
                }
            }


            // NumPerMsr of the matched line, 1 when there is no line; any other value converts the
            // quantities to that unit.
            var numPerMsr = line != null ? line.GetValue<double>("NumPerMsr", 1) : 1;
            if (numPerMsr != 1)
            {
                // Correct quantity calculation in case of alternative items
                simpleBusinessItems.ForEach(item =>
                {
                    // Divides and rounds to the configured quantity precision, halves away from
                    // zero; 25 with NumPerMsr 12 and precision 2 gives 2.08.
                    item.Header["OnHandQty"] = Math.Round(item.Header["OnHandQty"] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                    foreach (var col in colNames)
                        item.Header[col] = Math.Round(item.Header[col] / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                });
            }


            response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "BatchNextBinListForWhsAndItem", page, pageSize, LimitRecordCount, RecordCount));
            // Serialises the remaining rows of this page as a JSON array of SimpleBusinessItem.
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), simpleBusinessItems.ToArray(), new JsonMediaTypeFormatter());
            return response;
        }
    }
}
