/*
 * Records picks against a storage unit (a LicensePlate) over HTTP POST. Each endpoint loads the
 * unit through SULDHelper.Find with a code predicate and locates the relevant pick order through
 * SuPickPackOrders. It then posts a "wmCheck" transaction to the WMS service using the SBOCompany
 * database and credentials. The quantity endpoints then invalidate and reload the unit, drop extra
 * plates held in another warehouse, and move stock into the unit's bin with a stock transfer.
 * ReadPickOrder turns the pick order response text into the WMS line id that every posted entry
 * carries.
 */
namespace CylaLia.WebAPI.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using BaseLayer.DI;
    using CylaLia.Base;
    using CylaLia.Base.Extensions;
    using CylaLia.Base.HttpTools;
    using CylaLia.Base.SU;
    using CylaLia.WebAPI.Model;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WebAPI.Model.TimeActionFilter;

    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class SUPickAndPackController : BaseController
    {

        /// <summary>
        /// Predicate handed to SULDHelper.Find: a plate matches when its "Code" equals suCode under
        /// an invariant-culture, case-insensitive comparison, so "su01" finds "SU01".
        /// </summary>
        private Func<LicensePlate, bool> FindPredicate(string suCode)
        {
            return s => s["Code"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Used by SubmitProductionOrder, where the request's lineId is itself the production
        /// line's WMSLineNum.
        /// </summary>
        private Func<SubBusinessItemContainer, bool> FindProductionLine(int wmsLineNum)
        {
            return ln => ln["WMSLineNum"] == wmsLineNum;
        }

        /// <summary>
        /// Reads WMSLineNum as a typed int before comparing, unlike FindProductionLine, which
        /// compares the raw indexer value.
        /// </summary>
        private Func<SubBusinessItemContainer, bool> FindPickOrderLine(int wmsLineNum)
        {
            return ln => ln.GetValue<int>("WMSLineNum") == wmsLineNum;
        }


        /// <summary>
        /// The parent number is resolved once, when the predicate is built, and not per candidate
        /// line. GetParentLineNum returns the WMSLineNum of the pick line whose WMSLineNum equals
        /// lineId, so the predicate matches lines carrying that same number.
        /// </summary>
        private Func<SubBusinessItemContainer, bool> FindPickOrderLine(int lineId, LicensePlate su)
        {
            var parentWMSLineNum = GetParentLineNum(lineId, su);

            return ln => ln.GetValue<int>("WMSLineNum") == parentWMSLineNum;
        }

        /// <summary>
        /// Matches a pick line by item code and by the unit's own warehouse code, both through
        /// EqualsICIC; lineId takes no part in the match.
        /// </summary>
        private Func<SubBusinessItemContainer, bool> FindPickOrderDetail(ItemIndex itemCode, int lineId, LicensePlate su)
        {
            return pp => pp.GetValue<string>("ItemCode").EqualsICIC(itemCode.Itemcode) &&
                         pp.GetValue<string>("WhsCode").EqualsICIC(su.GetValue<string>("WhsCode"));
        }

        /// <summary>
        /// Looks up the first PickOrderLines entry whose WMSLineNum equals lineId and returns that
        /// entry's WMSLineNum. When found, the result equals lineId, e.g. 7 in gives 7 out.
        /// </summary>
        private int GetParentLineNum(int lineId, LicensePlate su)
        {
            var sbi = su.SubBusinessItems["PickOrderLines"].FirstOrDefault(x => x.GetValue<int>("WMSLineNum") == lineId);
            return sbi.GetValue<int>("WMSLineNum");
        }

        /// <summary>
        /// Matches plates whose Code equals the given child's Code, ignoring case.
        /// </summary>
        private Func<LicensePlate, bool> FindActualSU(BusinessItem child)
        {
            return su => su["Code"].Equals(child["Code"], StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Compares the raw "ItemCode" properties of two lines, ignoring case.
        /// </summary>
        private Func<SubBusinessItemContainer, bool> FindPickOrderDetailByItem(SubBusinessItemContainer item)
        {
            return prp => prp.Properties["ItemCode"].Equals(item.Properties["ItemCode"], StringComparison.InvariantCultureIgnoreCase);
        }


        /// <summary>
        /// Precondition: SubLicensePlates holds at least one entry; callers only call this when it
        /// holds more than one. Only plates with the same code as the first sub plate are removed,
        /// and only where their warehouse header differs from the unit's. ToList materialises the
        /// matches first, because removing from su.LicensePlates while the Where is still
        /// enumerating it would break the enumeration.
        /// </summary>
        protected void RemoveExtraLP(LicensePlate su)
        {
            var child = su.SubLicensePlates[0];

            su.LicensePlates
                .Where<LicensePlate>(this.FindActualSU(child))
                .Where(suToTransfer => suToTransfer.Header["WhsCode"] != su.Header["WhsCode"])
                .ToList()
                .ForEach(lp => su.LicensePlates.Remove(lp));
        }
        /// <summary>
        /// Takes the first plate whose BinAbs header differs from suBinAbs. For each of its items
        /// that has an allocation outside that bin, it builds and adds one stock transfer. A
        /// transfer that adds cleanly removes the plate and re-evaluates the unit; a rejected one
        /// throws, which the calling endpoint's catch turns into a 500 response.
        /// </summary>
        protected void TransferToCurrentBin(LicensePlate su, int suBinAbs)
        {
            var suToTransfer = su.LicensePlates.FirstOrDefault<LicensePlate>(s => s.Header["BinAbs"] != suBinAbs);

            // only transfer between bins - transfers between warehouse are handled by SU evaluation
            if (suToTransfer != null)
            {
                // Selects items with at least one allocation in a bin other than suBinAbs; all of
                // such an item's allocations are moved below, including any already in that bin.
                var binItems = suToTransfer.Items.Where(x => x.BinAllocations.Any(b => b.GetValue<int>("BinAbsEntry") != suBinAbs));
                string suWhsCode = su.Header["WhsCode"];
                var whsItems = suToTransfer.Items.Where(it => it.Properties.GetValue<string>("WhsCode") != suWhsCode);


                // create transfer request
                foreach (var it in binItems)
                {
                    // Each item gets its own transfer document. btns is captured so that the bin
                    // allocations can point at the batch lines added below.
                    var transferReq = this.SBOCompany.GetBusinessObject(BoObjectTypes.oStockTransfer) as StockTransfer;
                    var btns = transferReq.Lines.BatchNumbers;

                    transferReq.FromWarehouse = it.GetValue<string>("WhsCode");

                    transferReq.Lines.ItemCode =it.GetValue<string>("ItemCode");
                    transferReq.Lines.UoMEntry = it.GetValue<int>("UomEntry");
                    transferReq.Lines.WarehouseCode = it.GetValue<string>("WhsCode");
                    transferReq.Lines.Quantity = it.GetValue<double>("Quantity");

                    // For batch-managed items, one batch line is written per batch; each
                    // BatchNumbers.Add() closes the current line and opens the next.
                    if (it.AreBatchesManaged)
                    {
                        foreach (var b in it.Batches)
                        {
                            transferReq.Lines.BatchNumbers.BatchNumber = b.GetValue<string>("BatchNumber");
                            // Each batch line carries that batch's own quantity.
                            transferReq.Lines.BatchNumbers.Quantity = b.GetValue<double>("Quantity");
                            transferReq.Lines.BatchNumbers.Add();
                        }
                    }

                    // The destination warehouse is the same item warehouse as the source, so the
                    // document only moves stock between bins inside one warehouse.
                    transferReq.ToWarehouse = it.GetValue<string>("WhsCode");

                    // move from the current bins to the SU bin
                    var stBins = transferReq.Lines.BinAllocations;
                    // Each source allocation produces a pair of bin lines: one leaving the current
                    // bin and, when a target bin exists, one entering suBinAbs with the same
                    // quantity.
                    it.BinAllocations.ToList().ForEach(bin =>
                    {
                        stBins.BinAbsEntry = bin["BinAbsEntry"];
                        stBins.Quantity = bin["Quantity"];
                        stBins.BinActionType = BinActionTypeEnum.batFromWarehouse;
                        stBins.SerialAndBatchNumbersBaseLine = btns.Count - 1;
                        stBins.Add();

                        // With suBinAbs 0 (unit not bin-managed), only the from-warehouse side is
                        // written for each bin.
                        if (suBinAbs > 0)
                        {
                            stBins.BinAbsEntry = suBinAbs;
                            stBins.Quantity = bin["Quantity"];
                            stBins.BinActionType = BinActionTypeEnum.batToWarehouse;
                            stBins.SerialAndBatchNumbersBaseLine = btns.Count - 1;
                            stBins.Add();
                        }
                    });

                    // execute and sync back to LP
                    if (transferReq.Add() == 0)
                    {
                        // Add() returning 0 is the DI API success code. The transferred plate is
                        // dropped from the unit, and Evaluate refreshes the unit's stored state.
                        su.LicensePlates.Remove(suToTransfer);
                        this.SULDHelper.Evaluate(su.Code, su.ObjectKey);
                    }
                    else
                    {
                        // Any non-zero result aborts the rest of the items; the exception message
                        // reaches the client as a 500 body.
                        throw new Exception("Ops..");
                    }
                }
            }
        }

        /// <summary>
        /// Responses: 400 when lineId &lt;= 0; 404 when the unit or pick order is missing, or when
        /// a bin-managed unit has no target bin. A 403 with the error text is returned when the
        /// posting fails; a 200 carries the reloaded unit, the pick line "ID", the quantity and the
        /// result. Any exception becomes a 500.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage SubmitPickOrder([FromUri] string suCode, [FromUri] int lineId, [FromUri] int integerQuantity, [FromUri] double decimalQuantity, [FromUri] int binAbsEntry)
        {
            try
            {
                if (lineId <= 0)
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);

                var suPickOrders = new SuPickPackOrders(this.Logger, this.SULDHelper);
                var su = this.SULDHelper.Find(suCode, predicate: this.FindPredicate(suCode));

                if (su == null)
                    return new HttpResponseMessage(HttpStatusCode.NotFound);

                // The matched line supplies only the "ID" echoed in the response body.
                var pickOrderLine = su.SubBusinessItems["PickOrderLines"].FirstOrDefault(this.FindPickOrderLine(lineId, su));


                var itemCode = su.GetValue<ItemIndex>("Item");

                double plannedQuantity;
                // The unit-of-measure kind picks which query value is the quantity: 0 takes
                // integerQuantity and 1 takes decimalQuantity. Any other value takes
                // decimalQuantity as the quantity.
                switch (SystemHelper.GetUnitOfMeasure(this.SULDHelper, itemCode.Itemcode))
                {
                    // Example: integerQuantity 3 and decimalQuantity 2.5 give a plannedQuantity of
                    // 3.0 under kind 0, and 2.5 under kind 1 or any other kind.
                    case 0:
                        plannedQuantity = integerQuantity;
                        break;
                    case 1:
                        plannedQuantity = decimalQuantity;
                        break;
                    default:
                        plannedQuantity = decimalQuantity;
                        break;
                }

                // The three-argument overload finds the pick line by item and warehouse first,
                // then the bin allocation whose WMSLineNum equals lineId.
                var parentWMSLineNum = this.GetParentLineNum(lineId, itemCode, su);

                var pickOrder = suPickOrders.GetPickOrder(su, parentWMSLineNum);
                // Any result other than OK is answered with a bare 404, with no body.
                if (pickOrder == null || pickOrder.Result == ResultType.Error || pickOrder.Result != ResultType.OK)
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                var binAbs = binAbsEntry;
                var toBin = su.GetValue<bool>("ToBinManaged");
                // A request bin of 0 falls back to the unit's ToBinAbs. Only a bin-managed unit
                // still at 0 is rejected; a unit without bin management keeps the request value,
                // which may be 0.
                if (toBin && binAbs == 0)
                {
                    binAbs = su.GetValue<int>("ToBinAbs");
                }
                if (toBin && binAbs == 0)
                    return new HttpResponseMessage(HttpStatusCode.NotFound);

                ResultSubmitType result;
                result = this.EvaluateTransactions(su, suCode, pickOrder, binAbs, itemCode, lineId, plannedQuantity, integerQuantity, decimalQuantity);

                // An error from EvaluateTransactions stops here, before any bin transfer.
                if (result.Result == ResultType.Error)
                    return new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent(result.Error) };

                // Invalidate and the fresh Find make sure RemoveExtraLP and TransferToCurrentBin
                // see the plates as they stand after the posting.
                su.Invalidate();
                su = this.SULDHelper.Find(suCode, predicate: this.FindPredicate(suCode));
                // RemoveExtraLP reads SubLicensePlates[0], so it only runs once several sub plates
                // exist.
                if (su.SubLicensePlates.Count > 1)
                    this.RemoveExtraLP(su);

                this.TransferToCurrentBin(su, binAbs);


                // Anonymous object serialised as the JSON body; Result carries the service
                // response from EvaluateTransactions.
                var responseBody = new { SU = su, LineId = pickOrderLine.GetValue<int>("ID"), Quantity = plannedQuantity, Result = result };

                return this.Request.CreateResponse(HttpStatusCode.OK, responseBody);
            }
            catch (Exception e)
            {
                return this.Request.CreateResponse(HttpStatusCode.InternalServerError, e.Message);
            }
        }
        /// <summary>
        /// Same flow as SubmitPickOrder, with three differences. The line comes from
        /// ProductionOrderLines, matched by its WMSLineNum. The parent number is read from the
        /// line's own ParentWMSLineNum. Failures carry a text body, and a pick order that is not OK
        /// gives 500 rather than 404.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage SubmitProductionOrder([FromUri] string suCode, [FromUri] int lineId, [FromUri] int integerQuantity, [FromUri] double decimalQuantity, [FromUri] int binAbsEntry)
        {
            try
            {
                if (lineId <= 0)
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);

                var suPickOrders = new SuPickPackOrders(this.Logger, this.SULDHelper);
                var su = this.SULDHelper.Find(suCode, predicate: this.FindPredicate(suCode));

                if (su == null)
                    return new HttpResponseMessage(HttpStatusCode.NotFound);

                var pickOrderLine = su.SubBusinessItems["ProductionOrderLines"].FirstOrDefault(this.FindProductionLine(lineId));
                // Unlike the pick path, a missing line is rejected here, before its "ID" is read
                // for the response.
                if (pickOrderLine == null)
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("Production line not found!") };
                }
                var itemCode = su.GetValue<ItemIndex>("Item");

                double plannedQuantity;
                switch (SystemHelper.GetUnitOfMeasure(this.SULDHelper, itemCode.Itemcode))
                {
                    case 0:
                        plannedQuantity = integerQuantity;
                        break;
                    case 1:
                        plannedQuantity = decimalQuantity;
                        break;
                    default:
                        plannedQuantity = decimalQuantity;
                        break;
                }

                // The production line stores its parent pick-order line number directly, so no
                // lookup through bin allocations is needed.
                var parentWMSLineNum = pickOrderLine.Properties.GetValue<int>("ParentWMSLineNum");

                var pickOrder = suPickOrders.GetPickOrder(su, parentWMSLineNum);
                if (pickOrder == null)
                    return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("No matching production order found!") };
                // A pick order that was found but is not OK is reported as a server error and
                // includes the service's error text.
                if (pickOrder.Result == ResultType.Error || pickOrder.Result != ResultType.OK)
                    return new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("Error while getting a production order: " + pickOrder.Error) };
                var binAbs = binAbsEntry;
                var toBin = su.GetValue<bool>("ToBinManaged");
                if (toBin && binAbs == 0)
                {
                    binAbs = su.GetValue<int>("ToBinAbs");
                }
                if (toBin && binAbs == 0)
                    return new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("Bin not found!") };

                ResultSubmitType result;
                result = this.EvaluateTransactions(su, suCode, pickOrder, binAbs, itemCode, lineId, plannedQuantity, integerQuantity, decimalQuantity);

                if (result.Result == ResultType.Error)
                    return new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent(result.Error) };

                su.Invalidate();
                su = this.SULDHelper.Find(suCode, predicate: this.FindPredicate(suCode));
                if (su.SubLicensePlates.Count > 1)
                    this.RemoveExtraLP(su);

                this.TransferToCurrentBin(su, binAbs);


                var responseBody = new { SU = su, LineId = pickOrderLine.GetValue<int>("ID"), Quantity = plannedQuantity, Result = result };

                return this.Request.CreateResponse(HttpStatusCode.OK, responseBody);
            }
            catch (Exception e)
            {
                return this.Request.CreateResponse(HttpStatusCode.InternalServerError, e.Message);
            }
        }
        /// <summary>
        /// The pick line is matched by item code and batch (DistNumber), not by lineId; lineId is
        /// only checked for being positive and is then passed on for the posting. After posting,
        /// the unit is reloaded and extra plates are removed, but no bin transfer follows and no
        /// quantity is echoed.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage SubmitPickOrderBatchNumbers([FromUri] string suCode, [FromUri] int lineId, [FromUri] string itemCode, [FromUri] string batchNumber, [FromUri] double quantity)
        {
            try
            {
                if (lineId <= 0)
                    return new HttpResponseMessage(HttpStatusCode.BadRequest);

                var suPickOrders = new SuPickPackOrders(this.Logger, this.SULDHelper);
                var su = this.SULDHelper.Find(suCode, predicate: this.FindPredicate(suCode));

                if (su == null)
                    return new HttpResponseMessage(HttpStatusCode.NotFound);

                var pickOrderLine = su.SubBusinessItems["PickOrderLines"].FirstOrDefault(ln => ln.GetValue<string>("ItemCode").EqualsICIC(itemCode) && ln.GetValue<string>("DistNumber").EqualsICIC(batchNumber));
                if (pickOrderLine == null)
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                // Without bin management the bin is 0, so EvaluateBatchNumbersTransactions
                // sends no bin entry.
                var binAbs = su.GetValue<bool>("ToBinManaged") ? su.GetValue<int>("ToBinAbs") : 0;

                ResultSubmitType result;
                result = this.EvaluateBatchNumbersTransactions(su, suCode, itemCode, lineId, quantity, binAbs, batchNumber);

                if (result.Result == ResultType.Error)
                    return new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent(result.Error) };


                // No Invalidate before this Find; the posting path has already called
                // SULDHelper.Evaluate on the unit.
                su = this.SULDHelper.Find(suCode, predicate: this.FindPredicate(suCode));
                if (su.SubLicensePlates.Count > 1)
                    this.RemoveExtraLP(su);
                var responseBody = new { SU = su, LineId = pickOrderLine.GetValue<int>("ID"), Result = result };

                return this.Request.CreateResponse(HttpStatusCode.OK, responseBody);
            }
            catch (Exception e)
            {
                return this.Request.CreateResponse(HttpStatusCode.InternalServerError, e.Message);
            }

        }

        /// <summary>
        /// Finds the first pick line for the item in the unit's warehouse, then the first of its
        /// bin allocations whose WMSLineNum equals lineId, and returns that number. When both are
        /// found, the result equals lineId.
        /// </summary>
        private int GetParentLineNum(int lineId, ItemIndex item, LicensePlate su)
        {
            var sbi = su.SubBusinessItems["PickOrderLines"].FirstOrDefault(this.FindPickOrderDetail(item, lineId, su));
            var sbs = sbi.BinAllocations.Cast<SubBusinessItemContainer>();
            sbi = sbs.FirstOrDefault(x => x.GetValue<int>("WMSLineNum") == lineId);
            return sbi.GetValue<int>("WMSLineNum");
        }

        /// <summary>
        /// Posts one WMS check transaction for a batch pick. The entries depend on the pick order's
        /// PickByQuantity flag. If any posting error other than a duplicate-serial message comes
        /// back, the method returns it with the request context; otherwise the unit is
        /// re-evaluated.
        /// </summary>
        private ResultSubmitType EvaluateBatchNumbersTransactions(LicensePlate su, string suCode, string itemCode, int lineId, double quantity, int binAbsEntry, string batchNumber)
        {
            var suPickOrders = new SuPickPackOrders(this.Logger, this.SULDHelper);

            var parentWMSLineNum = this.GetParentLineNum(lineId, su);

            var pickOrder = suPickOrders.GetPickOrder(su, parentWMSLineNum);
            // A missing or failed pick order lookup is reported as deleted; a result that is
            // neither OK nor Error passes this check.
            if (pickOrder == null || pickOrder.Result == ResultType.Error)
                return new ResultSubmitType() { Result = ResultType.Error, Error = "Pick Order is deleted." };

            // The WMS line id is parsed from the pick order response text and becomes WmsLineNum
            // on every entry.
            int wmsId = this.ReadPickOrder(pickOrder.Response);

            // The resolved binAbs feeds only the missing-bin check and the error text; the entries
            // below use the binAbsEntry argument directly.
            var binAbs = binAbsEntry;
            if (binAbs == 0 && su.GetValue<bool>("ToBinManaged"))
            {
                binAbs = su.GetValue<int>("ToBinAbs");

                if (binAbs == 0)
                    return new ResultSubmitType() { Result = ResultType.Error, Error = "Target bin not found for SU." };
            }

            // The header carries the pick order code and the unit's warehouse as the source, and
            // an empty Id.
            var transaction = new TransactionPost
            {
                Id = string.Empty,
                Code = pickOrder.Code,
                ObjectKey = (int)TransactionType.add,
                ObjType = TransactionType.WMS.ToString(),
                ObjectCode = TransactionType.WMS.ToString(),
                DocDateTime = DateTime.Now,
                CardCode = string.Empty,
                FromWhsCod = su.GetValue<string>("WhsCode"),
                WmsTransType = "wmCheck",
            };

            // True when the flag is "N". In that case one entry is sent, with quantity 1, SuLPIID
            // 0 and the batch. Otherwise two entries are sent: the first with the full quantity,
            // no batch and a null SuLPIID, and the second with the quantity and the batch.
            var isPickByQuantity = pickOrder.GetValue<string>("PickByQuantity") == "N";

            // A bin of 0 or below is sent as null, so the entry carries no bin.
            transaction.Entries.Add(new TransactionPostEntry()
            {
                ItemCode = itemCode,
                PlannQty = isPickByQuantity ? 1 : quantity,
                WmsLineNum = wmsId,
                BinAbsEntry = binAbsEntry <= 0 ? (int?)null : binAbsEntry,
                SuLPIID = isPickByQuantity ? 0 : (int?)null,
                BatchNum = isPickByQuantity ? batchNumber : null,
                WhsCode = su.GetValue<string>("WhsCode"),
            });
            if (!isPickByQuantity)
            {
                transaction.Entries.Add(new TransactionPostEntry()
                {
                    ItemCode = itemCode,
                    PlannQty = quantity,
                    WmsLineNum = wmsId,
                    BinAbsEntry = binAbsEntry <= 0 ? (int?)null : binAbsEntry,
                    BatchNum = batchNumber,
                    WhsCode = su.GetValue<string>("WhsCode"),
                });
            }

            // The WMS service is called with the company database name, user name and password
            // taken from SBOCompany.
            var post = new Post()
                            .WithService(new WMS())
                            .WithArguments(this.SBOCompany.CompanyDB, this.SBOCompany.UserName, this.SBOCompany.Password);


            var siteResult = post.Execute("Add", new object[] { transaction });
            var result = new ResultSubmitType();
            result.Response = siteResult.Response;
            // Failure covers a null result and any status other than OK.
            if (siteResult == null || (siteResult.Result == ResultType.Error || siteResult.Result != ResultType.OK))
            {
                // An error text that contains this phrase, compared in lower case, is treated as
                // success, and the method goes on to re-evaluate the unit.
                if (siteResult != null && siteResult.Error.ToLower().Contains("same serial number, or system number"))
                {
                    result.Result = ResultType.OK;
                    result.Error = "";
                }
                else
                {
                    result.Result = ResultType.Error;
                    result.Error = siteResult.Error;
                    // Overwrites the line above. The message joins, with " | ", the pick order
                    // code and key, the unit code, the item, the line, the bin, the WMS line id
                    // and the batch, followed by the service error.
                    result.Error = pickOrder.Code + " | " + pickOrder.ObjectKey + " | " + suCode + " | " + itemCode + " | " + lineId + " | " + binAbs + " | " + wmsId + " | " + batchNumber + " | " + siteResult.Error;
                    return result;
                }
            }

            // Refreshes the unit's stored state so that the caller's next Find reflects the
            // posting.
            this.SULDHelper.Evaluate(suCode, su.ObjectKey);

            return result;
        }

        /// <summary>
        /// Reads "Code" from a JObject response and converts it to an int, e.g. "125" gives 125. A
        /// response that is not a JObject, lacks "Code" or holds non-numeric text returns -1.
        /// </summary>
        private int GetPickOrderDocEntry(dynamic responseObject)
        {
            try
            {
                var code = ((Newtonsoft.Json.Linq.JObject)responseObject).GetValue("Code").ToString();
                return Convert.ToInt32(code);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Posts at most one WMS check transaction for the item, carrying plannedQuantity.
        /// Exceptions become an Error result, which the endpoints answer with 403. If no package
        /// holds the item, nothing is posted and OK is returned.
        /// </summary>
        private ResultSubmitType EvaluateTransactions(LicensePlate su, string suCode, PostResult pickOrderResponse, int binAbsEntry, ItemIndex item, int lineId, double plannedQuantity, int integerQty, double decimalQty)
        {
            var suPickOrders = new SuPickPackOrders(this.Logger, this.SULDHelper);
            try
            {


                // The response is passed as dynamic; ReadPickOrder casts it to string.
                var wmsId = this.ReadPickOrder((dynamic)pickOrderResponse.Response);

                // Flattens the bin allocations of every package holding the item and keeps one row
                // per bin, taking the first allocation's quantity. Example: allocations (bin 5,
                // qty 2), (bin 5, qty 3) and (bin 9, qty 1) give bin 5 with qty 2, then bin 9 with
                // qty 1.
                var bins = su.SubBusinessItems["ItemsInPackages"].Where(sbi => sbi.Properties.GetValue<string>("Item").EqualsICIC(item.Itemcode)).SelectMany(sbp => sbp.BinAllocations, (pkg, bin) => new
                {
                    BinAbs = (int)bin["BinAbsEntry"],
                    BinCode = bin.Properties.GetValue<int>("BinAbsEntry").ToString(),
                    Quantity = bin["Quantity"]
                })
                .GroupBy(grp => grp.BinAbs)
                .Select(sel => new
                {
                    sel.Key,
                    sel.First().BinCode,
                    sel.First().Quantity
                });

                // A single transaction with the full plannedQuantity is posted, against the first
                // bin when no bin is given.
                foreach (var bin in bins)
                {
                    var transaction = new TransactionPost
                    {
                        Id = su.Code,
                        Code = suCode,
                        ObjectKey = (int) TransactionType.add,
                        ObjType = TransactionType.WMS.ToString(),
                        ObjectCode = TransactionType.WMS.ToString(),
                        DocDateTime = DateTime.Now,
                        CardCode = string.Empty,
                        WmsTransType = "wmCheck"

                    };

                    transaction.Entries.Add(new TransactionPostEntry()
                    {
                        ItemCode = item.Itemcode,
                        PlannQty = plannedQuantity,
                        WmsLineNum = wmsId,
                        BinAbsEntry = binAbsEntry <= 0 ? bin.Key : binAbsEntry,
                        WhsCode = su.GetValue<string>("WhsCode"),
                    });

                    var post = new Post()
                        .WithService(new WMS())
                        .WithArguments(this.SBOCompany.CompanyDB, this.SBOCompany.UserName, this.SBOCompany.Password);


                    var siteResult = post.Execute("Add", new object[] { transaction });
                    var result = new ResultSubmitType();
                    result.Response = siteResult.Response;
                    // A failed posting returns at once, before Evaluate, leaving the unit as it
                    // was.
                    if (siteResult == null || (siteResult.Result == ResultType.Error || siteResult.Result != ResultType.OK))
                    {
                        result.Result = ResultType.Error;
                        result.Error = siteResult.Error;
                        return result;
                    }

                    // invalidate BusinessItem
                    this.SULDHelper.Evaluate(suCode, su.ObjectKey);

                    su.Invalidate();
                    // Stops after the first bin, so the whole plannedQuantity is booked in one
                    // posting.
                    break;
                }
                return new ResultSubmitType() { Result = ResultType.OK };
            }
            catch (Exception e)
            {
                return new ResultSubmitType() { Error = e.Message, Result = ResultType.Error };
            }
        }

        /// <summary>
        /// Cuts the text from the first "[" after the first "Code" up to the next "]" and parses
        /// that slice as JSON. Only the first element is used, and its "::"-separated first part is
        /// the WMS line number. If GetWmsLineById finds no line, the first PickOrderDetails entry's
        /// LineId is used. If list parsing or anything inside the try throws, the slice is re-read
        /// as a single value. An empty list returns -1.
        /// </summary>
        private int ReadPickOrder(dynamic refreshText)
        {
            // read content

            var codeIndex = ((string)refreshText).IndexOf("Code");
            var firstIndex = ((string)refreshText).IndexOf("[", codeIndex);
            var lastIndex = ((string)refreshText).IndexOf("]", firstIndex) + 1;

            string json = ((string)refreshText).Substring(firstIndex, lastIndex - firstIndex);

            try
            {
                var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<IList<dynamic>>(json);

                foreach (var line in deserialized)
                {
                    string strLine = line.Value;

                    var wmsLine = this.GetWmsLineById(strLine);
                    if (wmsLine != null)
                    {
                        return wmsLine.GetValue<int>("LineId");
                    }
                    else
                    {
                        var items = this.GetWmsItemsById(strLine);

                        var item = items.First();
                        return item.GetValue<int>("LineId");
                    }
                }
            }
            catch
            {
                // Fallback for a slice that does not read as a list; the same line-then-details
                // lookup is applied to its single value.
                var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<dynamic>(json);

                var strLine = deserialized.Value;

                var wmsLine = this.GetWmsLineById(strLine);
                if (wmsLine != null)
                {
                    return wmsLine.GetValue<int>("LineId");
                }
                else
                {
                    var items = this.GetWmsItemsById(strLine);

                    var item = items.First();
                    return item.GetValue<int>("LineId");
                }

            }
            return -1;
        }

        /// <summary>
        /// Expects at least three "::"-separated parts: an object code, then two integers parsed
        /// with int.Parse, the third being the LineNum to match. Fewer parts or non-numeric text
        /// throw.
        /// </summary>
        private SubBusinessItemContainer GetWmsLineByString(string strLine)
        {
            var splStr = strLine.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);

            var code = splStr[0];
            var renumeration = int.Parse(splStr[1]);
            var lineNumber = int.Parse(splStr[2]);

            // Looks the object up by its header Code, ignoring case, and returns its pick line
            // with that LineNum, or null.
            var pickOrder = this.SULDHelper.Find(code,
                predicate: s => s.Header["Code"].Equals(code, StringComparison.InvariantCultureIgnoreCase));
            return pickOrder.GetSubBusinessItemsContainer("PickOrderLines").FirstOrDefault(x => x.GetValue<int>("LineNum") == lineNumber);
        }

        /// <summary>
        /// Returns null when the first "::" part is not an integer. Otherwise it queries
        /// SULDHelper.Find with a single-space code and a WMSLineNum where-condition.
        /// </summary>
        private SubBusinessItemContainer GetWmsLineById(string strLine)
        {
            var splStr = strLine.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);

            int lineNumber;
            if (!int.TryParse(splStr[0], out lineNumber))
                return null;

            var pickOrder = this.SULDHelper.Find(" ", null, new List<MSIWhereConditions>() { new MSIWhereConditions { ColumnName = "WMSLineNum", Value = lineNumber } });

            var lines = pickOrder.GetSubBusinessItemsContainer("PickOrderLines");

            // Returns the pick line of the found object that matches the line number.
            return lines.FirstOrDefault(x => x.GetValue<int>("WMSLineNum") == lineNumber);
        }
        /// <summary>
        /// Runs the same query as GetWmsLineById but returns every PickOrderDetails entry of the
        /// found object; ReadPickOrder takes the first entry's LineId.
        /// </summary>
        private ICollection<SubBusinessItemContainer> GetWmsItemsById(string strLine)
        {
            var splStr = strLine.Split(new[] { "::" }, StringSplitOptions.RemoveEmptyEntries);

            int lineNumber;
            if (!int.TryParse(splStr[0], out lineNumber))
                return null;

            var pickOrder = this.SULDHelper.Find(" ", null, new List<MSIWhereConditions>() { new MSIWhereConditions { ColumnName = "WMSLineNum", Value = lineNumber } });

            return pickOrder.SubBusinessItems["PickOrderDetails"];
        }
    }
}
