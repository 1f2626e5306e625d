/*
 * Exposes HTTP endpoints on the warehouses controller that move stock between bin locations and
 * list bin locations, plus private helpers that prune lines, serials, batches and bin allocations
 * from a SimpleBusinessItem. Three of the POST endpoints run the same flow. They prepare the
 * company connection, fill a TransactionWMS with the source and target bins and optional item and
 * distribution-number filters, set the transaction type and call ProcessData. The fourth POST
 * endpoint builds AdvancedActionTransfer entries and saves them through BinManager. Every endpoint
 * ends in a finally block that rolls back an open transaction when LastException is set and then
 * calls ReconnectToSecondary.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace CylaLia
{
    [TimeActionFilter]
    public partial class WarehousesController : BaseController
    {
        /// <summary>
        /// Drops every StockTransferLines row whose ItemCode matches itemCode, ignoring case, by
        /// assigning a new filtered list rather than removing in place.
        /// </summary>
        private void removeLines(ref SimpleBusinessItem sbi, string itemCode)
        {
            sbi.SubBusinessItems["StockTransferLines"].SubLines = sbi.SubBusinessItems["StockTransferLines"].SubLines.Where(pr => pr.GetValue<string>("ItemCode").Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) == false).ToList();
        }

        /// <summary>
        /// Finds the first StockTransferLines row with the given LineId, then removes the first of
        /// its child rows whose DistNumber matches, ignoring case; First() throws
        /// InvalidOperationException when either the line or the number is absent.
        /// </summary>
        private void removeSerial(ref SimpleBusinessItem sbi, int lineId, string distNumber)
        {
            sbi.SubBusinessItems["StockTransferLines"].SubLines.Where(
                (pr => pr.GetValue<int>("LineId") == lineId))
                .First().SubLines.Remove(
                sbi.SubBusinessItems["StockTransferLines"].SubLines.Where(pr => pr.GetValue<int>("LineId") == lineId).First()
                .SubLines.Where(prp => prp.Properties["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).First() as SubBusinessItemContainer);
        }

        /// <summary>
        /// Same body as removeSerial, so batch and serial numbers are both located through the
        /// DistNumber property of the line's child rows.
        /// </summary>
        private void removeBatch(ref SimpleBusinessItem sbi, int lineId, string distNumber)
        {
            sbi.SubBusinessItems["StockTransferLines"].SubLines.Where(
                (pr => pr.GetValue<int>("LineId") == lineId)).First().SubLines.Remove(
                sbi.SubBusinessItems["StockTransferLines"].SubLines.Where(pr => pr.GetValue<int>("LineId") == lineId).First()
                .SubLines.Where(prp => prp.Properties["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)).First() as SubBusinessItemContainer);
        }

        /// <summary>
        /// Keeps every StockTransferLines row except those whose LineId equals lineId; an unknown
        /// lineId leaves the list unchanged.
        /// </summary>
        private void removeLine(ref SimpleBusinessItem sbi, int lineId)
        {
            sbi.SubBusinessItems["StockTransferLines"].SubLines = sbi.SubBusinessItems["StockTransferLines"].SubLines.Where(pr => pr.GetValue<int>("LineId") != lineId).ToList();
        }

        /// <summary>
        /// Removes the bin allocations held in one bin together with their transfer lines, both
        /// matched by LineId.
        /// </summary>
        private void removeTransactions(ref SimpleBusinessItem sbi, int binAbsEntry)
        {
            // This query is deferred, but it is bound to the original allocation list object,
            // which the next line replaces rather than modifies, so both filters see the same ids.
            // For example, with allocation rows (LineId 0, BinAbs 5) and (LineId 1, BinAbs 7) and
            // binAbsEntry 5, the ids are {0}.
            var allLineIds = (sbi.SubBusinessItems["StockTransferLinesBinAllocations"].SubLines
                 .Where(pr => pr.GetValue<int>("BinAbs", 0) == binAbsEntry)
                 .Select(pr => (int)pr.Properties["LineId"]));
            sbi.SubBusinessItems["StockTransferLinesBinAllocations"].SubLines = sbi.SubBusinessItems["StockTransferLinesBinAllocations"].SubLines.Where(pr => !allLineIds.Contains((int)pr.Properties["LineId"])).ToList(); ;
            sbi.SubBusinessItems["StockTransferLines"].SubLines = sbi.SubBusinessItems["StockTransferLines"].SubLines.Where(pr => !allLineIds.Contains((int)pr.Properties["LineId"])).ToList(); ;
        }

        /// <summary>
        /// Reduces the on-hand quantities of batch or serial entries by the quantities allocated
        /// outside the given bin. It then keeps only the allocations that belong to that bin.
        /// </summary>
        private void removeBatchesSerials(ref SimpleBusinessItem sbi, int binAbsEntry)
        {
            var subbusdef = "";

            // Picks the first sub-business-item whose rows carry a DistNumber property; that key
            // names the collection of batch or serial entries handled below.
            foreach (var s in sbi.SubBusinessItems)
            {
                if (s.Value.SubLines.Any(prp => prp.Properties.Any(p => p.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase))))
                {
                    subbusdef = s.Key;
                    break;
                }
            }
            // LineIds of allocation rows that have a BinAbs property equal to binAbsEntry; rows
            // without the property are skipped by the Any check.
            var allbinAbs = (sbi.SubBusinessItems["StockTransferLinesBinAllocations"].SubLines
                   .Where(prp => prp.Properties.Any(pr => pr.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase)) && prp.Properties["BinAbs"] == binAbsEntry)
                   .Select(pr => (int)pr.Properties["LineId"]));

            // Allocation rows from all other lines, grouped by LineId, so each group key is a
            // LineId.
            var bins = sbi.SubBusinessItems["StockTransferLinesBinAllocations"].SubLines.Where(pr => !allbinAbs.Contains((int)pr.Properties["LineId"])).ToList().GroupBy(b => b.GetValue<int>("LineId")).ToList();



            var toRemove = new List<SimpleBusinessItem>();
            var listFieldsNameToChangeQty = new List<string>()
            {
                "Quantity",
                "QuantityInOrder",
                "TransactionQty"
            };
            // Only entries whose header AbsEntry equals one of the group keys are adjusted.
            foreach (var i in sbi.SubBusinessItems[subbusdef].Items.Where(item => bins.Any(b => b.Key == (int)item.Header["AbsEntry"])))
            {
                var binabs = (int)i.Header["AbsEntry"];
                var binGroup = bins.First(b => b.Key == binabs);
                var totaltransaction = binGroup.Sum(gsbi => (double)gsbi["Quantity"]);
                // The remainder is OnHandQty minus the summed Quantity of the group; for example,
                // 10 on hand with allocations 4 and 3 leaves 3, so OnHandQty, Quantity,
                // QuantityInOrder and TransactionQty all become 3. Allocations of 4 and 6 leave
                // exactly 0, and the entry is queued for removal.
                double x = (double)i.Header["OnHandQty"] - totaltransaction;
                i.Header["OnHandQty"] = x;
                if (x == 0)
                    toRemove.Add(i);
                else
                {
                    foreach (var f in listFieldsNameToChangeQty)
                        i.Header[f] = x;
                }

            }
            // Removal happens after the loop because removing items from the collection while it
            // is being enumerated would throw.
            foreach (var item in toRemove)
                sbi.SubBusinessItems[subbusdef].Items.Remove(item);
            // Unlike removeTransactions, this keeps only the allocation rows whose LineIds are in
            // the selected bin and discards the rest.
            sbi.SubBusinessItems["StockTransferLinesBinAllocations"].SubLines = sbi.SubBusinessItems["StockTransferLinesBinAllocations"].SubLines.Where(pr => allbinAbs.Contains((int)pr.Properties["LineId"])).ToList(); ;
        }

        #region PostMethods

        /// <summary>
        /// Runs a bin-to-bin transfer through TransactionWMS and returns the numbers of the
        /// documents it created.
        /// </summary>
        [HttpPost]
        [Route("TranserStockDocsFullTransfer")]
        [AppEngineAccess(true)]
        public async Task<HttpResponseMessage> FullTransferStockDocsPostMethod(dynamic postData)
        {
            try
            {
                // The unlock flag from the request is passed to PrepareCompany; CompanyInstance is
                // used right after this call.
                PrepareCompany(Convert.ToBoolean(postData.sapBusinessOne.unlock));
                TransactionWMS transactionWMS = new TransactionWMS(CompanyInstance.CompanyObject);

                // Convert.ToInt32 throws on non-numeric bin codes, which lands in the catch block
                // as a failed response.
                transactionWMS.SourceBinAbsEntry = Convert.ToInt32(postData.sapBusinessOne.fromBinLocationCode);
                transactionWMS.TargetBinAbsEntry = Convert.ToInt32(postData.sapBusinessOne.toBinLocationCode);

                // ItemCode and DistNumber are copied only when itemsToSearch contains a property
                // of that name, matched with EqualsICIC, so absent filters keep their defaults.
                if (((IEnumerable<Newtonsoft.Json.Linq.JProperty>)postData.itemsToSearch.Properties()).Any(k => k.Name.EqualsICIC("ItemCode")))
                    transactionWMS.ItemCode = (string)postData.itemsToSearch.ItemCode.Value;
                if (((IEnumerable<Newtonsoft.Json.Linq.JProperty>)postData.itemsToSearch.Properties()).Any(k => k.Name.EqualsICIC("DistNumber")))
                    transactionWMS.DistNumber = (string)postData.itemsToSearch.DistNumber.Value;
                // A DistNumber of "-1" is turned into null, so the request applies no
                // distribution-number filter.
                if (transactionWMS.DistNumber.EqualsICIC("-1"))
                    transactionWMS.DistNumber = null;

                // Called after both bin entries are set, because it works on those values; the
                // flag and transaction type are set before ProcessData, which performs the
                // transfer.
                transactionWMS.ConvertToSourceTargetEntriesToSystemBinIfNeeded();
                transactionWMS.CreateInternalDocumentWhenToBinIsBlockedForReceiving = true;

                transactionWMS.TransactionType = GetActionFromType(Convert.ToString(postData.sapBusinessOne.actionType));
                transactionWMS.ProcessData();

                return GetResponse(
                    new
                    {
                        IsSuccessful = true,
                        Message = "",
                        CreatedDocNums = transactionWMS.CreatedDocNums
                    });
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // Failures still return HTTP 200, so callers must check IsSuccessful; Message
                // carries the output of Logger.Trace and CreatedDocNums is empty.
                return Request.CreateResponse(
                HttpStatusCode.OK,
                new
                {
                    IsSuccessful = false,
                    Message = Logger.Trace(e),
                    CreatedDocNums = new List<int>()
                });
            }
            finally
            {
                // Rolls back only when the company object is inside a transaction and
                // LastException is set; otherwise the transaction is left as is.
                if ((CompanyInstance?.CompanyObject.InTransaction ?? false) && LastException != null)
                    CompanyInstance.CompanyObject.EndTransaction(BoWfTransOpt.wf_RollBack);

                // Runs on success and failure alike, after any rollback.
                ReconnectToSecondary();
            }

        }
        #endregion
        #region PostMethods

        /// <summary>
        /// Same request handling, response shape and cleanup as FullTransferStockDocsPostMethod,
        /// exposed under a different route.
        /// </summary>
        [HttpPost]
        [Route("TranserStockDocs")]
        [AppEngineAccess(true)]
        public async Task<HttpResponseMessage> TransferStockDocsPostMethod(dynamic postData)
        {
            try
            {
                PrepareCompany(Convert.ToBoolean(postData.sapBusinessOne.unlock));
                TransactionWMS transactionWMS = new TransactionWMS(CompanyInstance.CompanyObject);

                transactionWMS.SourceBinAbsEntry = Convert.ToInt32(postData.sapBusinessOne.fromBinLocationCode);
                transactionWMS.TargetBinAbsEntry = Convert.ToInt32(postData.sapBusinessOne.toBinLocationCode);

                if (((IEnumerable<Newtonsoft.Json.Linq.JProperty>)postData.itemsToSearch.Properties()).Any(k => k.Name.EqualsICIC("ItemCode")))
                    transactionWMS.ItemCode = (string)postData.itemsToSearch.ItemCode.Value;
                if (((IEnumerable<Newtonsoft.Json.Linq.JProperty>)postData.itemsToSearch.Properties()).Any(k => k.Name.EqualsICIC("DistNumber")))
                    transactionWMS.DistNumber = (string)postData.itemsToSearch.DistNumber.Value;
                if (transactionWMS.DistNumber.EqualsICIC("-1"))
                    transactionWMS.DistNumber = null;

                transactionWMS.ConvertToSourceTargetEntriesToSystemBinIfNeeded();
                transactionWMS.CreateInternalDocumentWhenToBinIsBlockedForReceiving = true;

                transactionWMS.TransactionType = GetActionFromType(Convert.ToString(postData.sapBusinessOne.actionType));
                transactionWMS.ProcessData();

                return GetResponse(
                    new
                    {
                        IsSuccessful = true,
                        Message = "",
                        CreatedDocNums = transactionWMS.CreatedDocNums
                    });
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return Request.CreateResponse(
                HttpStatusCode.OK,
                new
                {
                    IsSuccessful = false,
                    Message = Logger.Trace(e),
                    CreatedDocNums = new List<int>()
                });
            }
            finally
            {
                if ((CompanyInstance?.CompanyObject.InTransaction ?? false) && LastException != null)
                    CompanyInstance.CompanyObject.EndTransaction(BoWfTransOpt.wf_RollBack);

                ReconnectToSecondary();
            }

        }
        #endregion
        #region PostMethods

        /// <summary>
        /// Also identical to FullTransferStockDocsPostMethod apart from its route; this route takes
        /// no extra inbound-delivery data.
        /// </summary>
        [HttpPost]
        [Route("TranserStockDocsFromInboundDelivery")]
        [AppEngineAccess(true)]
        public async Task<HttpResponseMessage> TransferStockDocsFromInboundDeliveryPostMethod(dynamic postData)
        {
            try
            {
                PrepareCompany(Convert.ToBoolean(postData.sapBusinessOne.unlock));
                TransactionWMS transactionWMS = new TransactionWMS(CompanyInstance.CompanyObject);

                transactionWMS.SourceBinAbsEntry = Convert.ToInt32(postData.sapBusinessOne.fromBinLocationCode);
                transactionWMS.TargetBinAbsEntry = Convert.ToInt32(postData.sapBusinessOne.toBinLocationCode);

                if (((IEnumerable<Newtonsoft.Json.Linq.JProperty>)postData.itemsToSearch.Properties()).Any(k => k.Name.EqualsICIC("ItemCode")))
                    transactionWMS.ItemCode = (string)postData.itemsToSearch.ItemCode.Value;
                if (((IEnumerable<Newtonsoft.Json.Linq.JProperty>)postData.itemsToSearch.Properties()).Any(k => k.Name.EqualsICIC("DistNumber")))
                    transactionWMS.DistNumber = (string)postData.itemsToSearch.DistNumber.Value;
                if (transactionWMS.DistNumber.EqualsICIC("-1"))
                    transactionWMS.DistNumber = null;

                transactionWMS.ConvertToSourceTargetEntriesToSystemBinIfNeeded();
                transactionWMS.CreateInternalDocumentWhenToBinIsBlockedForReceiving = true;

                transactionWMS.TransactionType = GetActionFromType(Convert.ToString(postData.sapBusinessOne.actionType));
                transactionWMS.ProcessData();

                return GetResponse(
                    new
                    {
                        IsSuccessful = true,
                        Message = "",
                        CreatedDocNums = transactionWMS.CreatedDocNums
                    });
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return Request.CreateResponse(
                HttpStatusCode.OK,
                new
                {
                    IsSuccessful = false,
                    Message = Logger.Trace(e),
                    CreatedDocNums = new List<int>()
                });
            }
            finally
            {
                if ((CompanyInstance?.CompanyObject.InTransaction ?? false) && LastException != null)
                    CompanyInstance.CompanyObject.EndTransaction(BoWfTransOpt.wf_RollBack);

                ReconnectToSecondary();
            }

        }
        #endregion
        /// <summary>
        /// Returns false at the first filter the row fails and true when all filters pass,
        /// including when dicFilters is empty.
        /// </summary>
        private bool fitsSearchCriteria(Dictionary<string, dynamic> dicFilters, BusinessObject Bookmark, PropertyRow pr)
        {
            foreach (var item in dicFilters)
            {
                var v = Bookmark.PossibleProperties.Where(pp => pp.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase));
                // Filters whose key is not among Bookmark's PossibleProperties are ignored instead
                // of failing the row.
                if (v.Count() == 0) continue; 
                if (v.First().IsDateFilter)
                {
                    // Date filters must be in yyyy-MM-dd form and are compared as DateTime values
                    // with the row's column. Other filters compare the row's ValueAsString with
                    // the filter converted to string using !=, which is case-sensitive, although
                    // names are matched ignoring case. For example, a filter value "A1" rejects a
                    // row holding "a1".
                    if (DateTime.ParseExact((string)item.Value, "yyyy-MM-dd", null) != (DateTime)pr.Row.Where(c => c.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase)).First().Value) return false;
                }
                else if (pr.Row.Where(c => c.Name.Equals(item.Key, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault().ValueAsString != Convert.ToString(item.Value)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns every bin location that BinManager reads from the company, wrapped in an object
        /// with a BinLocations property.
        /// </summary>
        [HttpGet]
        [Route("GetBinWithFields")]
        [AppEngineAccess]
        public async Task<HttpResponseMessage> GetBinWithFields()
        {
            try
            {
                PrepareCompany();
                var bm = new BinManager();
                var BinLocations = bm.getBinLocations(CompanyInstance.CompanyObject);
                return GetResponse(
                new
                {
                    BinLocations
                });
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // Unlike the POST endpoints, errors here produce HTTP 500 with LastException as
                // the body.
                return Request.CreateResponse(HttpStatusCode.InternalServerError,
                LastException);
            }
            finally
            {
                if ((CompanyInstance?.CompanyObject.InTransaction ?? false) && LastException != null)
                    CompanyInstance.CompanyObject.EndTransaction(BoWfTransOpt.wf_RollBack);
                ReconnectToSecondary();
            }
        }

        #region PostMethods

        /// <summary>
        /// Builds a planned transfer from rows that the caller has already chosen and saves it
        /// through BinManager, returning a single created document number.
        /// </summary>
        [HttpPost]
        [Route("TranserStockDocsUsingFieldsAndMap")]
        [AppEngineAccess(true)]
        public async Task<HttpResponseMessage> TransferStockDocsUsingFieldsAndMapPostMethod(dynamic postData)
        {
            try
            {
                List<int> DocNums = new List<int>();
                PrepareCompany(Convert.ToBoolean(postData.sapBusinessOne.unlock));

                var bm = new BinManager();

                var atd = new List<AdvancedActionTransfer>();
                int docNumRecipient = 0;
                // Each resultSearchView row must provide BinAbs, ItemCode, DistNumber, Quantity,
                // UOM and DocNumRecipient; a missing one fails on .Value and is reported through
                // the catch block.
                foreach (var at in postData.resultSearchView)
                {
                    atd.Add(new AdvancedActionTransfer()
                    {
                        BinAbsEntry = (int)at.BinAbs.Value,
                        ItemCode = (string)at.ItemCode.Value,
                        DistNumber = (string)at.DistNumber.Value,
                        Quantity = (double)at.Quantity.Value,
                        UOM = (string)at.UOM.Value
                    });
                    // Overwritten on each row, so the last row's DocNumRecipient is used; with no
                    // rows it stays 0.
                    docNumRecipient = (int)at.DocNumRecipient.Value;
                }

                // The target bin and the transfer list are prepared first; the save call then uses
                // the recipient number and its result becomes the created document number.
                bm.EarlyMethodsFromFileds_PrepareForSavePlanTransfer(Convert.ToInt32(postData.sapBusinessOne.toBinLocationCode), atd, CompanyInstance.CompanyObject);
                LastDocumentNumberCreated = Convert.ToInt32(bm.EarlyMethodsFromFileds_SavePlanTransfer(docNumRecipient));
                DocNums.Add(LastDocumentNumberCreated);
                return GetResponse(
                    new
                    {
                        IsSuccessful = true,
                        Message = "",
                        CreatedDocNums = DocNums
                    });
            }
            catch (Exception e)
            {
                Logger.Error(e);
                // The same HTTP 200 failure shape as the other POST endpoints, with an empty
                // CreatedDocNums list.
                return Request.CreateResponse(
                HttpStatusCode.OK,
                new
                {
                    IsSuccessful = false,
                    Message = Logger.Trace(e),
                    CreatedDocNums = new List<int>()
                });
            }
            finally
            {
                if ((CompanyInstance?.CompanyObject.InTransaction ?? false) && LastException != null)
                    CompanyInstance.CompanyObject.EndTransaction(BoWfTransOpt.wf_RollBack);

                ReconnectToSecondary();
            }

        }

        #endregion
    }
}
