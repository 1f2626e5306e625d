/*
 * Serves HTTP endpoints for inventory transfer drafts: a 'without receive' set built on the local
 * draft types and a 'classic' set built on the ProcessForce draft type, plus private helpers that
 * reshape ProcessForce requests and responses and endpoints for the selection screen and the
 * transfer settings. Most draft endpoints load a draft by the id in the request, may validate it
 * with checkitdEmbeded or add or remove a row, then turn each line into a SubBusinessItemContainer
 * through MasterDataManager and return it inside a BusinessItem. Several of them record the WMS
 * session id first through userSessionCheck, in a field of the controller instance.
 * BaseRequestIfItsWithoutReceive ties the parts together: it saves a new draft from the incoming
 * lines, reads it back through GetInventoryTransferItemsWithoutReceive, and appends request lines
 * for draft quantities not yet covered by outputs.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WMS.API;
using Hangfire;
using Hangfire.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CutP = CylaLia.ProcessForce.API;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        #region GetItemsToTransfer

        #region Without Receive

        /// <summary>
        /// Builds a header from a freshly created draft and refreshes its Qat values, so each call
        /// returns a new header that belongs to no stored draft; the add and remove line endpoints
        /// use it instead of the loaded draft's header.
        /// </summary>
        private SubBusinessItemContainer GetInventoryTransferHeaderEmbeded()
        {
            var header = InventoryTransferDraft.Create().Header;
            header.RefreshQatValues();
            return header;
        }

        /// <summary>
        /// This belongs to the controller instance, so each request keeps its own value. It holds the
        /// session id from the last call to userSessionCheck on this instance.
        /// </summary>
        private int _cachedTransfersSessionId = -1;

        /// <summary>
        /// Stores the current WMS session id in the instance field so that userSessionCheckRet
        /// can put it back later.
        /// </summary>
        private void userSessionCheck()
        {
            _cachedTransfersSessionId = (int)WMSCompany.SessionId;
        }

        /// <summary>
        /// Writes the stored session id back onto WMSCompany. This is the id recorded by the last
        /// userSessionCheck call on this controller instance.
        /// </summary>
        private void userSessionCheckRet()
        {
            WMSCompany.SessionId = _cachedTransfersSessionId;
        }

        /// <summary>
        /// Adds a line only when the draft has none, so repeated calls never add a second one; the
        /// line gets zero quantity, item code "-XX-XX-XX" and PathFromWMSLineId set to lineNumber,
        /// which every caller here passes as the id of the draft it loaded.
        /// </summary>
        internal void AddFakeRowEmbeded(InventoryTransferDraft itd, int lineNumber)
        {
            if (itd.Lines.Count.Equals(0))
            {
                var ittpl = InventoryTransferDraftLine.Create(itd);
                ittpl.PathFromWMSLineId = lineNumber;
                ittpl.QuantityInInventoryUoM = 0;
                ittpl.ItemCode = "-XX-XX-XX";
                itd.Lines.Add(ittpl);
            }
        }

        /// <summary>
        /// Throws on the first line that fails, so later lines are not checked, and a draft with no
        /// lines passes. Each line is compared with every line, so the work grows with the square
        /// of the line count.
        /// </summary>
        private void checkitdEmbeded(InventoryTransferDraft itd)
        {
            foreach (var line in itd.Lines)
            {
                // The sum covers every line with the same source, including this one. For example,
                // two lines from DocEntry 5, line 1, with 3 and 4 in inventory UoM, give 7.
                // Against a selection quantity of 6, that throws.
                var qSum = itd
                    .Lines
                    .Where(l => l.FromDocEntry.Equals(line.FromDocEntry) && l.FromLineNum.Equals(line.FromLineNum))
                    .Sum(l => l.Quantity.QuantityInInventoryUoM);

                // An empty FromCode on any line fails the whole draft, even when the quantity
                // check would pass.
                if (string.IsNullOrEmpty(line.FromCode))
                    throw new MasterDataException($"From Code cannot be empty.");
                // Both the sum and the selection quantity are in inventory UoM.
                if (qSum > line.QuantityInInventoryUoM)
                    throw new MasterDataException($"Quantity ({qSum.ToString()}) of Item: {line.ItemCode} from DocEntry: {line.FromDocEntry} exceeds selection quantity ({line.QuantityInInventoryUoM.ToString()})");
            }
        }

        /// <summary>
        /// Validation runs before any write, so a draft that fails checkitdEmbeded is neither saved
        /// nor updated. DocEntry 0 marks a draft that has never been stored and leads to Save; any
        /// other value leads to Update.
        /// </summary>
        [HttpPost]

        public BaseResponse<InventoryTransferDraft> SaveInventoryTransferWithoutReceiveDraft(InventoryTransferDraft itd)
        {
            var result = new BaseResponse<InventoryTransferDraft>() { Value = itd };
            try
            {
                checkitdEmbeded(itd);
                if (itd.DocEntry == 0)
                {
                    itd.Save();
                    result.Message = Messages.MessagesDict["DraftAdded"].ToString();
                }
                else
                {
                    itd.Update();
                    result.Message = Messages.MessagesDict["DraftUpdated"].ToString();
                }
            }
            catch (Exception exception)
            {
                // Value is cleared so an error response carries no draft, only the exception
                // message and the error type.
                result.Value = null;
                result.Message = exception.Message;
                result.MessageType = MessageTypeConstants.Error;
            }
            return result;
        }

        /// <summary>
        /// Returns every stored draft unfiltered; there is no try block, so a failure in GetAll
        /// leaves the action as an exception rather than an error response.
        /// </summary>
        [HttpPost]
        public BaseResponse<List<InventoryTransferDraft>> GetInventoryTransferWithoutReceiveDraft()
        {
            var result = new BaseResponse<List<InventoryTransferDraft>>() { Value = InventoryTransferDraft.GetAll() };
            return result;
        }

        /// <summary>
        /// No exception handling: a failing Delete leaves the action as an exception, and the
        /// deleted message is set only after Delete returns.
        /// </summary>
        [HttpPost]
        public BaseResponse<InventoryTransferDraft> DeleteInventoryTransferWithoutReceiveDraft(InventoryTransferDraft itd)
        {
            var result = new BaseResponse<InventoryTransferDraft>()
            {
                Value = itd
            };
            itd.Delete();
            result.Message = Messages.MessagesDict["InventoryDraftdeleted"].ToString();
            return result;
        }

        #endregion Without Receive

        /// <summary>
        /// Loads the draft by the request id, validates it and returns its own header with a
        /// filtered set of lines. A validation failure does not stop the build: the exception and
        /// its message are stored on the AlriTroResult and the lines are still returned.
        /// </summary>
        [HttpPost]
        public BaseResponse<AlriTroResult> GetInventoryTransferItemsWithoutReceive(BaseRequest<GenericParameter<int>> helperfItd)
        {
            var hdr = helperfItd.Parameter;
            userSessionCheck();
            // GetById runs outside any try block, so a failure loading the draft propagates out of
            // the action.
            CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft itd
                            =
                            CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft.GetById(hdr.Value);
            AlriTroResult ret = new AlriTroResult();
            ret.DataObjectName = helperfItd.DataObjectName;

            try
            {
                checkitdEmbeded(itd);
            }
            catch (Exception exc)
            {
                ret.Exception = exc;
                ret.Message = exc.Message;
            }
            ret.Value = new BusinessItem(CylaLia.Core2.PriceHelper.GetDefaultPriceType(this.WMSCompany), helperfItd.DataObjectName, true, false, true);
            ret.Value.Header = itd.Header;

            ret.Value.Lines = new List<SubBusinessItemContainer>();

            itd.Lines.ForEach(l =>
            {
                // Lines for which GetHeader returns null are left out of the result.
                var itm = InventoryTransferDraftLine.GetHeader(l);

                if (itm != null)
                {
                    itm.RefreshCalculatedValues();
                    var mm = new MasterDataManager<SubBusinessItemContainer>()
                    {
                        Master = itm
                    };
                    // MasterToDict runs after RefreshCalculatedValues, so it works on the
                    // refreshed values.
                    mm.MasterToDict();

                    // A line is kept when TransferredQuantityFromRelease is not blank and parses
                    // to a value above zero, or when its status is one of the four below. For
                    // example, a line with "2" is kept whatever its status, while a line with an
                    // empty value is kept only for those statuses.
                    var qCheck = string.IsNullOrWhiteSpace(l.TransferredQuantityFromRelease) == false &&
                                CU.GetDecimalFromAnyWithDecSep(l.TransferredQuantityFromRelease) > 0;
                    // Closed is in the list, so closed lines are shown as well; only lines with a
                    // status outside these four depend on the released quantity.
                    var statuses = new string[] { WMSOriginLineStatus.BackOrder, WMSOriginLineStatus.Closed, WMSOriginLineStatus.New, WMSOriginLineStatus.Partial };
                    qCheck = qCheck || statuses.Contains(l.Status);
                    if (qCheck)
                    {
                        ret.Value.Lines.Add(mm.Master);
                    }
                }
            });

            // Any validation exception travels inside the AlriTroResult. The outer response
            // carries no error type.
            return new BaseResponse<AlriTroResult>() { Value = ret };
        }

        /// <summary>
        /// Uses the same line building and filter as GetInventoryTransferItemsWithoutReceive, but
        /// it first calls AddFakeRowEmbeded, neither validates nor records the session, and takes
        /// its header from a new draft instead of the loaded one.
        /// </summary>
        [HttpPost]
        public BaseResponse<AlriTroResult> AddFakeLineForInventoryTransferWithoutReceive(BaseRequest<GenericParameter<int>> helperfItd)
        {
            var hdr = helperfItd.Parameter;

            CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft itd
                = CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft.GetById(hdr.Value);

            var result = new BaseResponse<AlriTroResult>();

            try
            {
                // hdr.Value is both the draft id and the line number given to AddFakeRowEmbeded; a
                // row is added only when the loaded draft has no lines.
                AddFakeRowEmbeded(itd, hdr.Value);

                AlriTroResult ret = new AlriTroResult();
                ret.DataObjectName = helperfItd.DataObjectName;
                ret.Value = new BusinessItem(CylaLia.Core2.PriceHelper.GetDefaultPriceType(this.WMSCompany), helperfItd.DataObjectName, true, false, true);
                ret.Value.Header = this.GetInventoryTransferHeaderEmbeded();
                ret.Value.Lines = new List<SubBusinessItemContainer>();

                itd.Lines.ForEach(l =>
                {
                    var itm = InventoryTransferDraftLine.GetHeader(l);

                    if (itm != null)
                    {
                        itm.RefreshCalculatedValues();

                        var mm = new MasterDataManager<SubBusinessItemContainer>() { Master = itm };
                        mm.MasterToDict();

                        var qCheck = string.IsNullOrWhiteSpace(l.TransferredQuantityFromRelease) == false &&
                                CU.GetDecimalFromAnyWithDecSep(l.TransferredQuantityFromRelease) > 0;

                        var statuses = new string[] { WMSOriginLineStatus.BackOrder, WMSOriginLineStatus.Closed, WMSOriginLineStatus.New, WMSOriginLineStatus.Partial };

                        qCheck = qCheck || statuses.Contains(l.Status);

                        if (qCheck)
                        {
                            ret.Value.Lines.Add(mm.Master);
                        }
                    }
                });
                result.Value = ret;
            }
            catch (Exception exception)
            {
                result.Value = null;
                result.Message = exception.Message;
                result.MessageType = MessageTypeConstants.Error;
            }
            return result;
        }

        /// <summary>
        /// Mirrors AddFakeLineForInventoryTransferWithoutReceive with removeFakeRowEmbeded in place
        /// of AddFakeRowEmbeded; the header again comes from a new draft, and errors inside the try
        /// become an error response with a null Value.
        /// </summary>
        [HttpPost]
        public BaseResponse<AlriTroResult> RemoveFakeLineForInventoryTransferWithoutReceive(BaseRequest<GenericParameter<int>> helperfItd)
        {
            var hdr = helperfItd.Parameter;

            // As in the add endpoint, loading happens outside the try block, so a GetById failure
            // is not turned into an error response.
            CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft itd
                = CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft.GetById(hdr.Value);

            var result = new BaseResponse<AlriTroResult>();

            try
            {
                removeFakeRowEmbeded(itd);

                AlriTroResult ret = new AlriTroResult();
                ret.DataObjectName = helperfItd.DataObjectName;
                ret.Value = new BusinessItem(CylaLia.Core2.PriceHelper.GetDefaultPriceType(this.WMSCompany), helperfItd.DataObjectName, true, false, true);
                ret.Value.Header = this.GetInventoryTransferHeaderEmbeded();
                ret.Value.Lines = new List<SubBusinessItemContainer>();

                itd.Lines.ForEach(l =>
                {
                    var itm = InventoryTransferDraftLine.GetHeader(l);

                    if (itm != null)
                    {
                        itm.RefreshCalculatedValues();

                        var mm = new MasterDataManager<SubBusinessItemContainer>() { Master = itm };
                        mm.MasterToDict();

                        var qCheck = string.IsNullOrWhiteSpace(l.TransferredQuantityFromRelease) == false &&
                                CU.GetDecimalFromAnyWithDecSep(l.TransferredQuantityFromRelease) > 0;

                        var statuses = new string[] { WMSOriginLineStatus.BackOrder, WMSOriginLineStatus.Closed, WMSOriginLineStatus.New, WMSOriginLineStatus.Partial };
                        qCheck = qCheck || statuses.Contains(l.Status);

                        if (qCheck)
                        {
                            ret.Value.Lines.Add(mm.Master);
                        }
                    }
                });

                result.Value = ret;
            }
            catch (Exception exception)
            {
                result.Value = null;
                result.Message = exception.Message;
                result.MessageType = MessageTypeConstants.Error;
            }
            return result;
        }

        #endregion GetItemsToTransfer

        #region Classic

        /// <summary>
        /// Follows the same save-or-update rule as the without-receive save, DocEntry 0 leading to
        /// Save and any other value to Update, but validates with checkitd rather than
        /// checkitdEmbeded.
        /// </summary>
        [HttpPost]
        public BaseResponse<InventoryTransferDraft> SaveInventoryTransferDraft(InventoryTransferDraft itd)
        {
            var result = new BaseResponse<InventoryTransferDraft>() { Value = itd };

            try
            {
                checkitd(itd);
                if (itd.DocEntry == 0)
                {
                    itd.Save();
                    result.Message = Messages.MessagesDict["DraftAdded"].ToString();
                }
                else
                {
                    itd.Update();
                    result.Message = Messages.MessagesDict["DraftUpdated"].ToString();
                }
            }
            catch (Exception exception)
            {
                result.Value = null;
                result.Message = exception.Message;
                result.MessageType = MessageTypeConstants.Error;
            }
            return result;
        }

        /// <summary>
        /// Returns the header of a newly created ProcessForce draft without the RefreshQatValues
        /// call that GetInventoryTransferHeaderEmbeded makes.
        /// </summary>
        private CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraftHeader GetInventoryTransferHeader()
        {
            return CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft.Create().Header;
        }

        /// <summary>
        /// Reads every draft through the ProcessForce draft type; as with the without-receive list,
        /// failures are not caught here.
        /// </summary>
        [HttpPost]

        public BaseResponse<List<InventoryTransferDraft>> GetInventoryTransferDraft()
        {
            var result = new BaseResponse<List<InventoryTransferDraft>>() { Value = CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft.GetAll() };
            return result;
        }

        /// <summary>
        /// Unlike the without-receive variant, validation runs inside WithConnect, so a failed
        /// check becomes an error response with a null Value instead of travelling with the result.
        /// Every line with a non-null GetHeader result is returned, with no quantity or status
        /// filter.
        /// </summary>
        [HttpPost]
        public BaseResponse<BusinessItem> GetInventoryTransferItems(BaseRequest<GenericParameter<int>> helperfItd)
        {
            var hdr = helperfItd.Parameter;

            userSessionCheck();

            CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft itd
                            =
                            CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft.GetById(hdr.Value);

            try
            {
                // The whole build runs through Helpers.WithConnect on WMSCompany with a null
                // argument; exceptions that come out of it are turned into an error response
                // below.
                var res = Helpers.WithConnect<BusinessItem>(this.WMSCompany, null, () =>
                {
                    checkitdEmbeded(itd);
                    BusinessItem result = new BusinessItem(CylaLia.Core2.PriceHelper.GetDefaultPriceType(this.WMSCompany), helperfItd.DataObjectName, true, false, true);
                    result.Header = itd.Header;
                    result.Lines = new List<SubBusinessItemContainer>();

                    itd.Lines.ForEach(l =>
                    {
                        var itm = CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraftLine.GetHeader(l);
                        if (itm != null)
                        {
                            itm.RefreshCalculatedValues();
                            var mm = new MasterDataManager<SubBusinessItemContainer>() { Master = itm };
                            mm.MasterToDict();
                            result.Lines.Add(mm.Master);
                        }
                    });

                    return result;
                });

                // Success responses carry the fixed message "OK".
                return new BaseResponse<BusinessItem>() { Value = res, Message = "OK", MessageType = MessageTypeConstants.Success };
            }
            catch (Exception exception)
            {
                return new BaseResponse<BusinessItem>() { Value = null, Message = exception.Message, MessageType = MessageTypeConstants.Error };
            }
        }

        /// <summary>
        /// Same shape as the without-receive delete: nothing catches a failing Delete.
        /// </summary>
        [HttpPost]
        public BaseResponse<InventoryTransferDraft> DeleteInventoryTransferDraft(InventoryTransferDraft itd)
        {
            var result = new BaseResponse<InventoryTransferDraft>() { Value = itd };
            itd.Delete();
            result.Message = Messages.MessagesDict["InventoryDraftdeleted"].ToString();
            return result;
        }

        /// <summary>
        /// Returns the AlriTroResult directly rather than wrapped in a BaseResponse. It records the
        /// session, adds a row when the draft is empty, and returns all lines with a non-null
        /// GetHeader result, unfiltered, under a header from a new draft. An exception yields an
        /// AlriTroResult carrying only the exception and its message.
        /// </summary>
        [HttpPost]
        public AlriTroResult AddFakeLineForInventoryTransfer(BaseRequest<GenericParameter<int>> helperfItd)
        {
            var hdr = helperfItd.Parameter;

            userSessionCheck();

            CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft itd
                = CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft.GetById(hdr.Value);
            try
            {
                var res = Helpers.WithConnect<AlriTroResult>(this.WMSCompany, null, () =>
                {
                    AddFakeRowEmbeded(itd, hdr.Value);
                    AlriTroResult ret = new AlriTroResult();
                    ret.DataObjectName = helperfItd.DataObjectName;
                    ret.Value = new BusinessItem(CylaLia.Core2.PriceHelper.GetDefaultPriceType(this.WMSCompany), helperfItd.DataObjectName, true, false, true);
                    ret.Value.Header = this.GetInventoryTransferHeaderEmbeded();
                    ret.Value.Lines = new List<SubBusinessItemContainer>();

                    itd.Lines.ForEach(l =>
                    {
                        var itm = CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraftLine.GetHeader(l);
                        if (itm != null)
                        {
                            itm.RefreshCalculatedValues();
                            var mm = new MasterDataManager<SubBusinessItemContainer>() { Master = itm };
                            mm.MasterToDict();
                            ret.Value.Lines.Add(mm.Master);
                        }
                    });
                    return ret;
                });

                return res;
            }
            catch (Exception exc)
            {
                return new AlriTroResult() { Exception = exc, Message = exc.Message };
            }
        }

        /// <summary>
        /// Counterpart of AddFakeLineForInventoryTransfer that calls removeFakeRowEmbeded; it runs
        /// inside WithConnect, applies no line filter and reports errors on a bare AlriTroResult.
        /// </summary>
        [HttpPost]
        public AlriTroResult RemoveFakeLineForInventoryTransfer(BaseRequest<GenericParameter<int>> helperfItd)
        {
            var hdr = helperfItd.Parameter;

            userSessionCheck();

            CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft itd
                = CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraft.GetById(hdr.Value);

            try
            {
                var res = Helpers.WithConnect<AlriTroResult>(this.WMSCompany, null, () =>
                {
                    removeFakeRowEmbeded(itd);
                    AlriTroResult ret = new AlriTroResult();
                    ret.DataObjectName = helperfItd.DataObjectName;
                    ret.Value = new BusinessItem(CylaLia.Core2.PriceHelper.GetDefaultPriceType(this.WMSCompany), helperfItd.DataObjectName, true, false, true);
                    ret.Value.Header = this.GetInventoryTransferHeaderEmbeded();
                    ret.Value.Lines = new List<SubBusinessItemContainer>();

                    itd.Lines.ForEach(l =>
                    {
                        var itm = CylaLia.ProcessForce.API.InventoryTransfer.InventoryTransferDraftLine.GetHeader(l);
                        if (itm != null)
                        {
                            itm.RefreshCalculatedValues();
                            var mm = new MasterDataManager<SubBusinessItemContainer>() { Master = itm };
                            mm.MasterToDict();
                            ret.Value.Lines.Add(mm.Master);
                        }
                    });
                    return ret;
                });

                return res;
            }
            catch (Exception exc)
            {
                return new AlriTroResult() { Exception = exc, Message = exc.Message };
            }
        }

        #endregion Classic

        #region Inventory Transfer Selection

        /// <summary>
        /// Adds up open-line counts from each source the settings enable and returns the total in a
        /// QueryResult with 0 as its second argument; with nothing enabled the total is 0. Sources
        /// are counted independently, so with release orders and without-receive both enabled, both
        /// the InventoryForNotReceiveDocuments count and the release-document count are added.
        /// </summary>
        private ProcessForce.API.Models.BaseResponse<ProcessForce.API.Models.InventoryTransaction.QueryResult> GetOpenDocumentsCounterForInventoryTransfer(ProcessForce.API.Models.BaseResponse<object> param)
        {
            ProcessForce.API.Models.BaseResponse<ProcessForce.API.Models.InventoryTransaction.QueryResult> resp = new ProcessForce.API.Models.BaseResponse<ProcessForce.API.Models.InventoryTransaction.QueryResult>();
            var sett = InventoryTransferSettings.GetInstance();

            var count = 0;

            if (sett.EnableTransfersFromProductionDocuments)
            {
                count += CutP.BLL.Handlers.InventoryTransfer.InventoryForProductionDocuments.GetOpenInventoryReceiptCount();
            }

            // The without-receive count needs EnableWithoutReceive together with at least one of
            // the purchase, standard production or release sources.
            if ((sett.EnableTransferFromPurchaseOrders
                || sett.EnableTransferFromStandardProductionOrders
                || sett.EnableTransferFromReleaseOrders)
                && sett.EnableWithoutReceive)
            {
                count += InventoryForNotReceiveDocuments.GetInventoryTransferLinesCount();
            }

            if (sett.EnableTransferFromReleaseOrders)
            {
                count += CutP.BLL.Handlers.InventoryTransfer.InventoryTransferForReleaseDocuments.InventoryTransfersListCount;
            }

            if (sett.EnableTransferFromStandardProductionOrders)
            {
                count += CutP.BLL.Handlers.InventoryTransfer.InventoryTransferForProductionDocuments.GetInventoryTransferLinesCount();
            }

            if (sett.EnableTransfersFromPickLists)
            {
                count += CutP.BLL.Handlers.InventoryTransfer.InventoryTransferForPickLists.GetInventoryTransferLinesCount();
            }

            if (sett.EnableTransfersFromInitialBatches)
            {
                count += CutP.BLL.Handlers.InventoryTransfer.InventoryTransferForInitialBatches.GetInventoryTransferLinesCount();
            }

            resp.Value = new ProcessForce.API.Models.InventoryTransaction.QueryResult(count, 0);

            return resp;
        }

        /// <summary>
        /// Forces a single IncludeLines field set to true: any existing IncludeLines entries are
        /// removed before the new one is added. When the request, its Header or its Fields is null,
        /// the request is returned unchanged with no field added.
        /// </summary>
        private ProcessForce.API.Models.BaseRequest<ProcessForce.API.Models.InventoryTransaction.QueryCriteria> GetIncludedLinesForInventoryTransfer(ProcessForce.API.Models.BaseRequest<ProcessForce.API.Models.InventoryTransaction.QueryCriteria> queryCriteria)
        {
            if (queryCriteria?.Header?.Fields != null)
            {
                queryCriteria.Header.Fields.RemoveAll(f => f.Name == "IncludeLines");
                queryCriteria.Header.Fields.Add(new ProcessForce.API.Models.Query.QueryField("IncludeLines", true, null, null, null, null));
            }
            return queryCriteria;
        }

        /// <summary>
        /// When Value is present, refreshes its Qat values and sets DataObjectName. Every line then
        /// has its references rewritten to an inventory document base type with BaseEntry and
        /// BaseLine 0 and BaseReference "-XX-XX-XX", overwriting whatever base document it named. A
        /// null response or null Lines passes through.
        /// </summary>
        private ProcessForce.API.Models.BaseResponse<ProcessForce.API.Models.InventoryTransaction.InventoryTransferHeader> RefillReferenceForInventoryTransfer(ProcessForce.API.Models.BaseResponse<ProcessForce.API.Models.InventoryTransaction.InventoryTransferHeader> ret)
        {

            if (ret != null && ret.Value != null)
            {
                ret.Value.RefreshQatValues();
                ret.DataObjectName = "InventoryTransferHeader";
            }

            if (ret?.Value?.Lines != null)
            {
                ret.DataObjectName = "InventoryTransferHeader";

                foreach (var line in ret.Value.Lines)
                {

                    line.Refs.BaseType = WMSBaseType.InventoryDocument;
                    line.Refs.BaseEntry = 0;
                    line.Refs.BaseLine = 0;
                    line.Refs.BaseReference = "-XX-XX-XX";
                }
            }

            return ret;
        }

        /// <summary>
        /// Sums QuantityInInventoryUoM over all outputs of one line; a line without outputs gives
        /// 0.
        /// </summary>
        private decimal getOutputQuantity(InventoryTransferLine l)
        {
            decimal qty = 0;
            foreach (var item in l.Outputs)
            {
                qty += item.QuantityInInventoryUoM;
            }
            return qty;
        }
        /// <summary>
        /// Sums only outputs whose ItemCode and UoMCode match through EqualsICIC. For example,
        /// outputs of 3 and 2 for item A in unit EA plus 4 for item B give 5 for A and EA.
        /// </summary>
        private decimal getOutputQuantity(IEnumerable<InventoryTransferLineOutput> outputs, string itemCode, string uomCode)
        {
            decimal qty = 0;
            foreach (var item in outputs.Where(x => x.ItemCode.EqualsICIC(itemCode) && x.UoMCode.EqualsICIC(uomCode)))
            {
                qty += item.QuantityInInventoryUoM;
            }
            return qty;
        }
        /// <summary>
        /// Turns the incoming transfer lines into a saved without-receive draft, points every
        /// request line at it, and then tops the request up with lines for draft quantities that
        /// outputs do not yet cover.
        /// </summary>
        private ProcessForce.API.Models.BaseRequest<ProcessForce.API.Models.InventoryTransaction.InventoryTransferHeader> BaseRequestIfItsWithoutReceive(ProcessForce.API.Models.BaseRequest<ProcessForce.API.Models.InventoryTransaction.InventoryTransferHeader> arg)
        {
            try
            {
                var sett = InventoryTransferSettings.GetInstance();
                // Returns the request untouched when EnableWithoutReceive is off and at least one
                // of release, standard production or purchase transfers is on. With all three
                // sources off, or with without-receive on, processing continues.
                if (sett.EnableWithoutReceive == false && (
                                            sett.EnableTransferFromReleaseOrders
                                            || sett.EnableTransferFromStandardProductionOrders
                                            || (sett.EnableTransferFromPurchaseOrders && sett.EnableWithoutReceive == false)
                                            )
                )
                    return arg;

                // itd is a header container from a new draft, not a stored draft; its DocEntry is
                // read only after Save.
                var itd = this.GetInventoryTransferHeaderEmbeded();

                if (arg?.Value?.Lines?.Count > 0)
                {

                    // Each line is refreshed, then kept when its status is not closed, or when it
                    // is closed but its outputs sum above zero. The callback returns true for
                    // every line.
                    WithoutReceive.GetInventoryTransferLinesAsTransferObjects(arg.Value,
                    l =>
                    {
                        l.RefreshCalculatedValues();
                        if (WMSOriginLineStatus.IsNotClosed(l.Status))
                            itd.Lines.Add(InventoryTransferDraft.CreateLine(l));
                        else
                        {
                            if (getOutputQuantity(l) > 0)
                                itd.Lines.Add(InventoryTransferDraft.CreateLine(l));
                        }
                        return true;
                    }
                    );
                }
                this.userSessionCheck();
                itd.RefreshQatValues();
                itd.Save();




                // Reads the saved draft back through the without-receive endpoint, so its status
                // and released-quantity filter applies; a validation error stays inside resp and
                // does not stop this method.
                AlriTroResult resp = this.GetInventoryTransferItemsWithoutReceive(new BaseRequest<GenericParameter<int>>() { Parameter = new GenericParameter<int>(itd.DocEntry) })?.Value as AlriTroResult;

                // Every incoming line now refers to the new draft: DocEntry 42, for example, gives
                // BaseReference "id-42", with base type inventory document and BaseEntry and
                // BaseLine 0.
                foreach (var it in arg.Value.Lines)
                {

                    it.Refs.BaseReference = $"id-{itd.DocEntry.ToString()}";
                    it.Refs.BaseType = WMSBaseType.InventoryDocument;
                    it.Refs.BaseEntry = 0;
                    it.Refs.BaseLine = 0;
                }

                if (resp?.Value?.Lines != null)
                {
                    foreach (var it in resp.Value.Lines)
                    {
                        var toAdd = new ProcessForce.API.Models.InventoryTransaction.InventoryTransferLine(this.WMSCompany);
                        toAdd.Header = arg.Value;
                        // The remaining quantity is the draft line's QantityInInventoryUoM minus
                        // the outputs already on the request for the same item and UoM. Added
                        // lines join arg.Value.Lines, so their outputs count in later iterations:
                        // two draft lines of 5 for the same item and UoM with no prior outputs add
                        // one line of 5, then compute 5 - 5 = 0 and skip the second.
                        var qtyToAdd = it.GetValue<decimal>("QantityInInventoryUoM") - getOutputQuantity(arg.Value.Lines.SelectMany(x => x.Outputs), it.GetValue<string>("ItemCode"), it.GetValue<string>("UoMCode"));
                        if (qtyToAdd <= 0) continue;
                        // The new line gets one output for the item and UoM, stored to the draft
                        // line's ToCode with entries 0 and an empty warehouse code.
                        toAdd.Outputs.Add(
                            new InventoryTransferLineOutput()
                            {
                                ItemView = new ProcessForce.API.Models.InventoryUnit.itemUoM()
                                {
                                    ItemCode = it.GetValue<string>("ItemCode"),
                                    UomCode = it.GetValue<string>("UoMCode"),
                                    UomEntry = 0,
                                    UomName = null
                                },
                                Storage = new ProcessForce.API.Models.Storage.StorageItem()
                                {
                                    Code = it.GetValue<string>("ToCode"),
                                    Entry = 0,
                                    WhsCode = ""
                                },
                                QuantityInInventoryUoM = qtyToAdd
                            }
                            );

                        arg.Value.Lines.Add(toAdd);
                    }
                }


            }
            catch (Exception exc)
            {
                // Any failure marks the request itself as an error and returns it, keeping
                // whatever happened before the failure, such as a saved draft or rewritten
                // references.
                arg.Message = exc.Message;
                arg.MessageType = MessageTypeConstants.Error;
            }

            return arg;
        }
        /// <summary>
        /// Runs before a ProcessForce request is handled: it needs a draft parameter in the URL,
        /// opens a session, and rewrites only the two sender names listed below.
        /// </summary>
        private ProcessForce.API.Models.Internal.request PreFuncForInventoryTransfer(ProcessForce.API.Models.Internal.request arg)
        {
            try
            {
                InventoryTransferDraft itd = new InventoryTransferDraft();
                // When the URL parameter cannot be read, the exception is caught below and only
                // its message is put on arg, which is then returned without other changes.
                if (this.TryGetParameterFromURL<InventoryTransferDraft>(out itd) == false)
                {
                    throw new Exception("URL Error");
                }
                // WMSCompany has to be set before WithConnect and before
                // BaseRequestIfItsWithoutReceive, which reads it for the default price type and
                // for the new transfer lines.
                this.WMSCompany = this.SetSession();


                var res = Helpers.WithConnect<ProcessForce.API.Models.Internal.request>(this.WMSCompany, arg, () =>
                {
                    switch (arg.sender.name)
                    {
                        // Both names take the same path: the parameters are round-tripped through
                        // JSON into a QueryCriteria request, IncludeLines is forced on, the value
                        // is read as a transfer header and the without-receive handling is
                        // applied. Any other sender gets arg back as it came.
                        case "GetLinesWithInventoryTransferCriteria":
                        case "GetByCondition"
                        : return BaseRequestIfItsWithoutReceive(GetIncludedLinesForInventoryTransfer(JsonConvert.DeserializeObject<ProcessForce.API.Models.BaseRequest<ProcessForce.API.Models.InventoryTransaction.QueryCriteria>>(JsonConvert.SerializeObject(arg.parameters))).ValueAsInventoryTransferHeader());
                    }

                    return arg;
                });

                return res;
            }
            catch (Exception exc)
            {
                arg.message = exc.Message;
            }
            return arg;
        }
        #endregion Inventory Transfer Selection

        #region Inventory Transfer
        /// <summary>
        /// Resolves the type named by DataObjectName, converts the untyped value to it, enriches it
        /// with serialization objects and WMS bin locations, and copies the resulting fields into a
        /// new AlriTroResult.
        /// </summary>
        [HttpPost]
        public AlriTroResult GetLinesWithWMSBinLocsForInventoryTransfers(AlriTroResult arg)
        {
            // Copies the incoming result into an untyped ProcessForce response so that
            // ValueAsTypeOf can convert its value.
            ProcessForce.API.Models.BaseResponse<object> g = new ProcessForce.API.Models.BaseResponse<object>() { Value = arg?.Value, DataObjectName = arg.DataObjectName, IsError = arg.IsError, Message = arg.Message, MessageType = arg.MessageType };

            var type = ProcessForce.API.Models.TypeCache.TypeCacheManager.GetInstance().GetTypeByName(arg.DataObjectName);
            var ss = this.SetSession();

            return WMS.API.BaseAPI.WithConnect(ss, null,
                () =>
                {
                    var resp = ProcessForce.API.Models.Helpers.ValueAsTypeOf(g, type, ss);
                    // SetWmsBinLocations is handed to the enrichment step as a callback and works
                    // on resp.Value with the same session.
                    resp = WMS.API.Helpers.Serialization.SerializationHandlers.WMS_EnrichBaseResponseWithSerializationObjects(resp, ss, (resp1) => WMS.API.BinLocationManagment.SetWmsBinLocations(resp?.Value, ss));
                    AlriTroResult res = new AlriTroResult() { Value = resp.Value, DataObjectName = resp.DataObjectName, Message = resp.Message, MessageType = resp.MessageType, IsError = resp.IsError };

                    return res;

                });

        }
        /// <summary>
        /// Opens the selection screen inside WithConnect and copies each field of its result,
        /// including any exception, into an AlriTroResult.
        /// </summary>
        [HttpPost]
        public AlriTroResult OpenInventoryTransferSelection()
        {
            return WithConnect(null, () =>
            {
                var res = CutP.BLL.Screens.InventoryTransfer.InventoryTransferSelectionScreen.OpenSelectionScreen();
                return new AlriTroResult() { Value = res.Value, Message = res.Message, DataObjectName = res.DataObjectName, IsError = res.IsError, MessageType = res.MessageType, Exception = res.Exception };
            });
        }

        /// <summary>
        /// Returns the settings instance from GetInstance as its value and reports success without
        /// any checks.
        /// </summary>
        [HttpPost]
        public AlriTroResult GetInventoryTransferSettings()
        {
            AlriTroResult res = new AlriTroResult()
            {
                MessageType = MessageTypeConstants.Success,
                Message = string.Empty,
                IsError = false,
                Value = InventoryTransferSettings.GetInstance()
            };
            return res;
        }
        [HttpPost]
        public AlriTroResult SetInventoryTransferSettings(AlriTroResult settings)
        {
            // The incoming value is round-tripped through JSON into InventoryTransferSettings; if
            // the result is not of that type, the as-cast leaves settdata null.
            var settdata = ((JsonConvert.DeserializeObject(JsonConvert.SerializeObject(settings.Value), typeof(InventoryTransferSettings)) as InventoryTransferSettings));
            // settdata is passed by ref, so the settings after DisableWhenEmpty are both the ones
            // saved and the ones returned as Value.
            var stats = InventoryTransferSettings.DisableWhenEmpty(ref settdata).SaveToDatabase();

            // Success needs both an empty OperationResult status list and a true save result;
            // failing either sets the error type and IsError.
            var statuses = OperationResult.GetInstance().Statuses.Count.Equals(0);
            AlriTroResult res = new AlriTroResult()
            {
                MessageType = (statuses && stats.Equals(true)) ? MessageTypeConstants.Success : MessageTypeConstants.Error,
                Message = string.Empty,
                IsError = (statuses == false || stats.Equals(false)),
                Value = settdata,
                Exception = OperationResult.GetInstance().GetLastException()
            };
            // Collected statuses are joined with " \n " and placed before the message, so statuses
            // "A" and "B" give "A \n B" followed by a newline. The shared list is then cleared so
            // they do not reappear in a later call; the exception was read before the clear.
            if (false == statuses)
            {
                res.Message = String.Join(" \n ", OperationResult.GetInstance().Statuses) + Environment.NewLine + res.Message;
                OperationResult.GetInstance().Clear();
            }

            return res;
        }
        /// <summary>
        /// The opener's return value is discarded: the result reports success unless
        /// OpenInventoryTransferDraftSettings throws, in which case it carries the error type,
        /// message and exception.
        /// </summary>
        private AlriTroResult OpenInventoryTransferForm(string itemCode, int templateEntry)
        {
            AlriTroResult res = new AlriTroResult()
            {
                MessageType = MessageTypeConstants.Success,
                Message = string.Empty,
                IsError = false

            };

            try
            {
                var result = CutP.BLL.Screens.FormsOpener.InventoryTransferActivityThroughDraftController.OpenInventoryTransferDraftSettings(itemCode, templateEntry);
            }

            catch (Exception exc)
            {
                res.MessageType = MessageTypeConstants.Error;
                res.Message = exc.Message;
                res.IsError = true;
                res.Exception = exc;

            }

            return res;
        }
        #endregion

    }
}
