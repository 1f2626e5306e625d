/*
 * Collapses inventory-transfer pick-and-pack data by summing the quantities of matching rows, and
 * serves two endpoints that save a transfer draft and list saved drafts page by page. The
 * license-plate merge works on a clone of each plate and recurses through nested plates. The
 * document-line merge rewrites the business item in place, handling its first two child containers
 * independently. SaveDraft first swaps the posted item for the one returned by the cache service,
 * then hands it to the draft manager together with the transaction type, a time service and the
 * caller's user name.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Builds a new list holding one merged copy of each plate, in input order; an empty input
        /// gives an empty list.
        /// </summary>
        private IEnumerable<LicensePlate> MergeSUsFromPickAndPack(IEnumerable<LicensePlate> suListToSave)
        {
            List<LicensePlate> tmpSus = new List<LicensePlate>();
            foreach (var su in suListToSave)
            {
                var tmpSu = MergeSuFromPickAndPack(su);
                tmpSus.Add(tmpSu);
            }
            return tmpSus;
        }

        /// <summary>
        /// Returns a copy of the plate whose first child container has one row per item, manage
        /// type and batch, with nested plates merged the same way at every depth.
        /// </summary>
        private LicensePlate MergeSuFromPickAndPack(LicensePlate su)
        {
            // The rows are rebuilt on the copy while the loop reads them from the original plate
            // su.
            var newSu = su.Clone() as LicensePlate;
            newSu.Childs[0].Properties.Clear();
            foreach (var pickRow in su.Childs[0].Properties)
            {
                string itemCode = pickRow["ItemCode"];
                string manageType = pickRow["ManageType"];
                // A row with no sub-lines counts as batch "" and merges with other rows that have
                // no sub-lines.
                string distNumber = pickRow.SubLines.FirstOrDefault()?["DistNumber"] ?? "";

                // The match reads "DistNumber" from each row's first sub-line, the same way the
                // pick row's batch is read, so rows of the same batch are merged.
                var rowToMerge = newSu.Childs[0].Properties.Where(x => x.GetValue<string>("ItemCode").EqualsICIC(itemCode)
                                                                       && x.GetValue<string>("ManageType").EqualsICIC(manageType)
                                                                       && ((string)(x.SubLines.FirstOrDefault()?["DistNumber"] ?? "")).EqualsICIC(distNumber)).FirstOrDefault();

                // The first row of each key is added as a clone, and later rows of that key add
                // their quantity to this clone.
                if (rowToMerge == null)
                {
                    var rowToAdd = pickRow.Clone() as SubBusinessItemContainer;
                    newSu.Childs[0].Properties.Add(rowToAdd);
                }
                else
                {
                    double qtyToAdd = pickRow["Quantity"];
                    // The quantity is added both to the row and to its first sub-line, if any, keeping
                    // them equal for a single batch. Example: rows of 3 and 2 for the same batch
                    // give 5 on both.
                    rowToMerge["Quantity"] += qtyToAdd;
                    // A matched row without sub-lines gets the sum only on the row itself.
                    var rowToMergeLine = rowToMerge.SubLines.FirstOrDefault();
                    if (rowToMergeLine != null)
                        rowToMergeLine["Quantity"] += qtyToAdd;
                }
            }

            // Nested plates are cleared and rebuilt from su's plates, each passed through this
            // method again.
            newSu.LicensePlates.Clear();
            foreach (var innerSU in su.LicensePlates)
            {
                var tmpInSu = MergeSuFromPickAndPack(innerSU);
                newSu.LicensePlates.Add(tmpInSu);
            }

            return newSu;
        }

        /// <summary>
        /// Merges lines that point to the same base document line, changing value in place; the
        /// line objects themselves are reused, not copied.
        /// </summary>
        private void MergeDocumentLinesForPickAndPack(BusinessItem value)
        {
            var newLines = new SubBusinessItemContainers();
            foreach (var line in value.Childs[0].Properties)
            {
                // Only lines with a positive BaseDocEntry are merged; any other line is kept as
                // is, even if it repeats another line's values.
                var itBaseDocEntry = (int) line["BaseDocEntry"];
                var itBaseDocLineNum = (int) line["BaseDocLineNum"];
                if (itBaseDocEntry > 0)
                {
                    var row = newLines.Where(x =>
                        (int) x["BaseDocEntry"] == itBaseDocEntry && (int) x["BaseDocLineNum"] == itBaseDocLineNum).FirstOrDefault();
                    // The first line of each (BaseDocEntry, BaseDocLineNum) pair becomes the kept
                    // row, so rows stay in the order of their first occurrence.
                    if (row == null)
                        newLines.Add(line);
                    else
                    {
                        row["Quantity"] += line["Quantity"];
                        foreach (var subLine in line.SubLines)
                        {
                            // Moved sub-lines are renumbered from the kept row's current count.
                            // Example: a row with 2 sub-lines gets the moved ones as LineId 2 and
                            // 3.
                            var lineId = (row.SubLines).Count;
                            subLine["LineId"] = lineId;
                            (row.SubLines).Add(subLine);
                        }
                        foreach (var binAlloc in line.BinAllocations)
                        {
                            var lineId = (row.BinAllocations).Count;
                            binAlloc["LineId"] = lineId;
                            (row.BinAllocations).Add(binAlloc);
                        }
                        int rowWMSLine = (int)row["WMSLineNum"], lineWMSLine = (int)line["WMSLineNum"];
                        if (lineWMSLine < rowWMSLine)
                            row["WMSLineNum"] = lineWMSLine;

                    }
                }
                else
                {
                    newLines.Add(line);
                }
            }

            // The merged container replaces the original, dropping the lines folded into kept
            // rows.
            value.Childs[0].Properties = newLines;

            // The second child container is merged by the same rules but only against its own
            // lines, never against lines of the first container.
            var subLines = new SubBusinessItemContainers();
            foreach (var line in value.Childs[1].Properties)
            {
                var itBaseDocEntry = (int)line["BaseDocEntry"];
                var itBaseDocLineNum = (int)line["BaseDocLineNum"];
                if (itBaseDocEntry > 0)
                {
                    var row = subLines.Where(x =>
                        (int)x["BaseDocEntry"] == itBaseDocEntry && (int)x["BaseDocLineNum"] == itBaseDocLineNum).FirstOrDefault();
                    if (row == null)
                        subLines.Add(line);
                    else
                    {
                        row["Quantity"] += line["Quantity"];
                        foreach (var subLine in line.SubLines)
                        {
                            var lineId = (row.SubLines).Count;
                            subLine["LineId"] = lineId;
                            (row.SubLines).Add(subLine);
                        }
                        foreach (var binAlloc in line.BinAllocations)
                        {
                            var lineId = (row.BinAllocations).Count;
                            binAlloc["LineId"] = lineId;
                            (row.BinAllocations).Add(binAlloc);
                        }
                        int rowWMSLine = (int)row["WMSLineNum"], lineWMSLine = (int)line["WMSLineNum"];
                        if (lineWMSLine < rowWMSLine)
                            row["WMSLineNum"] = lineWMSLine;
                    }

                }
                else
                {
                    subLines.Add(line);
                }
            }

            value.Childs[1].Properties = subLines;
        }

        /// <summary>
        /// Saves the posted transfer as a draft and returns 201 with a translated message naming
        /// the draft, or an error response built from the manager's message.
        /// </summary>
        [HttpPut]
        [HttpPost]       
        [Route("api/inventorytransfer/SaveDraft")]
        public HttpResponseMessage SaveDraft(BusinessItem value)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.Created);
            string errMsg = string.Empty;
            string fileName = string.Empty;
            CylaLia.Base.Tools.ITimeService timeService = new CylaLia.Base.Tools.WMSSimpleTimeService();
            CylaLia.WMS.API.BOCache.IBOCacheService bOCacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<CylaLia.WMS.API.BOCache.IBOCacheService>();
            // The value passed to the manager is the one returned by the cache service, not the
            // posted one.
            value = bOCacheService.GetCachedBO(value); 

            // errMsg and fileName are both set by the manager; fileName is used only on success
            // and errMsg only on failure.
            var result = DocumentsTools.Draft.Manager.SaveDraftToFile(value, CylaLia.Tools.Documents.TransactionWMS.ipcInventoryTransfers,
                timeService, CylaLia.Base.Tools.Http.RequestTools.GetUserNameWMS(Request), out errMsg, out fileName);
            if(result)
            {
                response.Content = new StringContent(String.Format(Translator.Translate("Inventory Transfer Draft {0} successfully created"), fileName));
                return response;
            }
            return Tools.ResponseTools.GetErrorResponse(errMsg);
        }

        /// <summary>
        /// Lists saved drafts one page at a time, where page counts from zero.
        /// </summary>
        [HttpGet]
        [HttpPut]       
        [Route("api/inventorytransfer/GetDraftsList", Name = "InventoryTransferDraftList")]
        public HttpResponseMessage GetDraftsList(BusinessItem value, int page = 0, int pageSize = 10)
        {
            HttpResponseMessage response = new HttpResponseMessage();

            int totalNumerOfLines, count;
            // The skip count is page times pageSize. Example: page 2 with pageSize 10 skips 20
            // drafts and takes up to 10.
            var simpleBusinessItems = DocumentsTools.Draft.Manager.GetDraftListFromFiles(out totalNumerOfLines, out count, page * pageSize, pageSize);

            // The route name given here matches the Name on this method's Route, so the pagination
            // links are built for this same endpoint.
            response.Headers.Add("X-Pagination", Tools.ResponseTools.GetPaginationHeaderString(Request, "InventoryTransferDraftList", page, pageSize, count, totalNumerOfLines));
            // The drafts are sent as a JSON array with the default 200 status.
            response.Content = new ObjectContent(typeof(SimpleBusinessItem[]), simpleBusinessItems.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
