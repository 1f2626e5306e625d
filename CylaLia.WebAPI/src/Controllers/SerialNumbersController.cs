/*
 * Returns a paged list of serial numbers for one item and warehouse line, then nets out serials
 * already recorded in the posted document data. The request body carries business items: the last
 * is the document line, and the second-to-last is the document, which is swapped for its cached
 * copy to reach the TransactionWMS. A custom query, chosen by whether PF is installed, is run for
 * the requested page. The rows are then reduced by walking the posted items and their license
 * plates: moved serials are removed, empty-serial and edited quantities are subtracted, and rows
 * left at zero on hand are dropped.
 */
using CylaLia.Base;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Batches;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Core2;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class SerialNumbersController : BaseController
    {
         [HttpGet]
            [HttpPut]
            [Route("api/SerialNumbers/GetSerialListForWhsAndItem", Name = "SerialListForWhsAndItem")]
            public HttpResponseMessage GetSerialListForWhsAndItem(BusinessItemPlaceholder objects,
                int page = 0,
                int pageSize = 10,
                bool displayAll = false)
            {
                int totalRecords = 0;
                int totalPages = 0;
                var response = new HttpResponseMessage();
                WMSConnection Connection = this.Connection;
                // The body must hold at least two business items, since both the second-to-last
                // and the last are indexed directly; the header is replaced by its cached copy
                // before TransactionWMS is read from it.
                var bi = objects.BusinessItems[objects.BusinessItems.Count - 2];
                var _cache = RootWorkItem.Services.Get<IBOCacheService>();
                bi = _cache.GetCachedBO(bi);
                var line = objects.BusinessItems[objects.BusinessItems.Count - 1];
                string itemCode = line["ItemCode"];
                TransactionWMS tran = (TransactionWMS)bi["TransactionWMS"];
                QueryTypeEnum queryType = Connection.IsPFInstalled
                    ? QueryTypeEnum.SerialListForWhsAndItem
                    : QueryTypeEnum.SerialListForWhsAndItemNoPF;
                // These two values are written onto the line before GetQuery receives it, so the
                // generated SQL can depend on pick-allocation handling and the serial allocation
                // expression.
                line["IncludePickAlloc"] = !Connection.DisplayBatchAllocatedFromPFPickOrderQuery(tran);
                line["SerialAllocQty"] = SerialTools.GetAllocValueSQL(tran, Connection);
                // BaseDocType is copied to BaseDocumentType only when it parses as an integer; a
                // non-numeric value leaves BaseDocumentType untouched.
                if (line.Header.Exists(prp => prp.Name.Equals("BaseDocType")))
                {
                    int baseDocType;
                    if (int.TryParse(line["BaseDocType"], out baseDocType))
                        line["BaseDocumentType"] = line["BaseDocType"];
                }

                // Later steps read BinAbsEntry from the header, so a header that only has BinAbs
                // gets that value under the BinAbsEntry name.
                if (!line.Header.Exists(prp => prp.Name.Equals("BinAbsEntry")))
                    line.Header["BinAbsEntry"] = line.Header["BinAbs"];

                // "-1" marks that bin filtering is off; any other value is the bin code used later
                // to keep only sub-lines whose Location matches it.
                string binLoc = (line.Header.Exists(k => k.Name.EqualsICIC("BinEnabled")) && line["BinEnabled"]) ? Connection.BinCode((int)line.Header["BinAbsEntry"]) : "-1";

                string query = CustomQueryManager.Manager.GetQuery(Connection, base.Request, tran, queryType, bi, line, null,
                    line.UserFields);
                query = AddGroupByEmptyDistNumber(query, Connection.IsHana);
                // With displayAll the page size becomes -1, and ExecuteList receives an offset of
                // page*pageSize; for example, page 2 with size 10 starts at row 20.
                if (displayAll)
                    pageSize = -1;
                var resList = Connection.ExecuteList(query, ref totalRecords, ref totalPages, page*pageSize, pageSize);

                // The outbound case needs both MngMethod and IssuePriBy on the header, with
                // MngMethod "R" and IssuePriBy 1; only then is an empty serial code added to the
                // match list below.
                bool mngMethod = line.Header.Exists(z => z.Name.EqualsICIC("MngMethod")) &&
                                 line.Header.Exists(z => z.Name.EqualsICIC("IssuePriBy"));
                var mngMethodOutbound = mngMethod && line["MngMethod"].Equals("R") && line["IssuePriBy"].Equals(1);

                if (objects != null)
                {
                    // The list starts with the posted items themselves and then adds every license
                    // plate from them that carries the requested item code.
                    var licensePlates = new List<BusinessItem>();
                    licensePlates.AddRange(objects.BusinessItems);
                    objects.BusinessItems.ForEach(businessItem => licensePlates.AddRange(DocumentsTools.GetLicensePlatesByItemCode(businessItem.LicensePlates.ToList(), itemCode)));

                    foreach (var licensePlate in licensePlates)
                    {
                        if (licensePlate.Childs.Count > 0 && licensePlate.Childs[0].Properties.Count > 0)
                        {
                            // Only entries in the first child whose ItemCode matches the requested
                            // item, ignoring case, are considered; if they have no sub-lines, the
                            // line's own first child is used instead.
                            var props = licensePlate.Childs[0].Properties.Where(prp => prp.Properties.Exists(pr => pr.Name.Equals("ItemCode")) && prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                            var lineSubLines = props.SelectMany(prp => prp.SubLines);
                            if (!lineSubLines.Any() && line != null && line.Childs.Count > 0)
                            {
                                lineSubLines = line.Childs[0].Properties;
                            }
                            if (!binLoc.Equals("-1"))
                            {
                                lineSubLines = lineSubLines.Where(k => !k.Properties.Exists(pr => pr.Name.Equals("Location")) || (k.Properties.Exists(pr => pr.Name.Equals("Location")) && k.Properties["Location"].Equals(binLoc, StringComparison.InvariantCultureIgnoreCase)));
                            }

                            // Sub-lines are keyed by DistNumber unless the first one has a
                            // SerialNumber property, in which case every sub-line is grouped by
                            // SerialNumber.
                            string prpName = "DistNumber";
                            if (lineSubLines.Count() > 0 && lineSubLines.First().Properties.Where(pr => pr.Name == "SerialNumber").Count() > 0)
                            {
                                prpName = "SerialNumber";
                            }
                            var groupedMoved =
                                lineSubLines.Where(k => k.Properties.Exists(a => a.Name.EqualsICIC(prpName)))
                                    .GroupBy(gr => (string)gr[prpName]).ToList();

                            // Serials listed directly on the matching entries are added as further
                            // groups, so serialCodes covers both sub-lines and explicit serial
                            // numbers.
                            groupedMoved.AddRange(
                                props.SelectMany(prp => prp.SerialNumbers)
                                    .GroupBy(gr => (string)gr["SerialNumber"]).ToList());
                            List<string> serialCodes = groupedMoved.Select(sr => sr.Key).ToList();

                            if (mngMethodOutbound)
                                serialCodes.Add("");

                            var existing = resList.Where(sbi => serialCodes.Contains((string)sbi.Header["DistNumber"])).ToList();
                            // The empty-serial group is the first group keyed by an empty string,
                            // or one where a member's DistNumber or SerialNumber equals the item
                            // code.
                            var emptySerialGroup =
                                groupedMoved.Where(
                                    q =>
                                        q.Key.Equals("") ||(
                                            q.Any(
                                                w =>
                                                    (w.Properties.Exists(k => k.Name.EqualsICIC("DistNumber")) &&
                                            (w.Properties["DistNumber"] == line["ItemCode"]))
                                                    ||
                                                    (w.Properties.Exists(k => k.Name.EqualsICIC("SerialNumber")) &&
                                                        (w.Properties["SerialNumber"] == line["ItemCode"]))
                                            )
                                          )
                                    )
                                    .FirstOrDefault();
                            // Only members in the line's bin, or with no BinAbs, and not flagged
                            // InDb count; for example, quantities 2 and 1 give 3.
                            int emptySerialCount = emptySerialGroup == null
                                ? 0
                                : emptySerialGroup.Where(k => !k.Properties.Exists(s => s.Name.EqualsICIC("BinAbs")) || (k.Properties.Exists(s => s.Name.EqualsICIC("BinAbs")) && k.Properties["BinAbs"] == line.Header["BinAbsEntry"]))
                                    .Where(h => !h.Properties.Exists(u => u.Name.EqualsICIC("InDb"))).Sum(v => Convert.ToInt32(v["Quantity"]));
                            // A positive BinAbsEntry means the line is bin-managed; then only
                            // sub-lines whose LineId appears in a bin allocation for this bin, or
                            // for no bin, count as edited.
                            var binEnabled = line.Header["BinAbsEntry"] > 0;
                            var linesID = binEnabled ? (props.FirstOrDefault() == null ? new List<int>() : props.FirstOrDefault().BinAllocations.Where(k => k["BinAbsEntry"] <= 0 || (k["BinAbsEntry"] > 0 && k["BinAbsEntry"] == line.Header["BinAbsEntry"])).Select(w => (int)w["LineId"]).ToList()) : new List<int>();

                            // Collects the AbsEntry of each sub-line flagged EmptySerialEdit whose
                            // DistNumber and SerialNumber, when present, are non-empty.
                            var lstEmptySerialEditedName = (props.FirstOrDefault() == null
                                ? new List<long>()
                                : props.FirstOrDefault().SubLines.Where(k => k.Properties.Exists(f => f.Name.Equals("AbsEntry")) && (!k.Properties.Exists(pr => pr.Name.EqualsICIC("DistNumber")) || !string.IsNullOrEmpty(k.GetValue<string>("DistNumber"))) && (!k.Properties.Exists(pr => pr.Name.EqualsICIC("SerialNumber")) || !string.IsNullOrEmpty(k.GetValue<string>("SerialNumber"))) && (k.GetValue<bool>("EmptySerialEdit", false)) && (!binEnabled || (binEnabled && linesID.Exists(lineid => lineid == k["LineId"])))).ToList().Select(w => w.GetValue<long>("AbsEntry")).ToList());
                            existing.ForEach(item =>
                            {
                                // When empty-serial quantity exists, rows with a real serial are
                                // dropped and counted out of totalRecords; otherwise the count is
                                // subtracted, so with 3 pending a row showing 10 becomes 7.
                                if (emptySerialCount > 0 && !string.IsNullOrEmpty((string)item.Header["DistNumber"]))
                                {
                                    resList.Remove(item);
                                    totalRecords--;
                                }
                                else
                                {
                                    item.Header["OnHandQty"] -= emptySerialCount;
                                    item.Header["Field2"] = item.Header["OnHandQty"];
                                    item.Header["existingDecreased"] = true;
                                }
                            });
                            // This removes every remaining row whose non-empty DistNumber matches
                            // a row in existing, so from existing only rows with an empty
                            // DistNumber survive.
                            resList.RemoveAll(k => !string.IsNullOrEmpty(k.Header.GetValue<string>("DistNumber")) && existing.Exists(z => z.Header.GetValue<string>("DistNumber") == k.Header.GetValue<string>("DistNumber")));
                            if(lstEmptySerialEditedName.Count > 0 )
                            {
                                lstEmptySerialEditedName.ForEach(item => {
                                    if(resList.Any(k=> k.Header.GetValue<long>("AbsEntry") == item)) 
                                    {
                                    var itemToUpdate = resList.Where(w=>w.Header["AbsEntry"] == item).FirstOrDefault();
                                    if (itemToUpdate != null){
                                        // Each edited empty-serial entry lowers its matching row
                                        // by one. With 3 such entries on the same row, a row with
                                        // 5 becomes 2.
                                        itemToUpdate.Header["OnHandQty"] -= 1;
                                        itemToUpdate.Header["Field2"] = itemToUpdate.Header["OnHandQty"];
                                    }
                                }
                            });
                        }

                        }

                        // Recomputed after each license plate from the current totalRecords; for
                        // example, 23 records with a page size of 10 give 3 pages.
                        totalPages = (int)System.Math.Ceiling((double)totalRecords / pageSize);
                    }
                }

                // Runs after all subtractions, so rows reduced to exactly zero on hand are not
                // returned, though totalRecords is only recounted below when displayAll is set.
                resList.RemoveAll(k => k.Header["OnHandQty"] == 0);

                // When everything is displayed, totalRecords becomes the count of rows actually
                // left after filtering.
                if (displayAll)
                {
                    totalRecords = resList.Count();
                    totalPages = (int)System.Math.Ceiling((double)totalRecords / pageSize);
                }

                // Pagination details go into the X-Pagination header, built against the
                // SerialListForWhsAndItem route name, while the body is the remaining rows
                // serialized as a JSON array.
                response.Headers.Add("X-Pagination", ResponseTools.GetPaginationHeaderString(Request, "SerialListForWhsAndItem", page, pageSize, totalPages, totalRecords));
                response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), resList.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return response;
            }
    }
}
