/*
 * Turns a mobile client's request body into warehouse-management draft payloads, stores them
 * through PayLoadManager, and in some cases posts a warehouse transfer from the stored draft
 * straight away. Add and AddMultiple pick either DraftManager or ILPsDraftManager from the shape
 * of the item: child lines in Add, a pick-list base entry in AddMultiple. After posting they use
 * that manager to close the draft or mark it with error "1", and write a UDO log entry. Other
 * actions rewrite a stored draft under its existing identity, set SKU values on a line inside a
 * draft's serialized buffer, list open drafts, and start label printing on a background thread.
 * Caught errors become TransactionResult or PayloadResponse bodies, and requests whose user agent
 * is "GenericForm" also get a 409 Conflict status.
 */
#region Using

using CylaLia.Base;
using CylaLia.Base.HttpTools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web;
using System.Web.Http;

#endregion Using


namespace CylaLia.WebAPI.Controllers
{
    /// <summary>
    /// At the moment CW does not support UDO with headers and lines, so it's not possible to use service layer.
    /// Inventory posting will be used instead. But we cannot create Inventory Posting with batchNumber of serialNumbers.
    /// So we have to parse the header and rows from request and create UDO in the database.
    /// At the moment the methods are consumed by the mobile application (LocalCommunication)
    /// </summary>
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class DraftsController : CylaLia.Base.BaseController
    {
        #region HttpMethods

        /// <summary>
        /// Not supported, yet.
        /// </summary>
        /// <param name="DraftCode">The Primary key of UDO to be updated. If empty, new draft is added</param>
        [HttpPost]
        [Obsolete]
        public HttpResponseMessage Update(long DraftCode)
        {
            return null;
        }

        /// <summary>
        /// Serializes and saves the InventoryTransferRequest
        /// </summary>
        [HttpPut]
        public HttpResponseMessage AddInventoryTransferRequest()
        {
            // Only the BusinessItem of the incoming payload is used; the new payload is rebuilt
            // from it rather than taken as sent.
            Payload payloadIn = this._RequestContentAsAE();

            BusinessItem bItem = payloadIn.BusinessItem;

            PayLoadManager pldm = new PayLoadManager();
            Serializer_v2 serializer = new Serializer_v2(conn);
            // The code "INT" and TransferType.ExternalCatchWeightRelease set the draft's kind;
            // every other optional argument is passed as empty, zero or null.
            Payload payload = pldm.CreatePayload("INT", _clientType, TransferType.ExternalCatchWeightRelease, _currentServer, bItem, null, "", "", 0, "", null, "", "");
            // The SavingResult returned by AddDraft carries the stored TransactionWMS, whose
            // Draft.DocEntry identifies the new record in the response.
            SavingResult sr = pldm.AddDraft(payload);

            PayLoadConversionManager plcd = new PayLoadConversionManager();
            // FillPayloadItems runs on the saved transaction, not on the request payload, so it
            // sees the values assigned while saving.
            plcd.FillPayloadItems(sr.TransactionWMS);

            // The client receives only the new draft's DocEntry as text, with an empty second
            // argument.
            return pldm.GetHttpDraftResponse(sr.TransactionWMS.Draft.DocEntry.ToString(), "");
        }

        /// <summary>
        /// Updates the draftID of InventoryTransferRequest
        /// </summary>
        /// <param name="DraftID">Draft DocNum</param>
        [HttpPost]
        public HttpResponseMessage UpdateInventoryTransferRequestDraft(string DraftID)
        {
            // IncomingPayload is the object that gets saved; its identity fields are overwritten
            // below from the database copy before UpdateDraft runs.
            Payload IncomingPayload = this.RequestContentAsAE();
            PayLoadManager pldm = new PayLoadManager();
            ISerializer serializer_v2 = new Serializer_v2(conn);
            UDOUpdateManager udm = new UDOUpdateManager();
            Payload payload;

            // Null and empty IDs both fall to the else branch and throw, because this action only
            // rewrites existing drafts and AddMultiple creates new ones.
            if (DraftID != null && DraftID != String.Empty)
            {
                payload = this._RequestContentAsAE();
                DraftManager dm = new DraftManager();
                Payload databasePayload;
                try
                {
                    // DraftID is parsed as Int32, so a non-numeric ID, an unknown draft or a
                    // failing GetDraft all land in the catch, which replaces the original
                    // exception with CoreException code 999 naming the requested ID.
                    wmsDraft draft = this.GetBusinessDependencies().GetDraftByID(Convert.ToInt32(DraftID));
                    databasePayload = pldm.GetDraft(draft.DocEntry);
                }
                catch
                {
                    throw new CylaLia.Core.CoreException("Cannot find Draft " + DraftID + " in the database!", 999);
                }

                // DocEntry, DocNum, Status and the SAP fields come from the stored draft rather
                // than from the request, so the client cannot change which record is updated or
                // its posting state through this call. SAPDocType is taken from the stored draft's
                // DocType.
                IncomingPayload.TransactionWMS.Draft.DocEntry = databasePayload.TransactionWMS.Draft.DocEntry;
                IncomingPayload.TransactionWMS.Draft.DocNum = databasePayload.TransactionWMS.Draft.DocNum;
                IncomingPayload.TransactionWMS.Draft.Status = databasePayload.TransactionWMS.Draft.Status;
                IncomingPayload.TransactionWMS.Draft.SAPDocType = databasePayload.TransactionWMS.Draft.DocType;
                IncomingPayload.TransactionWMS.Draft.SAPDocNum = databasePayload.TransactionWMS.Draft.SAPDocNum;

                SavingResult sr = pldm.UpdateDraft(IncomingPayload);
                // SaveBusinessChanges is called after UpdateDraft and before FillPayloadItems, so
                // the saved draft is in place before the response is built.
                this.SaveBusinessChanges();

                PayLoadConversionManager plcd = new PayLoadConversionManager();
                plcd.FillPayloadItems(sr.TransactionWMS);

                return pldm.GetHttpDraftResponse(sr.TransactionWMS.Draft.DocEntry.ToString(), "");
            }
            else
            {
                // CoreException code 999 is what the client sees when no ID is given.
                throw new CylaLia.Core.CoreException("Draft ID is not provided. For creating new drafts you need to use drafts/AddMultiple request!", 999);
            }
        }

        #endregion HttpMethods

        #region Add

        /// <summary>
        /// Saves one draft from the request body, then takes one of two posting routes. A motive
        /// with subtype WarehouseTransfer posts the transfer at once through
        /// CreateWarehouseTransferFromDraft. Otherwise, a draft flagged PostingAfterAccept (and not
        /// ReceiptFromProduction) is re-read from the database and posted through PostFromDraftUDO.
        /// If neither applies, the saved payload is returned unposted.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage Add()
        {
            // Logged before the body is read, so it appears even when parsing fails.
            LogAdditionalInfo("Adding new draft", "DrafsController");

            // result is created before the try so that the catch block can fill and return it.
            PayloadResponse result = new PayloadResponse();
            TransactionResult tr = new TransactionResult();

            try
            {
                Payload payloadIn = this._RequestContentAsAE();
                PayLoadManager pldm = new PayLoadManager();
                Serializer_v2 serializer = new Serializer_v2(conn);
                // jezeli jest licensePlate
                Payload payload = new Payload();
                DraftManager dm;
                // Items with child lines are saved with code "INT" and handled by
                // ILPsDraftManager. Plain items use code "WT", pass "WhsTrans_Full_v1.psm" as a
                // file-name argument, and use DraftManager. The same manager later records the
                // draft's status or error.
                if (payloadIn.BusinessItem.Childs.Count > 0)
                {
                    payload = pldm.CreatePayload("INT", _clientType, TransferType.WarehouseTransfer, _currentServer, payloadIn.BusinessItem, null, "", "", 0, "", null, "", "");
                    dm = new ILPsDraftManager();
                }
                else
                {
                    payload = pldm.CreatePayload("WT", _clientType, TransferType.WarehouseTransfer, _currentServer, payloadIn.BusinessItem, null, "", "", 0, "", null, "WhsTrans_Full_v1.psm", "");
                    dm = new DraftManager();
                }
                // The SavingResult is not kept; the rest of the method reads
                // payload.TransactionWMS directly.
                pldm.AddDraft(payload);

                PayLoadConversionManager plcd = new PayLoadConversionManager();
                plcd.FillPayloadItems(payload.TransactionWMS);

                bool bResult = true;
                PayloadResponse responseDraft;

                // A WarehouseTransfer motive subtype triggers immediate posting; bResult records
                // its outcome for the return decision near the end.
                if (payload.TransactionWMS.Motive != null && payload.TransactionWMS.Motive.MotiveSubType == Motives.WarehouseTransfer)
                {
                    LogAdditionalInfo("Automatic Warehouse Transfer creation", "DrafsController");
                    PostingResult postingResult = pldm.CreateWarehouseTransferFromDraft(this.GetBusinessDependencies(), payload);
                    // On failure, ErrorCode 1 is written to both the response and its
                    // TransactionWMS (as the string "1"), and the stored draft is marked with the
                    // same error only when the payload has a Draft.
                    if (postingResult.Success == false)
                    {
                        responseDraft = new PayloadResponse(payload);
                        bResult = false;
                        responseDraft.Success = false;
                        responseDraft.ErrorCode = 1;
                        responseDraft.ErrorDescription = postingResult.ErrorDescription;
                        responseDraft.TransactionWMS.ErrorCode = "1";
                        responseDraft.TransactionWMS.ErrorDescription = postingResult.ErrorDescription;

                        if (payload.TransactionWMS.Draft != null)
                            dm.SetDraftError("1", postingResult.ErrorDescription, payload);
                    }
                    else
                    {
                        // On success, the response carries ErrorCode -1, and its Draft is shown as
                        // Closed with the SAP document number and UDO type from the posting.
                        // SetDraftStatus closes the stored draft too, and a posting log entry
                        // records the new document number.
                        responseDraft = new PayloadResponse(payload);
                        responseDraft.Success = postingResult.Success;
                        responseDraft.ErrorCode = -1;
                        responseDraft.ErrorDescription = postingResult.ErrorDescription;
                        responseDraft.TransactionWMS.ErrorCode = "-1";
                        responseDraft.TransactionWMS.ErrorDescription = postingResult.ErrorDescription;
                        responseDraft.TransactionWMS.Draft.Status = DraftStatus.Closed;
                        responseDraft.TransactionWMS.Draft.SAPDocNum = postingResult.DocNum.ToString();
                        responseDraft.TransactionWMS.Draft.SAPDocType = postingResult.PostingObject.UDODocType;
                        dm.SetDraftStatus(DraftStatus.Closed, payload);
                        WMSOwnLogger.AddUDOLog(ModeOfOperation.Posting, payload.TransactionWMS.Motive.Description, true, DocumentType.InventoryTransferReq, payload.TransactionWMS.Draft.DocEntry, "Draft " + payload.TransactionWMS.Draft.DocNum + " has been Posted as Inventory Transfer Request: " + postingResult.DocNum);
                    }
                }
                else
                {
                    // Without automatic posting, the response is a plain success with ErrorCode 0
                    // and an empty description.
                    responseDraft = new PayloadResponse(payload);
                    responseDraft.Success = true;
                    responseDraft.ErrorCode = 0;
                    responseDraft.ErrorDescription = "";
                }

                // Second posting route: the motive is not WarehouseTransfer, a Draft exists, the
                // transfer type is not ReceiptFromProduction, and PostingAfterAccept is true. Such
                // drafts are posted here, and the method returns from inside this branch.
                if (!(payload.TransactionWMS.Motive != null && payload.TransactionWMS.Motive.MotiveSubType == Motives.WarehouseTransfer)
                    && payload.TransactionWMS.Draft != null && payload.TransactionWMS.Draft.TransferType != TransferType.ReceiptFromProduction && payload.TransactionWMS.Draft.PostingAfterAccept == true)
                {
                    // The draft is reloaded by DocEntry so that PostFromDraftUDO works from the
                    // stored record, not from the in-memory payload.
                    wmsDraft dbRecord = GetBusinessDependencies().GetDraftByID(payload.TransactionWMS.Draft.DocEntry);
                    PostingResult pr = new PostingResult();
                    result = (PayloadResponse)pldm.PostFromDraftUDO(dbRecord, out tr, out pr, true);
                    // When the posting reports business object "15",
                    // SetFieldsAfterMultipleLocationPosting is also run with the posted document
                    // number and the draft's DocEntry.
                    if (pr.BusinessObject.Equals("15"))
                        pldm.SetFieldsAfterMultipleLocationPosting(pr, pr.BusinessObject, Convert.ToInt32(pr.DocNum), result.TransactionWMS.Draft.DocEntry, this.conn, result.TransactionWMS.SAPTransactions);
                    // If the posted result's motive is WarehouseTransfer, the earlier
                    // responseDraft is returned instead of the posting result.
                    if (result.TransactionWMS.Motive.MotiveSubType == Motives.WarehouseTransfer)
                    {
                        return MessageDecorator.BuildHttpResponseMessage(responseDraft);
                    }

                    return MessageDecorator.BuildHttpResponseMessage(result);
                }

                // A creation log entry is written for each draft that reaches this point, with an
                // empty description when there is no motive.
                if (payload.TransactionWMS.Draft != null)
                    WMSOwnLogger.AddUDOLog(ModeOfOperation.Draft, payload.TransactionWMS.Motive != null ? payload.TransactionWMS.Motive.Description : "", true, DocumentType.WMSDraft, payload.TransactionWMS.Draft.DocEntry);
                // When Motive is null, the draft is treated as not being a warehouse transfer and
                // the saved payload is returned.
                if (responseDraft.TransactionWMS.Motive != null && responseDraft.TransactionWMS.Motive.MotiveSubType == Motives.WarehouseTransfer)
                {
                    // After a successful immediate transfer, the draft manager builds an adjusted
                    // response. After a failed one, responseDraft with its error fields is
                    // returned.
                    if (bResult)
                    {
                        result = dm.GetAdjustedDraftResponse(payload, "");
                        return MessageDecorator.BuildHttpResponseMessage(result);
                    }
                    return MessageDecorator.BuildHttpResponseMessage(responseDraft);
                }
                else
                    return MessageDecorator.BuildHttpResponseMessage(payload);
            }
            catch (Exception e)
            {
                // The catch fills the PayloadResponse created before the try: the top-level
                // description gets e.Message and the code gets HResult, while TransactionWMS gets
                // only the generic resource message.
                LogRequestExceptionDetails(Request, e);
                result.ErrorDescription = e.Message;
                result.ErrorCode = e.HResult;
                result.Success = false;

                result.TransactionWMS.ErrorDescription = Resources.GeneralErrorMessage;

                // The 409 status is set only when the current request is not an HttpRequestWrapper
                // and both user-agent values are present and the context's equals "GenericForm". A
                // response body is built in every case.
                if (Request != null && HttpContext.Current != null && HttpContext.Current.Request.GetType() != typeof(System.Web.HttpRequestWrapper))
                    if (Request.Headers.UserAgent != null && HttpContext.Current.Request.UserAgent != null && HttpContext.Current.Request.UserAgent.Equals("GenericForm"))
                        Response.SetHtmlErrorCode(HttpStatusCode.Conflict, e.Message);
                return MessageDecorator.BuildHttpResponseMessage(result);
            }
        }

        #endregion Add

        #region AddMultiple

        /// <summary>
        /// Accepts a list of business items and handles each one in order. A LicensePlate list is
        /// only checked for lot permissibility and nothing is saved. Other items are either drafts
        /// loaded from an open pick list or new drafts, and each is stored and possibly posted as a
        /// warehouse transfer. The reply is the request's items with 201 Created when every item
        /// succeeded, otherwise the first failure's TransactionResult.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage AddMultiple()
        {
            LogAdditionalInfo("Adding multiple drafts", "DrafsController");
            PayloadResponse result = new PayloadResponse();
            int pos = 1;
            try
            {
                // The body is parsed as a list, so one request can carry several drafts.
                List<BusinessItem> bItems = BusinessItemCollection();
                List<Payload> payloads = new List<Payload>();

                // An empty list skips all work and returns the TransactionResult of the fresh
                // PayloadResponse.
                if (bItems.Count > 0)
                {
                    // at the moment it can be either 1 LP or any number of CSBatches that is limited to one BinLocation
                    if (bItems[0].Header.Properties.ContainsKey("ToBinAbsEntry"))
                    {
                        // Once ToBinAbsEntry is present, TransactionType becomes required; the
                        // checks read only the first item's header.
                        if (!bItems[0].Header.Properties.ContainsKey("TransactionType"))
                        {
                            throw new CylaLia.Core.CoreException("TransactionType must be provided in the request header! Please check your app configuration and update the app if neccessary!", 999);
                        }

                        // The first item's bin is the reference, and every item, the first
                        // included, is compared with it. For bins 12, 12, 15 the third item
                        // throws. Because this loop runs before anything is stored, no draft from
                        // the request is saved.
                        int binAbsEntry = bItems[0].Header.Properties["ToBinAbsEntry"].GetValue<int>();
                        foreach (BusinessItem bItem in bItems)
                        {
                            int thisBinAbsEntry = bItem.Header.Properties["ToBinAbsEntry"].GetValue<int>();
                            if (binAbsEntry != thisBinAbsEntry)
                            {
                                throw new CylaLia.Core.CoreException("All drafts in the request must have the same ToBinAbsEntry assigned!", 999);
                            }
                        }
                    }

                    // A LicensePlate as the first item switches the whole request to a
                    // permissibility query. The body is read again as a single Payload, and its
                    // children, not the parsed list, are examined.
                    if (bItems[0] is CylaLia.WebAPI.Model.BusinessItem.LicensePlate)
                    {
                        PayLoadManager pldm = new PayLoadManager();
                        Payload payloadIn = this.RequestContentAsAE();
                        List<LotAddPermissibilityModel> permittedLots = new List<LotAddPermissibilityModel>();
                        foreach (var subBusinessItem in payloadIn.BusinessItem.Childs)
                        {
                            // For each child, GetPermissibilityForLot decides. Every bin
                            // allocation of every sub-line of the child's first container then
                            // yields one model: the message is empty when a new lot may be added,
                            // and the fixed explanation when it may not.
                            bool x = GetPermissibilityForLot(subBusinessItem.Properties);
                            if (x)
                            {
                                foreach (var subLine in subBusinessItem.Properties[0].SubLines)
                                {
                                    foreach (var binAllocation in subLine.BinAllocations)
                                    {
                                        permittedLots.Add(new LotAddPermissibilityModel(subBusinessItem.Properties, subLine.Properties, binAllocation, ""));
                                    }
                                }
                            }
                            else
                            {
                                foreach (var subLine in subBusinessItem.Properties[0].SubLines)
                                {
                                    foreach (var binAllocation in subLine.BinAllocations)
                                    {
                                        permittedLots.Add(new LotAddPermissibilityModel(subBusinessItem.Properties, subLine.Properties, binAllocation, "This is not original item line. New Lot Number can only be added after submitting transaction data."));
                                    }
                                }
                            }
                        }
                        IEnumerable<LotAddPermissibilityModel> lotAddPermissibilityModel = permittedLots.ToList();
                        // Returns the serialized list directly; no draft is stored on this path.
                        return MessageDecorator.BuildHttpResponseMessage(new LotAddPermissibilityModelSerializer().Serialize(lotAddPermissibilityModel));
                    }

                    PayLoadManager pldm2 = new PayLoadManager();
                    DraftManager dm;
                    SavingResult savingResult = new SavingResult();
                    Payload payload;
                    foreach (BusinessItem bItem in bItems)
                    {
                        // An item is treated as a pick-list draft when its first child has a
                        // container with a BaseDocEntry property, matched without regard to case.
                        if (bItem.Childs.Count > 0 && bItem.Childs[0].Properties.Any(prp => prp.Properties.Exists(pr => pr.Name.Equals("BaseDocEntry", StringComparison.InvariantCultureIgnoreCase))))
                        {
                            // The base entry is read from the first container of the first child.
                            // The open pick list it names supplies the DocEntry of the draft that
                            // GetAEDraft loads.
                            int BodocEntry = bItem.Childs[0].Properties.Select(pr1 => pr1.GetValue<int>("BaseDocEntry")).FirstOrDefault();
                            var wmsPickList = GetBusinessDependencies().GetOpenPickListById(BodocEntry);
                            payload = GetAEDraft(wmsPickList.DocEntry);
                            dm = new ILPsDraftManager();
                        }
                        else
                        {
                            // Other items get a freshly built payload with a null code and the
                            // same file-name argument as in Add.
                            payload = pldm2.CreatePayload(null, this._clientType, TransferType.WarehouseTransfer, this._currentServer, bItem, null, "", "", 0, "", null, "WhsTrans_Full_v1.psm", "");
                            dm = new DraftManager();
                        }

                        // The motive's Description is read without a null check, so every payload
                        // reaching here must have a motive. Descriptions containing "Warehouse
                        // Transfer" are posted here; all others go through
                        // tryPostWarehouseTransfer.
                        if (payload.TransactionWMS.Motive.Description.Contains("Warehouse Transfer"))
                        {
                            // A payload built from the request is stored first; a pick list's
                            // draft is already stored.
                            if (!(dm is ILPsDraftManager))
                                pldm2.AddDraft(payload);
                            // Posting uses the payload as stored, whether it was saved just now or
                            // came from the pick list.
                            PostingResult postingResult = pldm2.CreateWarehouseTransferFromDraft(GetBusinessDependencies(), payload);
                            if (postingResult.Success == false)
                            {
                                savingResult.Success = false;
                                // savingResult is reused across the loop. Once an item fails, the
                                // error is kept and later items do not replace it.
                                savingResult.SaveError();
                                // The stored draft is left with error code "1", and the failure
                                // log includes the header's DocType and the posting's error text.
                                dm.SetDraftError("1", postingResult.ErrorDescription, payload);
                                WMSOwnLogger.AddUDOLog(ModeOfOperation.Posting, payload.TransactionWMS.Motive.Description, false, DocumentType.InventoryTransferReq, payload.TransactionWMS.Draft.DocEntry, "Draft " + payload.TransactionWMS.Draft.DocNum + " has not been Posted. DocType" + bItem.Header.Properties["DocType"] + ". " + postingResult.ErrorDescription);
                            }
                            else
                            {
                                // A successful posting closes the draft and logs the resulting
                                // document number.
                                dm.SetDraftStatus(DraftStatus.Closed, payload);
                                WMSOwnLogger.AddUDOLog(ModeOfOperation.Posting, payload.TransactionWMS.Motive.Description, true, DocumentType.InventoryTransferReq, payload.TransactionWMS.Draft.DocEntry, "Draft " + payload.TransactionWMS.Draft.DocNum + " has been Posted as Inventory Transfer Request: " + postingResult.DocNum);
                            }
                        }
                        else {
                            // Example: item 1 succeeds, item 2 fails with -100, item 3 succeeds.
                            // savingResult takes item 2's failure and keeps it, because later
                            // results only replace a still-successful one.
                            pldm2.AddDraft(payload);
                            SavingResult itemResult = tryPostWarehouseTransfer(payload);
                            if (savingResult.Success)
                                savingResult = itemResult;
                        }
                        // payloads collects each processed payload in request order.
                        payloads.Add(payload);
                        pos++;
                    }

                    // On success the reply echoes the request's items, serialized again, with 201
                    // Created through _HTTPResponse.
                    if (savingResult.Success)
                    {
                        return _HTTPResponse(_Serializer.SerializeBusinessItemCollection(bItems));
                    }
                    return MessageDecorator.BuildHttpResponseMessage(savingResult.TransactionResult);
                }
                else
                {
                    return MessageDecorator.BuildHttpResponseMessage(result.TransactionResult);
                }
            }
            catch (CylaLia.Core.CoreException cex)
            {
                // CoreExceptions, such as the header validation errors above, are passed to the
                // caller instead of being turned into a TransactionResult.
                throw cex;
            }
            catch (Exception e)
            {
                //Scan  'e' For Transparent Exception
                TransactionResult tr = new TransactionResult();

                // Building and localizing a readable message is best effort; any failure inside is
                // ignored, so e.Message is still appended below.
                try
                {
                    tr.ErrorDescription = CylaLia.Core.DI.Database.QueriesAndRecordset.Queries.GRPO.CommonUtility.GetTransparentExceptionMessage(GetCompany(), e.Message, e);
                    tr.ErrorCode = CylaLia.Core.DI.Database.QueriesAndRecordset.Queries.GRPO.CommonUtility.GetErrorCode(e);
                    if (!string.IsNullOrEmpty(this.conn.Configuration.DefaultLanguage))
                        tr.Localize(this.conn.Configuration.DefaultLanguage);
                }
                catch { }

                LogRequestExceptionDetails(Request, e);
                // e.Message is appended after any translated text; when translation fails, the
                // description holds only e.Message.
                tr.ErrorDescription += e.Message;

                if (Request != null && HttpContext.Current != null && HttpContext.Current.Request.GetType() != typeof(System.Web.HttpRequestWrapper))
                    if (Request.Headers.UserAgent != null && HttpContext.Current.Request.UserAgent != null && HttpContext.Current.Request.UserAgent.Equals("GenericForm"))
                        Response.SetHtmlErrorCode(HttpStatusCode.Conflict, e.Message);

                return MessageDecorator.BuildHttpResponseMessage(tr);
            }
        }

        /// <summary>
        /// Returns CatchWeight Qty 
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public static double GetDocQuantity(IEnumerable<SubBusinessItemContainer> items)
        {
            // Sums one quantity per container. Example: line A with WMSLineNum equal to DocLineNum
            // and Quantity 5, plus line B with a different WMSLineNum and QuantityCatchWeight 2.5,
            // gives 5 + 2.5 = 7.5.
            double val = 0;
            foreach (SubBusinessItemContainer s in items)
            {
                bool isCatchWeightItem = IsItemOrCWItem(s, s.GetValue<int>("DocLineNum"));
                val += s.GetValue<double>(isCatchWeightItem ? "QuantityCatchWeight" : "Quantity");

            }

            return val;
        }

        /// <summary>
        /// Returns true, which makes GetDocQuantity use QuantityCatchWeight, when the container's
        /// WMSLineNum differs from the given line number. It returns false when they match.
        /// </summary>
        public static bool IsItemOrCWItem(SubBusinessItemContainer s, int docLineNum)
        {
            // WMSLineNum is read as a number, as DocLineNum is, whatever type it is stored with.
            if (s.GetValue<int>("WMSLineNum") == docLineNum)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Copies the header properties into a bag and inserts it as a draft record. The bag's
        /// DocEntry then becomes the parent key for each child container inserted afterwards.
        /// </summary>
        private void insertDraft(BusinessItem businessItem, int docEntry)
        {
            SFCustomTableBag bag = new SFCustomTableBag();
            foreach (BusinessProperty property in businessItem.Header.Properties)
            {
                // Null values are replaced with "-9999" on the business item's own property, so
                // the caller's item is changed as well.
                if (property.Value == null)
                    property.Value = "-9999";
                bag.SetValue(property.Name, property.Value);
            }

            db.Init(bag, "U_CT_WMS_DRAFT");
            db.SetValue("DocEntry", docEntry.ToString());

            db.SetValue("Status", "1");
            int _logNum = 0;
            var service = conn.GetService(Connection.Service.UserTablesMD);
            var result = service.InsertRecord(bag);
            // Any insert result other than 7 throws, and no child rows are written.
            if (result != 7) throw new Exception("Cannot save record! Error: " + result);
            else _logNum = bag.GetValue<int>("DocEntry");

            foreach (SubBusinessItem subItem in businessItem.Childs)
            {
                foreach (SubBusinessItemContainer subBusinessItem in subItem.Properties)
                {
                    insertSubBusinessItemContainer(subBusinessItem, _logNum);
                }
            }
        }

        /// <summary>
        /// Child sub-lines and bin allocations are handled first, with the parent draft's DocEntry,
        /// not this container's. This container's own bag is then written as a U_CT_WMS_DRLN detail
        /// inside a commit manager.
        /// </summary>
        private void insertSubBusinessItemContainer(SubBusinessItemContainer subItem, int parentDocEntry)
        {
            SFCustomTableBag bag = new SFCustomTableBag();
            foreach (BusinessProperty property in subItem.Properties)
            {
                bag.SetValue(property.Name, property.Value);
            }
            foreach (SubBusinessItemContainer subLine in subItem.SubLines)
            {
                insertDraftLine(subLine, parentDocEntry);
            }
            foreach (SubBusinessItemContainer ba in subItem.BinAllocations)
            {
                insertDraftBA(ba, parentDocEntry);
            }
            // does not keep the order, for sure commit for every single record so that detail will be inserted after the header - at least they should be (BA may be inserted before the draft detail line...)
            var service = conn.GetService(Connection.Service.UserTablesMD);
            using (var cm = _conn.CreateCommitManager())
            {
                // Commit is called within the using block, right after SetDetailFor.
                var result = service.SetDetailFor(bag, "U_CT_WMS_DRLN", parentDocEntry);
                cm.Commit();
            }
        }

        public void insertDraftLine(SubBusinessItemContainer subItem, int parentDocEntry)
        {
            SFCustomTableBag bag = new SFCustomTableBag();
            foreach (BusinessProperty property in subItem.Properties)
            {
                bag.SetValue(property.Name, property.Value);
            }

            // DocEntry is empty on purpose as we want to create a new UDO record
            bag.SetValue("DocEntry", "");

            // Set Parent!
            bag.SetValue("ParentDocEntry", parentDocEntry.ToString());
        }

        public void insertDraftBA(SubBusinessItemContainer subItem, int parentDocEntry)
        {
            SFCustomTableBag bag = new SFCustomTableBag();
            foreach (BusinessProperty property in subItem.Properties)
            {
                // ObjectType, DraftDocEntry and DraftLineNum are left out of the bag. DocEntry is
                // then blanked and ParentDocEntry set, as in insertDraftLine.
                if (property.Name == "ObjectType" || property.Name == "DraftDocEntry" || property.Name == "DraftLineNum")
                    continue;
                bag.SetValue(property.Name, property.Value);
            }
            bag.SetValue("DocEntry", "");
            bag.SetValue("ParentDocEntry", parentDocEntry.ToString());
        }

        #endregion AddMultiple

        /// <summary>
        /// Sets the SKUS value on one line of a stored draft and, when that line's SAP and WMS
        /// piece counts match, saves the transaction from the same request body. The draft's
        /// PayloadBuffer is deserialized, changed in memory and written back with UpdateWmsDraft.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage UpdateLotSerialSKUId(int SKUId, string DocEntry, string DocLineNum, string DistNumber)
        {
            BusinessItemsSerializer serializer = new BusinessItemsSerializer();
            BusinessItemsSerializer deserializer = new BusinessItemsSerializer();
            TransactionResultSerializer trSerializer = new TransactionResultSerializer();

            BusinessItem businessItem = deserializer.Deserialize(RequestAsString());

            SubBusinessItemContainer foundSubBusinessItemContainer = null;
            var draft = GetBusinessDependencies().GetDraftByID(Convert.ToInt32(DocEntry));
            BusinessItem shdoaContents = serializer.Deserialize(draft.PayloadBuffer);

            // Items of type "N" are answered at once with 200 and true, before the draft is
            // searched or changed.
            if (businessItem.SubBusinessItemContainer["ItemType"].Equals("N"))
            {
                return Request.CreateResponse(HttpStatusCode.OK, true);
            }

            foreach (var subBusinessItem in shdoaContents.Childs)
            {
                foreach (var subBusinessItemContainer in subBusinessItem.Properties)
                {
                    // A line matches on DocLineNum and on ItemCode compared in upper case. Each
                    // break leaves only the inner loop, so a match in a later child replaces an
                    // earlier one.
                    if (subBusinessItemContainer["DocLineNum"].Equals(DocLineNum)
                        && subBusinessItemContainer["ItemCode"].ToUpper().Equals(businessItem.SubBusinessItemContainer["ItemCode"].ToUpper()))
                    {
                        object batchNumber = businessItem.Header.Properties.Where(p => p.Name.Equals("ObjectType")).FirstOrDefault().Value;
                        // For an ObjectType of "LotNumbers", the bin allocation with the requested
                        // DistNumber is chosen. Otherwise the first container in the same child
                        // with that DocLineNum is chosen.
                        if (batchNumber.Equals("LotNumbers"))
                        {
                            foundSubBusinessItemContainer = subBusinessItemContainer.BinAllocations.Find(bFound => bFound.GetValue<string>("DistNumber") == DistNumber);
                            break;
                        }
                        else
                            foundSubBusinessItemContainer = subBusinessItem.Properties.FirstOrDefault(bFound => bFound["DocLineNum"].ToString() == DocLineNum);
                        break;
                    }
                }
            }

            // The SKUS value from the request is set on the chosen container; the whole draft is
            // then serialized again and saved.
            foundSubBusinessItemContainer.SetValue("SKUS",
                businessItem.SubBusinessItemContainer["SKUS"]);

            draft.PayloadBuffer = serializer.Serialize(shdoaContents);
            GetBusinessDependencies().UpdateWmsDraft(draft);

            WMSOwnLogger.AddUDOLog(ModeOfOperation.Draft, "Updating Lot Serial SKUId", true, DocumentType.WMSDraft, Convert.ToInt32(DocEntry), "Added SKU Id for Lotnumber " + foundSubBusinessItemContainer.GetValue<string>("DistNumber") + " Of Item " + foundSubBusinessItemContainer["ItemCode"] + " with SKU Id" + foundSubBusinessItemContainer["SKUS"]);
            TransactionResult tr = new TransactionResult();

            // Equal SAP and WMS piece counts for the line mean the transaction is saved now.
            // Otherwise the empty TransactionResult is returned and only the draft update remains.
            if (GetSAPPiecesCount(shdoaContents, DocLineNum).Equals(GetWMSPiecesCount(shdoaContents, DocLineNum)))
            {
                // The body is deserialized again, so the AddDocuments changes below apply to a
                // copy separate from businessItem.
                BusinessItem businessItemUpdated = deserializer.Deserialize(RequestAsString());

                foreach (var subBusinessItem in businessItemUpdated.Childs)
                {
                    // Children with ManageBatchNumbers "N" get AddDocuments set to true before
                    // SaveTransaction receives the body converted by SetToPostSingle.
                    subBusinessItem.Properties.Where(p => p.Name.Equals("ManageBatchNumbers") && p.Value.Equals("N")).ToList().ForEach(p =>
                    {
                        subBusinessItem.Properties.Where(p1 => p1.Name.Equals("AddDocuments")).FirstOrDefault().Value = true;
                    });
                }

                tr = SaveTransaction(JsonValidator.SetToPostSingle(RequestAsString()), businessItemUpdated);
            }

            return MessageDecorator.BuildHttpResponseMessage(tr);
        }

        #region Private methods

        /// <summary>
        /// Posts a warehouse transfer only for the motive subtype "WT"; any other payload returns
        /// an empty success without posting. A failed or throwing posting returns an error result
        /// and leaves the payload as a draft. A thrown exception is reported with code -100.
        /// </summary>
        private SavingResult tryPostWarehouseTransfer(Payload payload)
        {
            PayLoadManager pldm = new PayLoadManager();

            // warehouse transfer
            if (payload.TransactionWMS.Motive != null && payload.TransactionWMS.Motive.MotiveSubType == "WT")
            {
                try
                {
                    PostingResult posting = pldm.CreateWarehouseTransferFromDraft(this.GetBusinessDependencies(), payload);
                    if (posting.Success)
                    {
                        // After a successful posting, bin allocation fields are filled on the
                        // payload's BusinessItem, which AddMultiple later serializes back to the
                        // client.
                        new BinAllocationGetter(this._currentServer).PopulateBinAllocationFields(payload.BusinessItem, true);
                        return new SavingResult() { TransactionWMS = new TransactionWMS() }; // return success
                    }
                    else
                    {
                        // payload should be left as draft
                        return new SavingResult(posting.ErrorCode, posting.ErrorDescription) // return error
                        {
                            TransactionWMS = new TransactionWMS()
                        };
                    }
                }
                catch (Exception e)
                {
                    return new SavingResult(-100, e.Message); // return error
                }
            }
            return new SavingResult() { TransactionWMS = new TransactionWMS() }; // return success - all filters passed, no logic performed
        }

        /// <summary>
        /// Builds a 201 Created response with the JSON text as content and "Cache-Control:
        /// no-cache".
        /// </summary>
        HttpResponseMessage _HTTPResponse(string json)
        {
            var response = this.Request.CreateResponse(HttpStatusCode.Created);
            response.Headers.Add("Cache-Control", "no-cache");
            response.Content = new StringContent(json);
            return response;
        }

        /// <summary>
        /// Loads a stored draft by DocEntry through a new PayLoadManager.
        /// </summary>
        private Payload GetDraft(int DocEntry)
        {
            PayLoadManager pldm = new PayLoadManager();
            Payload databaseDraft = pldm.GetDraft(DocEntry);

            return databaseDraft;
        }

        [HttpGet]
        public HttpResponseMessage GetOpenDrafts(string title = "", string title2 = "")
        {
            //List drafts that are not closed: 
            //            1	Open
            //2	Ready for Approval
            //3	Approved
            //4	Not Approved
            //5	Error
            //6	In Manual Posting
            //7	Closed (Posted) - only if AutoPost is set to Y
            try
            {
                // Every call is logged with the user name before the drafts are read.
                WMSOwnLogger.AddUDOLog(ModeOfOperation.Draft, "User " + conn.Username + " is retrieving open drafts", true, DocumentType.WMSDraft);

                // The draft manager decides which drafts count as open; the list is serialized as
                // a business item collection.
                return MessageDecorator.BuildHttpResponseMessage(_Serializer.SerializeBusinessItemCollection(new DraftManager().GetOpenDraftsAsBusinessItemCollection()));
            }
            catch (CylaLia.Core.CoreException cex)
            {
                WMSOwnLogger.AddUDOLog(ModeOfOperation.Draft, "User " + conn.Username + " failed to retrieve open drafts", false, DocumentType.WMSDraft);
                LogRequestExceptionDetails(Request, cex);

                // CoreException keeps its own ErrorCode; the general catch below uses HResult.
                // Both catches otherwise log, set the same 409 for "GenericForm" and return the
                // TransactionResult.
                SavingResult result = new SavingResult(cex.ErrorCode, cex.Message);

                if (Request != null && HttpContext.Current != null && HttpContext.Current.Request.GetType() != typeof(System.Web.HttpRequestWrapper))
                {
                    if (Request.Headers.UserAgent != null && HttpContext.Current.Request.UserAgent != null && HttpContext.Current.Request.UserAgent.Equals("GenericForm"))
                        Response.SetHtmlErrorCode(HttpStatusCode.Conflict, cex.Message);
                }

                return MessageDecorator.BuildHttpResponseMessage(result.TransactionResult);
            }
            catch (Exception e)
            {
                WMSOwnLogger.AddUDOLog(ModeOfOperation.Draft, "User " + conn.Username + " failed to retrieve open drafts", false, DocumentType.WMSDraft);
                LogRequestExceptionDetails(Request, e);

                SavingResult result = new SavingResult(e.HResult, e.Message);

                if (Request != null && HttpContext.Current != null && HttpContext.Current.Request.GetType() != typeof(System.Web.HttpRequestWrapper))
                {
                    if (Request.Headers.UserAgent != null && HttpContext.Current.Request.UserAgent != null && HttpContext.Current.Request.UserAgent.Equals("GenericForm"))
                        Response.SetHtmlErrorCode(HttpStatusCode.Conflict, e.Message);
                }

                return MessageDecorator.BuildHttpResponseMessage(result.TransactionResult);
            }
        }

        #endregion Private methods

        #region Utility methods

        /// <summary>
        /// Prepares the incoming payload for label printing and prints it on a background thread.
        /// The response returns as soon as that thread starts and names the printer chosen.
        /// </summary>
        public HttpResponseMessage PrintAfterOperationForUDODrafts()
        {
            try
            {
                Payload incomingPayload = this._RequestContentAsAE();

                string printerName = null;

                // ReceiptFromProduction uses the default printer; every other type uses the
                // printer of the destination bin's warehouse.
                if (incomingPayload.TransactionWMS.TransferType == TransferType.ReceiptFromProduction)
                {
                    printerName = _DefaultPrinterName;
                }
                else
                {
                    printerName = incomingPayload.TransactionWMS.ToBin.Warehouse.PrinterName;
                }

                // With no printer name, or one made only of spaces, nothing is printed and an
                // empty BinAllocation is returned.
                if (printerName == null || printerName.Trim() == String.Empty)
                {
                    return MessageDecorator.BuildHttpResponseMessage(new BinAllocation());
                }
                // DocEntry is captured as a string here and parsed back inside the thread.
                string draftDocEntry = incomingPayload.TransactionWMS.Draft.DocEntry.ToString();

                // Header and detail printing are enabled, lines without quantity are filtered and
                // images are generated on the request thread, before the printer thread reads the
                // payload.
                incomingPayload.PrintHeader = true;
                incomingPayload.PrintDetails = true;

                incomingPayload.CLIENT_TYPE = _clientType;
                incomingPayload.FilterLinesWithQuantity();
                incomingPayload.GenerateImages(conn);

                // Exceptions inside the thread are only logged; the client has already been
                // answered and never sees a print failure.
                Thread instanceCaller = new Thread(
                    new ThreadStart(() =>
                    {
                        Printer printer = null;
                        try
                        {
                            printer = new Printer(conn, printerName, incomingPayload);
                            printer.PrintAfterAddDoc(Int32.Parse(draftDocEntry), "", 1, true);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, ex.Message);
                        }
                    })
                );

                instanceCaller.Start();
                // PrinterUsed reports the chosen printer even though printing may still be running
                // or fail later.
                _ResultBuilder.TransactionWMS.PrinterUsed = printerName;

                return MessageDecorator.BuildHttpResponseMessage(_ResultBuilder.TransactionWMS);
            }
            catch (Exception e)
            {
                LogRequestExceptionDetails(Request, e);
                // On an error before printing starts, the default printer name is reported along
                // with error code "1".
                _ResultBuilder.TransactionWMS.PrinterUsed = _DefaultPrinterName;
                _ResultBuilder.TransactionWMS.ErrorDescription = e.Message;
                _ResultBuilder.TransactionWMS.ErrorCode = "1";
                return MessageDecorator.BuildHttpResponseMessage(_ResultBuilder.TransactionWMS);
            }
        }

        #endregion Utility methods

        /// <summary>
        /// Get permissibility for each lot. If LotNumber in DocLine = 1, then forbid adding new number
        /// </summary>
        /// <param name="properties"></param>
        /// <returns>Can add new lot number</returns>
        public bool GetPermissibilityForLot(List<SubBusinessItemContainer> properties)
        {
            // Examines only the first container's sub-lines. Among sub-lines whose DocLineNum
            // equals WMSLineNum (compared with ==), a LotNumber of 1 forbids adding a lot.
            // Example: sub-lines (1, 1, LotNumber 1) and (1, 2) give false. With no sub-lines the
            // result stays true.
            bool result = true;
            foreach (var subBusinessItemContainer in properties[0].SubLines)
            {
                if (subBusinessItemContainer["DocLineNum"] == subBusinessItemContainer["WMSLineNum"])
                {
                    if (subBusinessItemContainer.GetValue<int>("LotNumber") == 1)
                    {
                        result = false;
                    }
                }
            }
            return result;
        }
    }
}
