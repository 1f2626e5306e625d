/*
 * Lists serial and batch records for an item and edits the serial and batch allocations held in a
 * posted document model, working through ServiceManager.CompanyService, SAP Business One
 * recordsets and EmptySerialManager. The listing endpoints take their bin entry, units and
 * document type from request headers and fetch records with GetSerials. They drop entries marked
 * InDB and report the remaining count in the PAGINATION_COUNT response header. The update
 * endpoints first copy each key of the BatchRequest onto the property of that name and apply the
 * change to the document lines. They then delete emptied lines of the item and run FillByLine and
 * two further document passes. SerialNumberCheck sets each sub line's InDB state, runs the
 * document's serial and bin check, then always puts the user message back on empty serials and,
 * after an SAP error, takes the affected serials out of the document.
 */
using OpenNETCF.IoC;
using System.Net;
using System.Net.Http;
using System.Security;
using System;
using System.Web.Http;
using CylaLia.Core.Server.Services;
using Force.DeepCloner;
using NLog;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Managers;
using System.Globalization;
using CylaLia.Base.Caches;
using CylaLia.Base.Extensions;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using SapB1 = SAPbobsCOM;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;
using CylaLia.Core2;
using CylaLia.Core2.Caching;
using CylaLia.Base.ORM;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SerialNumbersController : CylaLia.Base.BaseController
    {

        #region GetLotSerials 
        /// <summary>
        /// Header-driven overload: takes the first value of the ItemBinInfo_ABSEntry,
        /// Get_Remaining_UnitsOfMeasureToExport and DocType headers, falling back to -1, 1 and an
        /// empty string. A blank bin header value returns an empty list, and a non-numeric bin or
        /// units value makes Convert.ToInt32 throw FormatException. Otherwise the six-argument
        /// overload runs with skip 0 and take null, so the whole list comes back unpaged.
        /// </summary>
        public List<SimpleBusinessItem> GetBatchSerials(string itemCode)
        {
            var itemBinInfo = "-1";
            var exists = Request.Headers.TryGetValues("ItemBinInfo_ABSEntry", out var values);
            if (exists)
                itemBinInfo = values.ToList()[0];

            var units = 1;
            var unitsExists = Request.Headers.TryGetValues("Get_Remaining_UnitsOfMeasureToExport", out var valuesUnits);
            if (unitsExists)
                units = Convert.ToInt32(valuesUnits.ToList()[0]);

            var docType = "";
            var docTypeExists = Request.Headers.TryGetValues("DocType", out var valueDocType);
            if (docTypeExists) 
                docType = valueDocType.ToList()[0];

            return string.IsNullOrWhiteSpace(itemBinInfo) ? new System.Collections.Generic.List<SimpleBusinessItem>() : GetBatchSerials(itemCode, 0, null, Convert.ToInt32(itemBinInfo), units , docType);
        }
        /// <summary>
        /// The fixed bin entry of -1 means GetLotSerials never appends the RemainingDummy marker
        /// for calls through this overload.
        /// </summary>
        public List<SimpleBusinessItem> GetBatchSerials(string itemCode, int skip, int? take)
        {
             return GetBatchSerials(itemCode, skip, take, -1, 1, "");
        }
        /// <summary>
        /// Gets the list from GetLotSerials and, when take has a value, vets only the entry at
        /// index skip before paging. A removed entry shifts the next one into that slot (i-- undoes
        /// the loop's i++), so the loop keeps checking position skip until an entry is kept, then
        /// returns Skip(skip).Take(take). Example: skip 2, take 10, entries at indexes 2 and 3 both
        /// InDB, entry 4 kept: two removals, totalRecords drops by 2, and the page starts with the
        /// former entry 4. If the list shrinks to skip entries or fewer, an empty list is returned
        /// without the count header.
        /// </summary>
        public List<SimpleBusinessItem> GetBatchSerials(string itemCode, int skip, int? take, int _itemBinInfoEntry, int units, string docType)
        {

            var list = GetLotSerials(itemCode, _itemBinInfoEntry, units);
            int totalRecords = list.Count;

            // Matches a sub line of this item (case-insensitive) that has child lines of its own;
            // only batches holding such a line are vetted at all.
            Func<SubBusinessItemContainer, bool> conditionPredicate =
            prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && (prp.SubLines.Count > 0);

            // Keeps totalRecords equal to the list length, so the count header reports what is
            // left after removals.
            Action<SimpleBusinessItem> actionRemoveAction = sbi =>
            {
                list.Remove(sbi);
                totalRecords--;
            };

            if (take.HasValue)
            {
                for (int i = skip; i < take.Value + skip; i++)
                {
                    if (list.Count > skip)
                    {
                        SimpleBusinessItem batch = list[i];
                        if (batch.SubItems.Exists(bn => bn.SubLines.Exists(conditionPredicate)))
                        {
                            // The batch qualifies if any sub item holds a matching line, but
                            // current is taken only from the sub item whose Id is Items (any case)
                            // or empty.
                            SubBusinessItemContainer current = batch.SubItems.Find(bn => bn.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase)|| string.IsNullOrEmpty(bn.Id)).SubLines.Find(conditionPredicate);
                            // A line whose DistNumber is the empty-serial value and which has no
                            // child lines is an empty-serial edit; such a line is kept even when
                            // it carries InDB.
                            bool emptySerialEdit = EmptySerialManager.Manager.IsSerialEmpty(current["DistNumber"]) && current.SubLines.Count == 0;

                            // Entries whose matched line carries the InDB property leave both the
                            // list and the count.
                            if (current.Properties
                                    .Exists(k => k.Name.EqualsICIC("InDB")
                                    && k.Name.EqualsICIC("InDB"))
                                    && !emptySerialEdit)
                            {
                                actionRemoveAction.Invoke(batch);
                                i--;
                                continue;
                            }
                        }
                        // The entry at skip was kept or never vetted, so the page is cut and
                        // returned at once.
                        Response.Headers.Add("PAGINATION_COUNT", totalRecords.ToString());

                        return list.Skip(skip).Take(take.Value).ToList();
                    }
                    else return new List<SimpleBusinessItem>();
                }
            }
            // Reached when take is null (everything from skip on) or zero (the loop never runs and
            // the page is empty).
            Response.Headers.Add("PAGINATION_COUNT", totalRecords.ToString());
            return take.HasValue ? list.Skip(skip).Take(take.Value).ToList() : list.Skip(skip).ToList();
        }   
        /// <summary>
        /// Same header handling as the single-argument GetBatchSerials, without DocType, with skip
        /// and take supplied by the caller.
        /// </summary>
        public List<SimpleBusinessItem> GetReleasedSerials(string itemCode, int skip, int? take)
        {
            var itemBinInfo = "-1";
            var exists = Request.Headers.TryGetValues("ItemBinInfo_ABSEntry", out var values);
            if (exists)
                itemBinInfo = values.ToList()[0];

            var units = 1;
            var unitsExists = Request.Headers.TryGetValues("Get_Remaining_UnitsOfMeasureToExport", out var valuesUnits);
            if (unitsExists)
                units = Convert.ToInt32(valuesUnits.ToList()[0]);

            if (string.IsNullOrWhiteSpace(itemBinInfo))
                return new System.Collections.Generic.List<SimpleBusinessItem>();
            else
                return GetReleasedSerials(itemCode, skip, take, Convert.ToInt32(itemBinInfo), units);
        }
        /// <summary>
        /// A bin entry of -1 selects the implicit list from GetImplicitReleasedSerials; any other
        /// value goes to GetExplicitReleasedLotSerials. The filtering and paging below work as in
        /// the six-argument GetBatchSerials, including vetting only the entry at index skip.
        /// </summary>
        public List<SimpleBusinessItem> GetReleasedSerials(string itemCode, int skip, int? take, int _itemBinInfoEntry, int units)
        {
            List<SimpleBusinessItem> list = (_itemBinInfoEntry == -1) ?
                GetImplicitReleasedSerials(itemCode) :
                GetExplicitReleasedLotSerials(itemCode, _itemBinInfoEntry, units);

            int totalRecords = list.Count;

            Func<SubBusinessItemContainer, bool> conditionPredicate =
            prp => prp["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && (prp.SubLines.Count > 0);

            Action<SimpleBusinessItem> actionRemoveAction = sbi =>
            {
                list.Remove(sbi);
                totalRecords--;
            };

            if (take.HasValue)
            {
                // Removing an entry and stepping i back keeps the check on position skip; the
                // first kept entry ends the method.
                for (int i = skip; i < take.Value + skip; i++)
                {
                    if (list.Count > skip)
                    {
                        SimpleBusinessItem batch = list[i];
                        if (batch.SubItems.Exists(bn => bn.SubLines.Exists(conditionPredicate)))
                        {
                            SubBusinessItemContainer current = batch.SubItems.Find(bn => bn.Id.Equals("Items", StringComparison.InvariantCultureIgnoreCase) || string.IsNullOrEmpty(bn.Id)).SubLines.Find(conditionPredicate);
                            bool emptySerialEdit = EmptySerialManager.Manager.IsSerialEmpty(current["DistNumber"]) && current.SubLines.Count == 0;

                            if (current.Properties
                                    .Exists(k => k.Name.EqualsICIC("InDB")
                                    && k.Name.EqualsICIC("InDB"))
                                    && !emptySerialEdit)
                            {
                                actionRemoveAction.Invoke(batch);
                                i--;
                                continue;
                            }
                        }
                        Response.Headers.Add("PAGINATION_COUNT", totalRecords.ToString());

                        return list.Skip(skip).Take(take.Value).ToList();
                    }
                    else return new List<SimpleBusinessItem>();
                }
            }
            // Also covers take = 0, where the loop body never runs.
            Response.Headers.Add("PAGINATION_COUNT", totalRecords.ToString());
            return take.HasValue ? list.Skip(skip).Take(take.Value).ToList() : list.Skip(skip).ToList();
        }
        #endregion 

        #region Private  A
        /// <summary>
        /// Builds the automatic serial list for an item. For invoices and delivery notes, matched
        /// by their enum names in the DocType header, it reads the document's serial rows by the
        /// AbsEntry header (0 when absent). It then fetches a session-bound deep copy, clears its
        /// sub items, and rewrites the key and empty DistNumber of the first binable entry. Other
        /// document types get the plain GetSerials result unchanged.
        /// </summary>
        private List<SimpleBusinessItem> GetImplicitBatchSerials(string itemCode)
        {
            var docmentType = Request.Headers.TryGetValues("DocType", out var value);
            var absentryHeader = Request.Headers.TryGetValues("AbsEntry", out var valueAbsEntry);
            var absEntryinDoc = 0;
            if (absentryHeader)
            {
                absEntryinDoc = Convert.ToInt32(valueAbsEntry.ToList()[0]);
            }

            // value is null when the DocType header is missing; value?.ToList()[0] then yields
            // null, so neither comparison matches.
            if (((SapB1.BoObjectTypes.oInvoices.ToString() == value?.ToList()[0])) || ((SapB1.BoObjectTypes.oDeliveryNotes.ToString() == value?.ToList()[0])))
            {
                using (Recordset rs = (Recordset)DbHelpers.GetRecordset($"SELECT OSRN.ItemCode,OSRN.DistNumber FROM OSRN INNER JOIN OSRI ON OSRN.SysNumber = OSRI.SysNumber AND OSRN.ItemCode = OSRI.ItemCode where OSRI.AbsEntry = {absEntryinDoc}"))
                {
                    // The break at the end of the body means at most the first row is compared
                    // with itemCode.
                    rs.MoveFirst();
                    while (!rs.EoF)
                    {
                        if (rs.Fields.Item("ItemCode").Value.ToString() != itemCode)
                        {
                            Request.CreateErrorResponse(HttpStatusCode.NotFound, "No results found in 'Get Serials'. Probably Checkboxes 'Batch' and 'Serial' are not active in item's settings");
                        }
                        else
                        {
                            itemCode = rs.Fields.Item("ItemCode").Value.ToString();
                        }
                        break;
                    }
                }

                // The session idle timeout from the session cache and the current session Id go
                // with the request. DeepClone gives a deep copy, so the edits below change only
                // this copy.
                var batchSerials = ServiceManager.CompanyService.GetSerials(itemCode, SapB1.BoItemSerialType.bost_Autmatic, true, Convert.ToInt32(GetCache(CacheType.session).Get("WebApiIdleTimout")), (Session.Current as Session).Id, true).DeepClone();

                // Clearing SubItems leaves only headers and keys in the returned entries.
                foreach (var sbi in batchSerials) sbi.SubItems = new List<SubBusinessItem>();

                // Only the first entry whose IsBinable header parses as true is changed;
                // bool.Parse throws on any value other than True or False.
                var batchIsBinable = batchSerials.Find(i => i.Header["IsBinable"] != null && Boolean.Parse(i.Header["IsBinable"].ToString()) == true);
                if (batchIsBinable is not null)
                {
                    // Groups[0] is the whole match, brackets included. Example: Key "x[C:W01]y"
                    // with itemCode A1 gives code "[C:W01]" and the new Key "[A1][C:W01][][0][]";
                    // with no match, code is empty and the Key becomes "[A1][][0][]".
                    string code = Regex.Match(batchIsBinable.Key, @"\[C:(.+?)\]").Groups[0].Value;
                    batchIsBinable.Key = 
                        $"[{itemCode}]" + code + "[][0][]";
                }

                // An entry carrying InDB but no DistNumber header gets the empty-serial user
                // message in the request language.
                if (batchIsBinable is not null)
                {
                    if (
                        batchIsBinable.Properties.Exists(delegate (BusinessProperty p)
                        {
                            return p.Name.EqualsICIC("InDB") && p.Name.EqualsICIC("InDB");
                        }) && batchIsBinable.Header["DistNumber"] is null
                    )
                        batchIsBinable.Header["DistNumber"] = EmptySerialManager.Manager.UserMessage(this.Language());
                }

                return batchSerials;
            }
            // No session data, no copy and no clearing of sub items on this path.
            return ServiceManager.CompanyService.GetSerials(itemCode, SapB1.BoItemSerialType.bost_Autmatic, true);
        }
        /// <summary>
        /// Same flow as GetImplicitBatchSerials, but GetSerials is asked for available items
        /// (bost_AvailableItems) on both paths.
        /// </summary>
        private List<SimpleBusinessItem> GetImplicitReleasedSerials(string itemCode)
        {
            var docmentType = Request.Headers.TryGetValues("DocType", out var value);
            var absentryHeader = Request.Headers.TryGetValues("AbsEntry", out var valueAbsEntry);
            var absEntryinDoc = 0;
            if (absentryHeader)
            {
                absEntryinDoc = Convert.ToInt32(valueAbsEntry.ToList()[0]);
            }
            if (((SapB1.BoObjectTypes.oInvoices.ToString() == value?.ToList()[0])) || ((SapB1.BoObjectTypes.oDeliveryNotes.ToString() == value?.ToList()[0])))
            {
                using (Recordset rs = (Recordset)DbHelpers.GetRecordset($"SELECT OSRN.ItemCode,OSRN.DistNumber FROM OSRN INNER JOIN OSRI ON OSRN.SysNumber = OSRI.SysNumber AND OSRN.ItemCode = OSRI.ItemCode where OSRI.AbsEntry = {absEntryinDoc}"))
                {
                    rs.MoveFirst();
                    while (!rs.EoF)
                    {
                        if (rs.Fields.Item("ItemCode").Value.ToString() != itemCode)
                        {
                            Request.CreateErrorResponse(HttpStatusCode.NotFound, "No results found in 'Get Serials'. Probably Checkboxes 'Batch' and 'Serial' are not active in item's settings");
                        }
                        else
                        {
                            itemCode = rs.Fields.Item("ItemCode").Value.ToString();
                        }
                        break;
                    }
                }

                // Same session arguments and deep copy as the automatic list, here for available
                // items.
                var batchSerials = ServiceManager.CompanyService.GetSerials(itemCode, SapB1.BoItemSerialType.bost_AvailableItems, true, Convert.ToInt32(GetCache(CacheType.session).Get("WebApiIdleTimout")), (Session.Current as Session).Id, true).DeepClone();

                foreach (SimpleBusinessItem sbi in batchSerials) sbi.SubItems = new List<SubBusinessItem>();

                // The delegate returns false for entries without an IsBinable header, so only
                // entries whose header parses as true are found.
                SimpleBusinessItem batchIsBinable = batchSerials.Find(delegate (SimpleBusinessItem i)
                {
                    if (i.Header["IsBinable"] != null)
                        return bool.Parse(i.Header["IsBinable"].ToString()) == true;

                    return false;
                });
                if (batchIsBinable is not null)
                {
                    // Same key rewrite as in GetImplicitBatchSerials: the whole [C:...] match is
                    // kept, with the item code in front and "[][0][]" after it.
                    string code = Regex.Match(batchIsBinable.Key, @"\[C:(.+?)\]").Groups[0].Value;
                    batchIsBinable.Key =
                        $"[{itemCode}]" + code + "[][0][]";
                }

                if (batchIsBinable is not null)
                {
                    if (
                        batchIsBinable.Properties.Exists(delegate (BusinessProperty p)
                        {
                            return p.Name.EqualsICIC("InDB") && p.Name.EqualsICIC("InDB");
                        }) && batchIsBinable.Header["DistNumber"] is null
                    )
                        batchIsBinable.Header["DistNumber"] = EmptySerialManager.Manager.UserMessage(this.Language());
                }

                return batchSerials;
            }
            // Documents other than invoices and delivery notes receive the uncopied GetSerials
            // result with its sub items.
            return ServiceManager.CompanyService.GetSerials(itemCode, SapB1.BoItemSerialType.bost_AvailableItems, true);
        }
        /// <summary>
        /// Reads DocType and Document_ABSEntry from the headers, keeping "" and 0 when a header is
        /// missing or has no values, then builds the list via addBatchSerials. Only a positive bin
        /// entry appends the RemainingDummy marker.
        /// </summary>
        private List<SimpleBusinessItem> GetLotSerials(string itemCode, int itemBinInfoEntry, int units)
        {
            var absentryHeader = 0;
            var documentType = "";

            var docmentType = Request.Headers.TryGetValues("DocType", out var value);
            if (docmentType)
            {
                if (value.ToList().Count() > 0)
                {
                    documentType = value.ToList()[0];
                }

            }

            var requestAbsentry = Request.Headers.TryGetValues("Document_ABSEntry", out var valueAbsEntry);
            if (requestAbsentry)
            {
                if (valueAbsEntry.ToList().Count() > 0)
                {
                    // A non-numeric header value makes Convert.ToInt32 throw.
                    absentryHeader = Convert.ToInt32(valueAbsEntry.ToList()[0]);
                }

            }

            var batchSerials = addBatchSerials(itemBinInfoEntry, units, documentType, absentryHeader, itemCode);

            // The marker becomes part of the list that GetBatchSerials pages and counts.
            if (itemBinInfoEntry > 0)
                addRemainSerialsForLaterMatching(batchSerials);

            return batchSerials;
        }
        /// <summary>
        /// Appends a marker entry whose NumberOfItems is the list length before the add plus
        /// loopCounter. The initializer is evaluated before Add, so with 5 entries and loopCounter
        /// 0 the marker holds 5 and the list grows to 6.
        /// </summary>
        private void addRemainSerialsForLaterMatching(List<SimpleBusinessItem> batchSerials, int loopCounter = 0)
        {
            batchSerials.Add(new SimpleBusinessItem
            {
                Key = "RemainingDummy",
                Header = new BusinessHeader() { { "NumberOfItems", batchSerials.Count + loopCounter } }
            });
        }
        private List<SimpleBusinessItem> addBatchSerials(int itemBinInfoEntry, int units, string documentType, int AbsEntry, string itemCode)
        {

            List<SimpleBusinessItem> batchSerials = new List<SimpleBusinessItem>();
            // Only the exact document type "oDeliveryNotesBinAllocation" asks for available items;
            // every other value, including "", asks for the automatic list.
            var source = documentType == "oDeliveryNotesBinAllocation" ? SapB1.BoItemSerialType.bost_AvailableItems : SapB1.BoItemSerialType.bost_Autmatic;
            // The deep copy means later removals and marker additions change only this list.
            batchSerials = ServiceManager.CompanyService.GetSerials(itemCode, source, true).DeepClone();
            return batchSerials;

        }
        #endregion 

        #region Private functions
        /// <summary>
        /// Applies one batch change to the document lines of item. A line without an AbsEntry
        /// property is added onto the batch line with the same item code, LineNum equal to its
        /// LineId and SerialOrBatch "bost_Batch". A line with AbsEntry is added onto the line with
        /// that AbsEntry, but only while the total stays within OnHandQty. A removedLine that is
        /// InDB with an AbsEntry header then has its document line deleted. Nothing happens when
        /// document or its Lines is null.
        /// </summary>
        private void UpdateSerialBatch(Document document, BusinessItemContainer item, SubBusinessItemContainer line, SubBusinessItemContainer removedLine)
        {
            
            if (document != null && document.Lines != null)
            {
                if (!line.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")))
                {
                    Line attachLine = document.Lines.FirstOrDefault(l => l.ItemCode.Equals(item["ItemCode"].ToString(), StringComparison.InvariantCultureIgnoreCase) && (l.LineNum == Convert.ToInt32(line.Properties["LineId"])) && ((string)l.Properties["SerialOrBatch"] == "bost_Batch"));
                    if (attachLine is not null)
                    {
                        attachLine.Quantity += Convert.ToDouble(line["Quantity"]);
                        attachLine.ItemCode = item["ItemCode"].ToString();
                    }
                }
                else

                if (line.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")))
                {
                        Line updateLine = document.Lines.FirstOrDefault(l => l.ItemCode.Equals(item["ItemCode"].ToString(), StringComparison.InvariantCultureIgnoreCase) && l.Properties["AbsEntry"].ToString() == line["AbsEntry"].ToString());
                        if (updateLine is not null)
                        {
                            double newAllocatedQuantity = updateLine.Quantity + Convert.ToDouble(line["Quantity"]);
                            // Example: 3 already allocated and 2 more requested with OnHandQty 4
                            // gives 5, above 4, so the line is left as it was and no error is
                            // raised.
                            if (newAllocatedQuantity <= line["OnHandQty"])
                            {
                                updateLine.Quantity = newAllocatedQuantity;
                                updateLine.ItemCode = item["ItemCode"].ToString();
                            }
                        }
                }

                // Runs after the add above, so an add and a removal can both be applied in one
                // call.
                if (removedLine.Properties.Exists(k => k.Name.EqualsICIC("InDB") && k.Name.EqualsICIC("InDB")) && removedLine.Header["AbsEntry"] != null)
                {
                    Line removeLine = document.Lines.FirstOrDefault(l => l.ItemCode.Equals(item["ItemCode"].ToString(), StringComparison.InvariantCultureIgnoreCase) && Convert.ToInt32(l.Properties["AbsEntry"]) == Convert.ToInt32(removedLine.Header["AbsEntry"]));
                    if (removeLine is not null) document.Lines.Remove(removeLine);
                }

                
            }
        }
        #endregion

        #region SerialNumberCheck
        /// <summary>
        /// Marks each sub line, of the lines and of their bin allocations, with its InDb state,
        /// runs the explicit fill and series passes, then runs SerialAndBinChecker and returns its
        /// result. An SAP CompanyException becomes a SecurityException with the same message. The
        /// finally block runs either way to restore the user message for empty serials and, only
        /// after such an exception, to take the affected serials out of the DI document.
        /// </summary>
        [HttpPost]
        public SubBusinessItemContainer SerialNumberCheck(Document document)
        {
            document.FilledByFixer = false;

            foreach (LineAllocation lineAllocation in document.Lines)
            {
                // A sub line with an InDb property passes itself to SetInDbState; any other passes
                // false.
                foreach (SubBusinessItemContainer sl in lineAllocation.SubLines)
                    if(sl.Properties.Exists(k => k.Name.EqualsICIC("InDb")))
                        document.SetInDbState(sl);
                        else
                        document.SetInDbState(false);

                foreach (BusinessItemContainer bn in lineAllocation.BinAllocations) foreach (SubBusinessItemContainer sl in bn.SubLines)
                    if(sl.Properties.Exists(k => k.Name.EqualsICIC("InDb")))
                        document.SetInDbState(sl);
                        else 
                        document.SetInDbState(false);

            }

            // The explicit fill and series pass run before the check, so the check works on the
            // lines they produce.
            FillablesFixer fF = new FillablesFixer(document);
            fF.FillExplicit();

            document.SeriesFixer();

            SubBusinessItemContainer subLine = default;
            // Set only in the catch, so the removals in the finally block happen only after an SAP
            // error.
            bool sapErrorInfo = false;
            try
            {
                subLine = document.SerialAndBinChecker(true, true, false);
            }
            catch (SapB1.SAPbobsCOM.CompanyException e)
            {
                sapErrorInfo = true;
                // The finally block still runs before this exception leaves the method, so the
                // pass below sees sapErrorInfo true.
                throw new SecurityException($"{e.Message}");
            }
            finally
            {
                foreach (LineAllocation item1 in document.Lines)
                {
                    foreach (SubBusinessItemContainer line in item1.SubLines)
                    {
                        // With both MngMethod and IssuePriBy present and MngMethod equal to
                        // bomm_OnEveryTransaction, the manual-serial value is tested instead of
                        // the line's DistNumber; otherwise DistNumber itself is tested.
                        bool emptySerialEdit = EmptySerialManager.Manager.IsSerialEmpty(line.Properties.Exists(z => z.Name.EqualsICIC("MngMethod")) && line.Properties.Exists(z => z.Name.EqualsICIC("IssuePriBy")) && line.Properties["MngMethod"].ToString() == SapB1.BoManageMethod.bomm_OnEveryTransaction.ToString() ? EmptySerialManager.Manager.ManualSerial() : line["DistNumber"]);

                        // Only InDB lines with an empty serial get the display message.
                        if (line.Properties
                                .Exists(k => k.Name.EqualsICIC("InDB")
                                && k.Name.EqualsICIC("InDB"))
                                && emptySerialEdit)
                        {
                            line["DistNumber"] = EmptySerialManager.Manager.UserMessage(Language());
                        }


                        if (sapErrorInfo && line.Header.Exists(k => k.Name.EqualsICIC("DistNumber")))
                        {

                            // Bin values come from the first child with a BinData header; without
                            // one, the ?. chain passes null for all three.
                            document.RemoveFromDiDocument(
                                item1["ItemCode"].ToString(),
                                line.Header.GetValue<String>("DistNumber"),
                                line.SubLines.Find(cl => cl.Header.Exists(k => k.Name.EqualsICIC("BinData")))?.Header["BinAbsEntry"]?.ToString().ToInt(),
                                line.SubLines.Find(cl => cl.Header.Exists(k => k.Name.EqualsICIC("BinData")))?.Properties["AbsEntry"]?.ToString().ToInt(),
                                line.SubLines.Find(cl => cl.Header.Exists(k => k.Name.EqualsICIC("BinData")))?.Properties["InDB"]?.ToString().ToBool()
                            );
                        }

                    }
                }
                // Second pass for lines whose children carry InDB: a non-empty InDB value clears
                // the header DistNumber and ExpDate, and the user message is put back when the
                // serial was empty.
                foreach (LineAllocation item in document.Lines)
                {
                    foreach (SubBusinessItemContainer line in item.SubLines)
                        if (line.SubLines.Exists(x => x.Properties.Exists(p => p.Name.EqualsICIC("InDB"))))
                        {

                            SubBusinessItemContainer sliBin = line.SubLines.Find(x => x.Properties.Exists(p => p.Name.EqualsICIC("InDB")));
                            // Computed before the header values are cleared below, so it reflects
                            // the serial as it was before clearing.
                            bool emptySerialEdit = EmptySerialManager.Manager.IsSerialEmpty(line.Properties.Exists(z => z.Name.EqualsICIC("MngMethod")) && line.Properties.Exists(z => z.Name.EqualsICIC("IssuePriBy")) && line.Properties["MngMethod"].ToString() == SapB1.BoManageMethod.bomm_OnEveryTransaction.ToString() ? EmptySerialManager.Manager.ManualSerial() : line["DistNumber"]);

                            if (sliBin.Properties["InDB"].ToString() != "")
                            {
                                line.Header["DistNumber"] = null;
                                line.Header["ExpDate"] = null;
                            }

                            if ((sliBin.Properties["InDB"].ToString() != "") && emptySerialEdit)
                            {

                                line["DistNumber"] = EmptySerialManager.Manager.UserMessage(Language());
                            }

                            if (sapErrorInfo && line.Header.Exists(k => k.Name.EqualsICIC("DistNumber")))
                            {
                                // Same removal as in the first pass, but with the bin values of
                                // the InDB child.
                                document.RemoveFromDiDocument(item["ItemCode"].ToString(), line.Header["DistNumber"]?.ToString(), sliBin.Header["BinAbsEntry"]?.ToString().ToInt(), sliBin.Properties["AbsEntry"]?.ToString().ToInt(),sliBin.Properties["InDB"]?.ToString().ToBool());
                            }
                        }

                }

            }

            // Only reached when the checker did not throw, so subLine holds the checker's result.
            return subLine;
        }
        #endregion

        #region UpdateBatch
        /// <summary>
        /// Alias with the same behaviour as UpdateSerialBatch(BatchRequest).
        /// </summary>
        [HttpPost]
        public SubBusinessItemContainer UpdateLot(BatchRequest request)
        {
            return UpdateSerialBatch(request);
        }
        /// <summary>
        /// Copies every key of request onto the BatchRequest property of that name by reflection; a
        /// key with no public property of that name makes GetProperty return null and SetValue
        /// throw. After the batch change, lines of the item with no base DocEntry and a zero
        /// quantity total are dropped. FillByLine then runs on the first remaining line of the
        /// item, followed by the document's quantity and fill passes. The returned Data is the sub
        /// line the client sent.
        /// </summary>
        [HttpPost]
        public SubBusinessItemContainer UpdateSerialBatch(BatchRequest request)
        {
            foreach (var kV in request) typeof(BatchRequest).GetProperty(kV.Key).SetValue(request, kV.Value);

            UpdateSerialBatch(request.Document, request.Item, request.Data, request.RemovedData);

            // A line with no sub lines sums to 0, so it is also removed when it has no base
            // document.
            request.Document.Lines.RemoveAll(l => {
                return
                    l.ItemCode.EqualsICIC(request.Item["ItemCode"].ToString()) &&
                    l.Base.DocEntry == null &&
                    l.SubLines.Sum(x => Convert.ToDouble(x["Quantity"])) == 0;

                    });
            ;
            // FindIndex yields -1 when no line of the item is left, and FillByLine receives that
            // value. The second argument is true here, whereas UpdateNotInBatch passes false.
            request.Document.FillByLine(request.Document.Lines.FindIndex(l => l.ItemCode.EqualsICIC(request.Item["ItemCode"].ToString())), true);

            request.Document.QuantityChangedFixer();

            request.Document.FillablesFixer();

            return request.Data;
        }
        #endregion

        #region UpdateNotInBatch
        /// <summary>
        /// Same pipeline as UpdateSerialBatch, but with the not-in-batch change and FillByLine
        /// called with false. The returned Data carries the DistNumber as rewritten by the private
        /// UpdateNotInBatch.
        /// </summary>
        [HttpPost]
        public SubBusinessItemContainer UpdateNotInBatch(BatchRequest request)
        {
            foreach (var kV in request) typeof(BatchRequest).GetProperty(kV.Key).SetValue(request, kV.Value);

            UpdateNotInBatch(request.Document, request.Item, request.Data, request.RemovedData);

            request.Document.Lines.RemoveAll(l => {
                return
                    l.ItemCode.EqualsICIC(request.Item["ItemCode"].ToString()) &&
                    l.Base.DocEntry == null &&
                    l.SubLines.Sum(x => Convert.ToDouble(x["Quantity"])) == 0;

            });
            request.Document.FillByLine(request.Document.Lines.FindIndex(l => l.ItemCode.EqualsICIC(request.Item["ItemCode"].ToString())), false);

            request.Document.QuantityChangedFixer();

            request.Document.FillablesFixer();

            return request.Data;
        }
        #endregion

        #region UpdateNotInBatch
        /// <summary>
        /// Alias that runs UpdateNotInBatch(BatchRequest).
        /// </summary>
        [HttpPost]
        public SubBusinessItemContainer UpdateSerialNotInBatch(BatchRequest request)
        {
            return UpdateNotInBatch(request);
        }
        #endregion

        #region Private Functions B

        /// <summary>
        /// Applies one serial change that is not part of a batch. A DistNumber equal to the
        /// manual-serial value is first replaced by the user message. After that, a new line is
        /// added, an existing InDB line is topped up and an InDB removedData line is deleted, each
        /// when its own condition holds.
        /// </summary>
        private void UpdateNotInBatch(Document document, BusinessItemContainer item, SubBusinessItemContainer data, SubBusinessItemContainer removedData)
        {

            data["DistNumber"] = (data["DistNumber"].ToString() != EmptySerialManager.Manager.ManualSerial()) ? data["DistNumber"].ToString() : EmptySerialManager.Manager.UserMessage(Language());
            // Stays 0 unless a child carries a BinData header; the first such child supplies the
            // bin.
            var binAbsEntry = 0;
            if (data.SubLines.Exists(x => x.Header.Exists(k => k.Name.EqualsICIC("BinData"))))
            {
                SubBusinessItemContainer sliBin = data.SubLines.Find(x => x.Header.Exists(k => k.Name.EqualsICIC("BinData")));
                binAbsEntry = Convert.ToInt32(sliBin.Header["BinAbsEntry"]);
            }
            // The short-circuit && reads MngMethod only when DistNumber now equals the user
            // message; if MngMethod is then bomm_OnEveryTransaction, the manual-serial value is
            // tested instead of DistNumber.
            bool emptySerialEdit = EmptySerialManager.Manager.IsSerialEmpty((data["DistNumber"]).Equals(EmptySerialManager.Manager.UserMessage(Language())) && data.Properties["MngMethod"].ToString() == SapB1.BoManageMethod.bomm_OnEveryTransaction.ToString() ? EmptySerialManager.Manager.ManualSerial() : data["DistNumber"]);

            // A new line is added when neither data nor any of its children carries InDB, or when
            // the serial is an empty-serial edit.
            if (
                (!data.Properties
                    .Exists(k => k.Name.EqualsICIC("InDB")
                    && k.Name.EqualsICIC("InDB")) &&
                    !data.SubLines.Exists(k => k.Properties.Exists(p => p.Name.EqualsICIC("InDB")))) ||
                emptySerialEdit)
            {

                try
                {
                    // The expiry date defaults to the SAP date from GetSAPDateTime and is sent as
                    // MM/dd/yyyy in the invariant culture. An exception from the add, or its error
                    // flag, ends the request with an exception, as a failed bin allocation does.
                    document.AddLineWithSerialTypeNotInBatch<bool>(
                            item.Header.GetValue<string>("ItemCode"),
                            item.Header.GetValue<double>("MaxAllocatableQuantity"),
                            item.Header.GetValue<double>("MaxAllocatableQuantityInSales"),
                            data.GetValue<string>("DistNumber"),
                            data.GetValue<DateTime>("ExpDate", SAPDateExtensions.GetSAPDateTime()).DateTimeToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                            out bool errorDuringAdd,
                            Convert.ToDouble(data["Quantity"]),
                            data.GetValue<string>("WhsCode"),
                            data.GetValue<int?>("LineId"),
                            data.GetValue<int>("AbsEntry").ToString(),
                            binAbsEntry,
                            emptySerialEdit
                        );
                    if (errorDuringAdd)
                        throw new Exception("Item allocation fault.");
                }
                catch { throw; }
            }
            // Not exclusive with the add above: an InDB empty-serial edit with an AbsEntry header
            // is both added and used to top up the existing line.
            if (data.Properties
                           .Exists(k => k.Name.EqualsICIC("InDB")
                           && k.Name.EqualsICIC("InDB")) && data.Header.Exists(k => k.Name.EqualsICIC("AbsEntry")))
            {
                Line updateLine = document.Lines.FirstOrDefault(l => l.ItemCode.Equals(item["ItemCode"].ToString(), StringComparison.InvariantCultureIgnoreCase) && l.Properties["AbsEntry"].ToString() == data["AbsEntry"].ToString());
                if (updateLine is not null)
                {
                    // Any exception in this block is caught and ignored; a quantity already
                    // written before it stays in place.
                    try
                    {
                        double newAllocatedQuantity = updateLine.Quantity + Convert.ToDouble(data["Quantity"]);
                        // The OnHandQty cap works as in the private UpdateSerialBatch: a total
                        // above it leaves the line unchanged.
                        if (newAllocatedQuantity <= data["OnHandQty"])
                        {
                            updateLine.Quantity = newAllocatedQuantity;
                            updateLine.ItemCode = item["ItemCode"].ToString();
                            // If the serial-managed child of the updated line has an empty
                            // DistNumber, that child gets the user message.
                            if (EmptySerialManager.Manager.IsSerialEmpty(updateLine.SubLines.Find(k => k.Properties.Exists(p => p.Name.EqualsICIC("ManagementMethod")) && k.Properties["ManagementMethod"].Equals(CylaLia.Core2.BoManageMethod.SerialManaged.AsString())).Header.GetValue<string>("DistNumber")))
                                updateLine.SubLines.Find(k => k.Properties.Exists(p => p.Name.EqualsICIC("ManagementMethod")) && k.Properties["ManagementMethod"].Equals(CylaLia.Core2.BoManageMethod.SerialManaged.AsString())).Header["DistNumber"] = EmptySerialManager.Manager.UserMessage(Language());
                        }
                    }
                    catch { }
                }
            }

            // Deletes the document line whose AbsEntry matches the header of an InDB removedData.
            if (removedData.Properties.Exists(k => k.Name.EqualsICIC("InDB") && k.Name.EqualsICIC("InDB")) && removedData.Header["AbsEntry"] != null)
            {
                Line removeLine = document.Lines.FirstOrDefault(l => l.ItemCode.Equals(item["ItemCode"].ToString(), StringComparison.InvariantCultureIgnoreCase) && Convert.ToInt32(l.Properties["AbsEntry"]) == Convert.ToInt32(removedData.Header["AbsEntry"]));
                if (removeLine is not null) document.Lines.Remove(removeLine);
            }
        }

        /// <summary>
        /// Moves a serial between bin allocations of itemCode. Unless addToRepartition is set, the
        /// sub line's BinData child supplies AbsEntry, bin and quantity. That entry is taken out of
        /// the line holding the AbsEntry, and actLine's sub lines are cleared when its quantity is
        /// 0. It is then re-added to the bin when the bin entry is non-zero. With addToRepartition,
        /// the line's own header values are added as a bin allocation, and a false result throws
        /// "Item allocation fault.".
        /// </summary>
        public void SerialAndBinUpdate(Document document, string itemCode, SubBusinessItemContainer line, bool addToRepartition = false)
        {

            bool created = false;
            if (!addToRepartition)
            {
                SubBusinessItemContainer sliBin = line.SubLines.Find(x => x.Header.Exists(k => k.Name.EqualsICIC("BinData")));
                int absEntry = Convert.ToInt32(sliBin.Properties["AbsEntry"]);
                int? binAbsEntry = Convert.ToInt32(sliBin.Header["BinAbsEntry"]);
                double quantity = Convert.ToDouble(sliBin.Header["Quantity"]);
                // actLine is the first line of the item with a child whose AbsEntry equals the bin
                // child's AbsEntry; updateLine is then looked up by actLine's own AbsEntry
                // property.
                Line actLine = document.Lines.Find(l => l.ItemCode.EqualsICIC(itemCode) && l.SubLines.Find(w => Convert.ToInt32(w["AbsEntry"]).Equals(absEntry)) != null);
                if (actLine != null)
                {
                    Line updateLine = document.Lines.Find(l => l.ItemCode.EqualsICIC(itemCode) && l.Properties["AbsEntry"].ToString() == actLine.Properties["AbsEntry"].ToString());
                    if (updateLine is not null)
                    {
                        SubBusinessItemContainer sliBase = updateLine.SubLines.Find(x =>
                        x.Header.Exists(k => k.Name.EqualsICIC("AbsEntry")) && x.Header["AbsEntry"].ToInt().Equals(absEntry)
                        );

                        if (sliBase != null)
                        {
                            updateLine.SubLines.Remove(sliBase);
                            // The quantity subtracted is the BinData child's header Quantity.
                            updateLine.Quantity -= quantity;
                            if (actLine.Quantity == 0)
                            {
                                actLine.SubLines.Clear();
                            }
                        }


                    }

                    // Set whenever actLine was found, whether or not a child was removed, so the
                    // re-add below can still run.
                    created = true;
                }
                // On this path addToRepartition is false, so the block after this one does not
                // run. The add here takes DistNumber, Quantity and WhsCode from the line's child
                // whose header AbsEntry equals absEntry. It also takes the transaction type of the
                // first child with an AbsEntry header, or else with a TransType header, cut at the
                // first '[' ("A[B]" gives "A").
                if (
                    (binAbsEntry.HasValue && binAbsEntry.Value is not 0 && created &&
                    !document.AddBinAllocationWithSerialTypeNotInBatch(
                    itemCode,
                    line.SubLines.Find(x =>
                        x.Header.Exists(k => k.Name.EqualsICIC("AbsEntry")) &&
                        x.Header["AbsEntry"].ToInt().Equals(absEntry)
                    ).GetValue<string>("DistNumber"),
                    Convert.ToDouble(line.SubLines.Find(x =>
                        x.Header.Exists(k => k.Name.EqualsICIC("AbsEntry")) &&
                        x.Header["AbsEntry"].ToInt().Equals(absEntry)
                    )["Quantity"]),
                    binAbsEntry.Value,
                    line.SubLines.Find(x =>
                        x.Header.Exists(k => k.Name.EqualsICIC("AbsEntry")) &&
                        x.Header["AbsEntry"].ToInt().Equals(absEntry)
                        ).GetValue<string>("WhsCode"),
                    line.GetValue<int?>("LineId"),
                    (line.SubLines.Find(x => x.Header.Exists(k => k.Name.EqualsICIC("AbsEntry"))).GetValue<string>("TransType") ??
                        line.SubLines.Find(x => x.Header.Exists(k => k.Name.EqualsICIC("TransType"))).GetValue<string>("TransType")
                        ).Split('[')[0]
                    ))
                    )
                    addToRepartition = false;
            }

            // The item type comes from the first child with an ItemType header, falling back to
            // the TransType child, and is cut at the first '['.
            if (addToRepartition && !document.AddBinAllocationWithSerialTypeNotInBatch(
                itemCode,
                line.Header.GetValue<string>("DistNumber"),
                Convert.ToDouble(line.Header["Quantity"]),
                line.Header.GetValue<int>("BinAbsEntry"),
                line.Header.GetValue<string>("WhsCode"),
                line.GetValue<int?>("LineId"),
                (
                    line.SubLines.Find(x => x.Header.Exists(k => k.Name.EqualsICIC("ItemType"))).GetValue<string>("ItemType") ??
                    line.SubLines.Find(x => x.Header.Exists(k => k.Name.EqualsICIC("TransType"))).GetValue<string>("TransType")
                ).Split('[')[0]
            ))
                throw new Exception("Item allocation fault.");


        }
        #endregion

        /// <summary>
        /// Returns true only for an inventory transfer request of item type. In that case a
        /// bin-allocated sub line's BinAbsEntry child must differ from its AbsEntry child, and the
        /// answer is then the result of document.CheckIfSerialBatchExists for the item, the bin of
        /// that child's BinData entry and its DistNumber. The first such sub line decides the
        /// answer, and an empty-serial placeholder yields false. Other document types, and
        /// documents with no such sub line, give false.
        /// </summary>
        [HttpPost]
        public bool IsDistributionNumberInUse(int absEntry, [FromBody] BusinessItemContainer item)
        {
            Document document = item as Document;
            foreach (SubBusinessItemContainer subBusinessItem in (
                    from x in document.Lines.SelectMany(m => m.SubLines)
                    where x.SubLines.Exists(e => IdExtensions.EqualsIC(e.Id, "BinData"))
                    select x))
            {
                var binAbsEntry = subBusinessItem.SubLines.Find(delegate (SubBusinessItemContainer q)
                {
                    return q.Header.Exists(delegate (BusinessProperty w)
                    {
                        return CylaLia.Base.Extensions.StringExtensions.EqualsICIC(w.Name, "AbsEntry");
                    });

                });
                // Matched with string.Equals, an ordinal, case-sensitive comparison with
                // BinAbsEntry.
                var distNumber = subBusinessItem.SubLines.Find(delegate (SubBusinessItemContainer k)
                {
                    return k.Properties.Exists(delegate (BusinessProperty h)
                    {
                        return h.Name.Equals("BinAbsEntry");
                    });

                });

                if (distNumber != null && Convert.ToInt32(distNumber.Properties["BinAbsEntry"]) != Convert.ToInt32(binAbsEntry.Properties["AbsEntry"]))
                {     
                    if (Convert.ToInt32(document.SapDocument.DocObjectCode) == (int)SapB1.BoObjectTypes.oInventoryTransferRequest && document.SapDocument.DocType == CylaLia.Core2.BoDocumentTypes.dDocument_Items)
                        return EmptySerialManager.Manager.UserMessage(Language()).Equals(distNumber.Header.GetValue<string>("DistNumber")) ? false : document.CheckIfSerialBatchExists(item["ItemCode"].ToString(), distNumber.SubLines.Find(cl => cl.Header.Exists(k => k.Name.EqualsICIC("BinData")))?.Header["BinAbsEntry"]?.ToString().ToInt(), distNumber.Header.GetValue<string>("DistNumber"));
                }
            }
            return false;

        }


        /// <summary>
        /// Looks through the available-item serials of itemCode for a record in the same bin (0
        /// when binAbsEntry is null) with the same DistNumber as serialBatch. A record carrying an
        /// AbsEntry equal to serialBatch's is skipped, so the edited record does not match itself.
        /// Returns true when such a record exists.
        /// </summary>
        [HttpPost]
        public bool CheckIfSerialBatchExists(string itemCode, SubBusinessItemContainer serialBatch, int? binAbsEntry = null)
        {
            return ServiceManager.CompanyService.GetSerials(itemCode, SapB1.BoItemSerialType.bost_AvailableItems, true).Find(k =>
                k.SubItems.Find(v =>
                    v.SubLines.Find(w => w["BinAbsEntry"].Equals(binAbsEntry ?? 0) &&
                    w["DistNumber"].Equals(serialBatch["DistNumber"])
                    && !w.Properties.Exists(q => q.Name.Equals("AbsEntry") && q["AbsEntry"].Equals(serialBatch.Properties["AbsEntry"]))) != null) != null) != null;
        }
    }
}
