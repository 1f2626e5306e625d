/*
 * Serves the store-side purchase-return screens through Web API actions. Each action passes its
 * work to TransformToJson as a delegate that returns a ResponseData, and each one calls
 * ConnectWithContext first so that conn is ready for every lookup. The three validation actions
 * run a validator, throw its message if it fails, and build a fresh header with today's dates,
 * branch data and bank data. The three line actions take the client's BusinessItem and refuse it
 * unless its logics-manager queue is empty. Around their work they start a message pack and
 * discard it in a finally. They fill SUComponents, SubLines and BinAllocations, then return the
 * same item labelled "SinglePurchaseReturn".
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Activity = CylaLia.WebAPI.Model.Settings.Activity;
using SAPbobsCOM;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {

        /// <summary>
        /// Validates a warehouse code and, if it passes, returns a new purchase-return container
        /// with today's dates, branch bank details and the warehouse stored in the header. A failed
        /// validation never reaches the response body; it ends as a thrown localized error.
        /// </summary>
        [Route("STORE/ReturnPO/ValidateWhsCode/{whsCode}/{licenseInfo}")]
        public IHttpActionResult Put(String whsCode, String licenseInfo, AdvancedSettings settings)
        {
            // The body runs as a Func handed to TransformToJson, so every exit path must either
            // return a ResponseData or throw.
            return TransformToJson(new Func<ResponseData>(() =>
            {
                // This must come before anything that touches conn, because each lookup below,
                // from the setup read to the bank lookup, goes through that connection.
                ConnectWithContext(Activity.PurchaseReturn, licenseInfo);
                // A null, empty or whitespace-only code stops the request with the ErrEmptyWhsCode
                // key before any validator or database call runs.
                if (String.IsNullOrWhiteSpace(whsCode))
                    Localizers.ThrowException("ErrEmptyWhsCode");
                var purchaseReturnSetup = PurchaseReturnExtensions.GetPurchaseReturnSetup(conn);
                // Validators are collected in a list and run in order. More checks can be appended
                // without changing the loop or the failure test that follows.
                List<Validator> validators = new List<Validator>();
                validators.Add(new ValidatorValidWarehouse(licenseInfo, conn, settings, whsCode));

                List<ResponseData> responseDataList = new List<ResponseData>();
                foreach (var item in validators)
                {
                    responseDataList.Add(item.Validate());
                }

                // A result whose ObjectId is not zero counts as a failure. Find returns the first
                // such result, or null when every validator returned ObjectId 0.
                var validateResult = responseDataList.Find(x => x.ObjectId != 0);


                if (validateResult != null)
                {
                    // Only the first failing validator's text is raised; any later failures in the
                    // list are ignored.
                    Localizers.ThrowException(validateResult.ErrorMessages.ErrorMessageText);
                }

                // The item starts with a null Container. The code right after reads
                // Item.Container.Header, so EnsureContainer is what must supply the container
                // before the header is written.
                var business_item = new BusinessItem()
                {
                    Container = null,
                };
                EnsureContainer(business_item);
                var Item = business_item;
                var container = Item.Container;
                // Both dates use DateTime.Now.Date, so the time part is midnight of the server's
                // local day. The new document also starts as not cancelled with a VAT percent of
                // 0.
                container.Header["DocDate"] = DateTime.Now.Date;
                container.Header["DocDueDate"] = DateTime.Now.Date;
                container.Header["Cancelled"] = "N";
                container.Header["VatPercent"] = 0;
                #region Get Container Intestation
                {
                    var bankName = "";

                    var bankCountry = "";

                    // Reads "BPLid" from the new container and asks for that branch's default
                    // bank. The bank code is the return value, while the name and country come
                    // back through the two ref variables. Those variables start as empty strings
                    // and stay empty if the lookup does not set them.
                    var bankCode = container.GetValue<String>("BPLid").GetBPLDefaultBank(conn, ref bankName, ref bankCountry);

                    // Branch id and name come from the BusinessItem's own properties, not from the
                    // bank lookup above.
                    container.Header["BPLID"] = Item.BPLId;
                    container.Header["BPLName"] = Item.BPLName;

                    container.Header["BankCountry"] = bankCountry;
                    container.Header["BankCode"] = bankCode;
                    container.Header["BankName"] = bankName;
                    // Of the three validation actions, only this one stores the warehouse in the
                    // header. AddLicPlt later refuses a header without WhsCode.
                    container.Header["WhsCode"] = whsCode;
                    
                }
                #endregion
                #region Get list items dependant on VendorCode and WhsCode
                List<String> listItems = null;
                {
                    // The vendor code is read from the new container. The purchase-order item
                    // lookup narrows by it and by the warehouse from the route.
                    var vendorCode = container.GetValue<String>("VendorCode");
                    listItems = vendorCode.GetPurchaseOrderItems(conn, whsCode);
                }
                #endregion
                // Returns the container, not the whole BusinessItem, with error code 0 and the
                // "SinglePurchaseReturn" JSON label.
                return new ResponseData()
                {
                    ErrorCode = 0,
                    ErrorMessages = null,
                    Object = container,
                    JsonObject = "SinglePurchaseReturn"
                };
            })
            );
        }
        
        /// <summary>
        /// Same flow as the warehouse validation, but the check is on a document number. The header
        /// gets no WhsCode, and the purchase-order lookup takes no warehouse.
        /// </summary>
        [Route("STORE/ReturnPO/ValidateDocNum/{docNum}/{licenseInfo}")]
        public IHttpActionResult PutDocNum(String docNum, String licenseInfo, AdvancedSettings settings)
        {
            return TransformToJson(new Func<ResponseData>(() =>
            {
                ConnectWithContext(Activity.PurchaseReturn, licenseInfo);
                // A blank document number is rejected with ErrEmptyDocNum before the setup read or
                // the validator runs.
                if (String.IsNullOrWhiteSpace(docNum))
                    Localizers.ThrowException("ErrEmptyDocNum");

                var purchaseReturnSetup = PurchaseReturnExtensions.GetPurchaseReturnSetup(conn);
                List<Validator> validators = new List<Validator>();
                // The validator gets the license, the fixed string "18", the connection, the
                // settings and the document number. The last-document action passes the same fixed
                // string but no number.
                validators.Add(new ValidatorValidDocNum(licenseInfo, "18", conn, settings, docNum));

                List<ResponseData> responseDataList = new List<ResponseData>();
                foreach (var item in validators)
                {
                    responseDataList.Add(item.Validate());
                }

                // Same failure rule as the warehouse action: the first result with a non-zero
                // ObjectId ends the request with its message.
                var validateResult = responseDataList.Find(x => x.ObjectId != 0);


                if (validateResult != null)
                {
                    Localizers.ThrowException(validateResult.ErrorMessages.ErrorMessageText);
                }

                var business_item = new BusinessItem()
                {
                    Container = null,
                };
                // As in the warehouse action, the item is built with a null container and
                // EnsureContainer must provide the one written below.
                EnsureContainer(business_item);

                var Item = business_item;
                var container = Item.Container;
                // Header defaults match the warehouse action: today's date for both dates, not
                // cancelled, VAT percent 0.
                container.Header["DocDate"] = DateTime.Now.Date;
                container.Header["DocDueDate"] = DateTime.Now.Date;
                container.Header["Cancelled"] = "N";
                container.Header["VatPercent"] = 0;
                #region Get Container Intestation
                {
                    var bankName = "";

                    var bankCountry = "";

                    // The bank code comes back as the return value, and the name and country
                    // through the ref arguments. Both arguments stay empty strings when nothing is
                    // found.
                    var bankCode = container.GetValue<String>("BPLid").GetBPLDefaultBank(conn, ref bankName, ref bankCountry);


                    container.Header["BPLID"] = Item.BPLId;
                    container.Header["BPLName"] = Item.BPLName;

                    container.Header["BankCountry"] = bankCountry;
                    container.Header["BankCode"] = bankCode;
                    container.Header["BankName"] = bankName;
                }
                #endregion

                #region Get list items dependant on VendorCode
                {
                    // Unlike the warehouse action, the purchase-order item lookup here uses only
                    // the vendor code.
                    var vendorCode = container.GetValue<String>("VendorCode");
                    vendorCode.GetPurchaseOrderItems(conn);
                }
                #endregion

                // Returns the container under the "SinglePurchaseReturn" label with error code 0.
                return new ResponseData()
                {
                    ErrorCode = 0,
                    ErrorMessages = null,
                    Object = container,
                    JsonObject = "SinglePurchaseReturn"
                };
            })
            );
        }
        /// <summary>
        /// Validates without any route value but the license. The validator is built without a
        /// document number, so this action has no empty-input check.
        /// </summary>
        [Route("STORE/ReturnPO/ValidateLastDocNum/{licenseInfo}")]
        public IHttpActionResult Put(String licenseInfo, AdvancedSettings settings)
        {
            return TransformToJson(new Func<ResponseData>(() =>
            {
                ConnectWithContext(Activity.PurchaseReturn, licenseInfo);

                var purchaseReturnSetup = PurchaseReturnExtensions.GetPurchaseReturnSetup(conn);
                List<Validator> validators = new List<Validator>();
                // This overload of ValidatorValidDocNum gets no document number; the other
                // arguments match the document-number action.
                validators.Add(new ValidatorValidDocNum(licenseInfo, "18", conn, settings));

                List<ResponseData> responseDataList = new List<ResponseData>();
                foreach (var item in validators)
                {
                    responseDataList.Add(item.Validate());
                }

                // A non-zero ObjectId in any result marks a failure, and only the first failure's
                // message is thrown.
                var validateResult = responseDataList.Find(x => x.ObjectId != 0);


                if (validateResult != null)
                {
                    Localizers.ThrowException(validateResult.ErrorMessages.ErrorMessageText);
                }

                var business_item = new BusinessItem()
                {
                    Container = null,
                };
                EnsureContainer(business_item);

                var Item = business_item;
                var container = Item.Container;
                // Same header defaults as the other two validation actions, taken from the
                // server's current date.
                container.Header["DocDate"] = DateTime.Now.Date;
                container.Header["DocDueDate"] = DateTime.Now.Date;
                container.Header["Cancelled"] = "N";
                container.Header["VatPercent"] = 0;
                #region Get Container Intestation
                {
                    var bankName = "";

                    var bankCountry = "";

                    // Same branch bank lookup; the ref variables keep their empty starting values
                    // unless the lookup fills them.
                    var bankCode = container.GetValue<String>("BPLid").GetBPLDefaultBank(conn, ref bankName, ref bankCountry);


                    container.Header["BPLID"] = Item.BPLId;
                    container.Header["BPLName"] = Item.BPLName;

                    container.Header["BankCountry"] = bankCountry;
                    container.Header["BankCode"] = bankCode;
                    container.Header["BankName"] = bankName;
                }
                #endregion


                #region Get list items dependant on VendorCode
                {
                    var vendorCode = container.GetValue<String>("VendorCode");
                    vendorCode.GetPurchaseOrderItems(conn);
                }
                #endregion

                // Returns only the container with error code 0 and the "SinglePurchaseReturn"
                // label.
                return new ResponseData()
                {
                    ErrorCode = 0,
                    ErrorMessages = null,
                    Object = container,
                    JsonObject = "SinglePurchaseReturn"
                };
            })
            );
        }
        
        /// <summary>
        /// Adds every component of one license plate to the return. It checks the plate, the bin
        /// choice, duplicates and the header, then appends one zero-quantity line per component,
        /// plus a bin allocation when bins are active. Quantities come from open purchase-order
        /// quantities; a plate with several components gets copied lines until a copy's quantity
        /// matches its due quantity.
        /// </summary>
        [Route("STORE/ReturnPO/AddLicPlt/{lplCode}/{licenseInfo}")]
        public IHttpActionResult Put(string lplCode, string licenseInfo, [FromBody] CylaLia.WebAPI.Model.BusinessItem.BusinessItem value)
        {
            return TransformToJson(() =>
            {
                ConnectWithContext(Activity.PurchaseReturn, licenseInfo);
                
                // The container is ensured before the logics-manager checks so that every later
                // access to value.Container has an object to work on.
                EnsureContainer(value);
                // Two guards run before the message pack starts: a missing logics manager, or one
                // whose queue still holds work, stops the request. Because the pack has not
                // started yet, these throws need no cleanup.
                if (value.LogicsManagerPeekContainer == null)
                    throw new BusinessLogicException("ErrInvalidLogicsManager");
                if (!value.LogicsManagerPeekContainer.CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_QueueEmpty())
                    throw new BusinessLogicException("ErrItemIsBeingProcessed");
                // From here on the try/finally ensures the pack is discarded on every exit,
                // whether the action returns normally or throws.
                value.LogicsManagerPeekContainer.CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_StartMessagePack();
                try
                {
                    Activity.PurchaseReturn.CheckLicensePlatesOn();
                    // Looks the plate up by lplCode. A null result stops the request with the
                    // localized not-found text followed by the code.
                    var su = conn.DILicensePlates().ByTransAbs(lplCode).FindBusinessItem();
                    if (su == null)
                        throw new BusinessLogicException($"{Localizers.L("ErrLicPlateNotFound")}: {lplCode}");


                    // A non-blank message from this check means the plate cannot be used, and that
                    // text becomes the error.
                    var errMsg = su.SU_AlreadyUsedIfNotReturn();
                    if (!string.IsNullOrWhiteSpace(errMsg))
                        throw new BusinessLogicException(errMsg);
                    // Only when BinEnabled has a value and that value is true does a missing bin
                    // stop the request. Both null and -1 in BinAbsNum count as no bin selected.
                    if (
                        value.BinEnabled.HasValue && value.BinEnabled.Value.GetValueOrDefault() &&
                        (value.BinAbsNum == null || value.BinAbsNum == -1)
                    )
                        throw new BusinessLogicException(Localizers.L("ErrorMessageBinAbsEntryNotSelected"));

                    #region existing param for su code and value.BinAbsNum
                    // The plate's SUCode drives both the duplicate check and the selection of
                    // components further down.
                    string suCode = su["SUCode"];
                    #region search for su in value (filtered by su and value.BinAbsNum)
                    // Duplicates are matched case-insensitively, so "ab12" and "AB12" count as the
                    // same plate. A match throws a ConnectionException rather than a
                    // BusinessLogicException.
                    var ExistingSu = value.Container.SubLines.FirstOrDefault(s =>
                        ((BusinessItem)s)["SUCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase));
                    #endregion
                    if (ExistingSu != null)
                        throw new ConnectionException($"{Localizers.L("ErrorMessageLicensePlateAlreadyAdded")}: {suCode}");
                    #endregion

                    // The header must already hold BPLID, VendorRef and WhsCode. Any one of them
                    // being null stops the request before the manager populates the item.
                    if (value.Container.Header.GetValue<int?>("BPLID") == null || value.Container.Header.GetValue<String>("VendorRef") == null || value.Container.Header.GetValue<String>("WhsCode") == null)
                        throw new BusinessLogicException($"{Localizers.L("ErrLicenseInfoException")}");
                    var purchaseReturnManager = new PurchaseReturnManager(conn, Activity.PurchaseReturn);
                    // Every later step, including the finally, works on the item PopulateWith
                    // returned, not on the one the client sent.
                    value = purchaseReturnManager.PopulateWith(value);
                    // Bin handling for this plate follows the header's "BinActivat" flag: only "Y"
                    // enables it, and null or any other value means warehouse-level locations.
                    bool binEnabled = value.Container.Header.GetValue<String>("BinActivat") == "Y";
                    var whsCode = value.Container.Header.GetValue<String>("WhsCode");
                    // Shared with the local function below. It holds the LineId of the most
                    // recently appended line, so that line's bin allocation can point back to it.
                    int binRefLineId = 0;
                    #region Process Each Items In SUComponents

                    #region Temporary object for filtering items which after a transfer don't have a quantity
                    // Appends one line per component with Quantity 0, catch weight 1 and
                    // OpenQuantity taken from the component's OnHandQty. Each line's LineId equals
                    // SubLines.Count before the add, so it matches its list position. For example,
                    // with three existing lines the new one gets LineId 3. When bins are on, a bin
                    // allocation with zero quantity and the same LineId is added too.
                    void temporaryObjectProcessing(SimpleBusinessItem item)
                    {
                        var subLine = new SubBusinessItemContainer();
                        subLine["DistNumber"] = item.Header["DistNumber"];
                        subLine["BinAbs"] = item.Header.GetValue<int>("BinAbsEntry");
                        subLine["Quantity"] = 0.0;
                        subLine["QuantityCatchWeight"] = 1.0;
                        subLine["OpenQuantity"] = item.Header["OnHandQty"];
                        // Location holds the bin code looked up from the component's BinAbsEntry
                        // when bins are active, otherwise the warehouse code.
                        subLine["Location"] = binEnabled ? conn.BinCode(item.Header.GetValue<int>("BinAbsEntry")) : whsCode;
                        // DisplayQty shows open quantity over done quantity, formatted with the
                        // configured quantity format. An open quantity of 12 gives a text like
                        // "12/0".
                        subLine["DisplayQty"] = $"{subLine["OpenQuantity"].ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)}/0";
                        subLine["LineId"] = binRefLineId = value.Container.SubLines.Count;
                        subLine["Highlighted"] = false;
                        subLine["InDb"] = true;
                        subLine["LineType"] = "item";
                        value.Container.SubLines.Add(subLine);
                        if (binEnabled)
                        {
                            // The allocation copies the line's bin entry, location text and zero
                            // quantity. It carries the same LineId so later steps can pair
                            // allocation and line.
                            SubBusinessItemContainer binAllocation = new SubBusinessItemContainer();
                            binAllocation["BinAbsEntry"] = subLine["BinAbs"];
                            binAllocation["BinCode"] = subLine["Location"];
                            binAllocation["Quantity"] = subLine["Quantity"];
                            binAllocation["LineId"] = binRefLineId;
                            subLine["Location"] = binAllocation["BinCode"];
                            value.Container.BinAllocations.Add(binAllocation);
                        }
                    }
                    #endregion
                    #region SU Components are stored inside object (object filtered by value.BinAbs or value.Container.BinAbsEntry) with a name referenced by suCode
                    // Components are chosen by case-insensitive SUCode equality with the plate. An
                    // empty result stops the request with ErrLPNotInWarehouse and the plate code.
                    var suComponents = value.SUComponents.FindAll(x => { return x.Header["SUCode"].Equals(suCode, StringComparison.InvariantCultureIgnoreCase); });
                    if (suComponents.Count == 0)
                        throw new BusinessLogicException($"{Localizers.L("ErrLPNotInWarehouse")}: {lplCode}");
                    foreach (var suComponent in suComponents)
                    {
                        temporaryObjectProcessing(suComponent);
                    }
                    #endregion
                    #endregion
                    #region value balance calculation if it's not null
                    // The balance is calculated once here, after the zero-quantity lines exist,
                    // and again at the end once quantities are resolved.
                    value.CalculateBalance();
                    #endregion

                    #region Remove added bin allocations with zero quantity, and those which are not saved (InDB is not true)
                    value.Container.DeleteBinAllocationForCurrentItem();
                    #region Return process
                    // Sets DueQuantity to the open purchase-order quantity for the header's
                    // VendorRef and the line's ItemCode, and uses that figure as Quantity when the
                    // line still has 0. If any bin allocation shares the line's LineId, the last
                    // such allocation then overrides DistNumber and Quantity. For example, due 10
                    // and line quantity 0 gives 10, but a matching allocation holding 6 turns it
                    // into 6.
                    Action<CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer> returnProcess = delegate (CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer subLine)
                    {
                        subLine["DueQuantity"] = conn.OpenPurchaseOrderItemQuantity(value.Container.Header.GetValue<string>("VendorRef"), subLine.GetValue<string>("ItemCode"));
                        if (subLine.GetValue<double>("Quantity") == 0)
                            subLine["Quantity"] = conn.OpenPurchaseOrderItemQuantity(value.Container.Header.GetValue<string>("VendorRef"), subLine.GetValue<string>("ItemCode"));
                        var lastBinAllocation = value.Container.BinAllocations.FindLast(x => { return ((SubBusinessItemContainer)x).GetValue<int>("LineId") == subLine.GetValue<int>("LineId"); });
                        if (lastBinAllocation != null)
                        {
                            subLine["DistNumber"] = lastBinAllocation.GetValue<string>("DistNumber");
                            subLine["Quantity"] = lastBinAllocation.GetValue<Double>("Quantity");
                        }
                    };
                    #endregion
                    // A plate with one component is resolved directly, with no copying of lines.
                    if (suComponents.Count == 1)
                    {
                        returnProcess(suComponents[0]);
                    }
                    else
                    {
                        #region Process Each SU Component
                        // For each component, every document line with the same LineId is resolved
                        // first. Copies of the component's line are then inserted in front of the
                        // original, and each copy is resolved, until one copy's quantity equals
                        // its due quantity.
                        foreach (var suComponent in suComponents)
                        {
                            var components = new List<SubBusinessItemContainer>();
                            components.Add(suComponent);
                            bool processedLine = false;
                            foreach (SubBusinessItemContainer subLine in value.Container.SubLines )
                            {
                                processedLine = false;
                                // The single-entry list holds only the current component, so a
                                // line is resolved only when its LineId matches that component's.
                                // processedLine set to true means no match, and the line is left
                                // alone.
                                if (components.Find(x => { return x.GetValue<int>("LineId") == subLine.GetValue<int>("LineId"); }) == null)
                                {
                                    processedLine = true;
                                }
                                if (!processedLine)
                                {
                                    returnProcess(subLine);
                                }
                            }
                            while (true)
                            {
                                // CopyLine duplicates the line with the component's LineId.
                                // Inserting at the original's index puts the copy in front of it
                                // and moves the original one position down.
                                var newLine = value.Container.CopyLine(suComponent.GetValue<int>("LineId"));
                                int newLineIndex = value.Container.SubLines.FindIndex(x => { return x.GetValue<int>("LineId") == suComponent.GetValue<int>("LineId"); });
                                value.Container.SubLines.Insert(newLineIndex, newLine);

                                processedLine = false;
                                returnProcess(newLine);
                                // The comparison uses a tolerance of 0.00001 to absorb
                                // floating-point error. A quantity of 9.999995 against a due
                                // quantity of 10 ends the loop.
                                if (Math.Abs(newLine.GetValue<double>("Quantity") - newLine.GetValue<double>("DueQuantity")) < .00001)
                                {
                                    break;
                                }
                            }
                        }
                        #endregion
                    }
                    #endregion

                    #region Update Totals
                    // Totals are recalculated after the copied lines and resolved quantities, so
                    // the response reflects them.
                    value.CalculateBalance();
                    #endregion
                }
                finally
                {
                    // Discarding the pack here runs after a normal finish and after any exception
                    // thrown inside the try.
                    value.LogicsManagerPeekContainer.CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_DiscardMessagePack();
                }

                // Unlike the validation actions, this returns the whole BusinessItem, with its
                // SUComponents, lines and allocations, not just the container.
                return new ResponseData()
                {
                    ErrorCode = 0,
                    ErrorMessages = null,
                    Object = value,
                    JsonObject = "SinglePurchaseReturn"
                };
            }
            );
        }
        
        
        /// <summary>
        /// Adds stock lines for one item. If the item is already present, the item is returned as
        /// it is. Otherwise candidate components are gathered from the referenced document's plates
        /// or from batches, then from plates with no transaction, with a batch fallback when none
        /// are found. Serial or batch items get their own per-component sub lines; other items get
        /// computed quantities and bin allocations. Finally, lines are split by catch weight and
        /// stale allocations are removed.
        /// </summary>
        [Route("STORE/ReturnPO/ValidateItem/{itemCode}/{whsCode}/{licenseInfo}")]
        public IHttpActionResult Put(String itemCode, String whsCode, String licenseInfo,[FromUri] String binCodeFilter, [FromUri] String distNumberFilter, [FromBody] CylaLia.WebAPI.Model.BusinessItem.BusinessItem value)
        {
            return TransformToJson(() =>
            {
                ConnectWithContext(Activity.PurchaseReturn, licenseInfo);
                EnsureContainer(value);
                if (value.LogicsManagerPeekContainer == null)
                    throw new BusinessLogicException("ErrInvalidLogicsManager");
                if (!value.LogicsManagerPeekContainer.CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_QueueEmpty())
                    throw new BusinessLogicException("ErrItemIsBeingProcessed");
                value.LogicsManagerPeekContainer.CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_StartMessagePack();
                try
                {
                    // The empty-code check sits inside the try, so the message pack is still
                    // discarded when it throws.
                    if (string.IsNullOrWhiteSpace(itemCode))
                        throw new BusinessLogicException(Localizers.L("ErrorMessageEmptyItemCode"));
                    #region Checks If Item Already Added In value
                    var purchaseReturnManager = new PurchaseReturnManager(conn, Activity.PurchaseReturn);
                    value = purchaseReturnManager.PopulateWith(value);
                    // An item already present ends the action early. The early return is inside
                    // the try, so the finally still discards the pack.
                    if (value.Container.CheckIfItemAlreadyAdded(itemCode))
                        return new ResponseData()
                        {
                            ErrorCode = 0,
                            ErrorMessages = null,
                            Object = value,
                            JsonObject = "SinglePurchaseReturn"
                        }; //Item already added, and its loaded
                    #endregion
                    #region if docnum is from reference then filter licensePlates by itemCode, whsCode, VendorCode, BPId and DocType (if exists)
                    // With DocRef "Y", plates are limited to the item and warehouse, to
                    // transactions matching the header's DocType and DocEntry and its VendorRef,
                    // and to the header's branch.
                    if (value.Container.Header.GetValue<String>("DocRef") == "Y")
                    {
                        #region licensePlates object  filter by value.BPLId: SQL
                        var referencedLicensePlates = conn.DILicensePlates().ByItemCode(itemCode)
                                .ByWarehouse(whsCode)
                                .WithTransaction(x =>
                                {
                                    int docEntry = value.Container.Header["DocEntry"];
                                    int objType = value.Container.Header.GetValue<Int32>("DocType");
                                    x.ByTransactionType(objType);
                                    x.ByTransactionDocEntry(docEntry);
                                    x.ByVendorCode(value.Container.Header["VendorRef"]);
                                })
                                .ByBranchId(value.Container.Header.GetValue<Int32>("BPLId"))
                                .FindBusinessItems(StringConstantsEngine.GetInstance().LicensePlateProperties)
                                ;
                        #endregion
                        #region SU objects created for each distNumber (SQL)
                        // Each plate row must have a batch at its own bin and DistNumber, with
                        // SubLineId passed along. A missing batch stops everything with
                        // ErrNoStock1. Rows are converted using the batch quantity, and GroupBy on
                        // SUCode keeps the first row per code, so two rows sharing code "P1" yield
                        // one component.
                        var referencedSus = referencedLicensePlates.Select(x =>
                        {
                            var distNumberLoc = x.Header["DistNumber"];
                            var batch = conn.DIBatches().ByItemCode(itemCode).ByWarehouse(whsCode).ByBin(x.Header.GetValue<Int32>("BinAbsEntry")).DistNumber(distNumberLoc, x.Header.GetValue<Int32?>("SubLineId")).FindBusinessItem();
                            if (batch == null)
                                throw new BusinessLogicException(Localizers.L("ErrNoStock1"));
                            return x.ToSUCode(batch.Header.GetValue<decimal>("Quantity"));
                        })
                        .GroupBy(y => y.Header.GetValue<String>("SUCode"))
                        .Select(z => z.First())
                        .ToList()
                        ;
                        #endregion
                        #region LineId value from LicensePlates object and SUs object values are assign to value.SUComponents object
                        // Each component takes the header's DocEntry. Its LineId is the SubLineId
                        // of the first plate row with the same DistNumber whose BinAbsEntry equals
                        // the component's BinAbs; that SubLineId may be null.
                        foreach (var su in referencedSus)
                        {
                            su.Header.Set("DocEntry", value.Container.Header.GetValue<Int32>("DocEntry"));
                            var lnId = referencedLicensePlates
                                .First(y => y.Header.GetValue<string>("DistNumber") == su.Header.GetValue<string>("DistNumber")
                                && y.Header.GetValue<int>("BinAbsEntry") == su.Header.GetValue<Int32>("BinAbs"))
                                .Header.GetValue<Int32?>("SubLineId");
                            su.Header.Set("LineId", lnId);
                            
                        }
                        // AddRange appends to whatever SUComponents already held; nothing is
                        // cleared first.
                        value.SUComponents.AddRange(referencedSus);
                        #endregion
                    }
                    #endregion
                    #region Else value License Plate not exists then itemCode, binCodeFilter and distNumberFilter exists

                    else
                    {
                        #region object (batches) and business item object filtered by value.BPLId and binCodeFilter
                        // Without a document reference, batches of the item in the warehouse are
                        // used. A blank distNumberFilter adds no batch filter, and the bin filter
                        // applies only when binCodeFilter resolves to an existing location.
                        var batches = conn.DIBatches()
                            .ByItemCode(itemCode)
                            .ByWarehouse(whsCode)
                            .WithFilter(x =>
                            {
                                if (!string.IsNullOrWhiteSpace(distNumberFilter))
                                    x.ByDistNumber(distNumberFilter);
                                var news = conn.Locations().ByBinCode(binCodeFilter).FindBusinessItem();
                                if (news != null)
                                    x.ByBin(news.Header.GetValue<int>("AbsEntry"));
                            })
                            .FindBusinessItems(StringConstantsEngine.GetInstance().BatchProperties)
                            ;

                        #endregion
                        // Each batch becomes a component sized by that batch's own Quantity.
                        value.SUComponents.AddRange(
                            batches.Select(batch => batch.ToSUCode(batch.Header.GetValue<decimal>("Quantity")))
                            );
                    }
                    #endregion

                    #region LicensePlate Process

                    #region licensePlates (object assigned with LicensePlates filtered by value.BPLId and itemCode)
                    // This runs in both branches above. It adds plates for the item, warehouse,
                    // vendor and branch whose transaction type and document entry are both null,
                    // in addition to any components gathered so far.
                    var licensePlates = conn.DILicensePlates()
                          .ByItemCode(itemCode)
                          .ByWarehouse(whsCode)
                          .ByVendorCode(value.Container.Header["VendorRef"])
                          .WithTransaction(x => { x.ByTransactionType(null); x.ByTransactionDocEntry(null); })
                          .ByBranchId(value.Container.Header.GetValue<Int32>("BPLId"))
                          .FindBusinessItems(StringConstantsEngine.GetInstance().LicensePlateProperties)
                        ;
                    #endregion
                    #region by item code using whscode  (groupby(distnumber) and BinAbsEntry (SQL query)) & use as value.SUComponents
                    // Same conversion as the referenced plates: a matching batch at the plate's
                    // bin and DistNumber is required, and its absence throws ErrNoStock2. Only the
                    // first row per SUCode is kept.
                    var sus = licensePlates.Select(sutrans =>
                    {
                        var batch = conn.DIBatches().ByItemCode(itemCode).ByWarehouse(whsCode).ByBin(sutrans.Header.GetValue<Int32>("BinAbsEntry")).DistNumber(sutrans.Header.GetValue<string>("DistNumber"), sutrans.Header.GetValue<Int32?>("SubLineId")).FindBusinessItem();
                        if (batch == null)
                            throw new BusinessLogicException(Localizers.L("ErrNoStock2"));
                        return sutrans.ToSUCode(batch.Header.GetValue<decimal>("Quantity"));
                    })
                    .GroupBy(y => y.Header.GetValue<String>("SUCode"))
                    .Select(z => z.First())
                    .ToList()
                    ;
                    // LineId comes from the SubLineId of the first plate row matching on
                    // DistNumber and bin, the same way as for referenced plates.
                    foreach (var su in sus)
                    {
                        su.Header.Set("DocEntry", value.Container.Header.GetValue<Int32>("DocEntry"));
                        var lnId = licensePlates.First(
                            suTrans => suTrans.Header.GetValue<string>("DistNumber") == su.Header.GetValue<string>("DistNumber") &&
                            suTrans.Header.GetValue<int>("BinAbsEntry") == su.Header.GetValue<Int32>("BinAbs")
                            ).Header.GetValue<Int32?>("SubLineId");
                        su.Header.Set("LineId", lnId);
                    }
                    #endregion
                    #region license info and active bin locations (SQL Query)
                    // A null warehouse stops here with a ConnectionException. GetActiveLocations
                    // yields a nullable flag, and only a value of true enables bin lookups below.
                    if(whsCode == null)
                        throw new ConnectionException($"{Localizers.L("ErrLicenseInfoException")}");
                    var activeBinLocations = whsCode.GetActiveLocations(conn);
                    #region if findbusinessitem not found then object alist assigned with license info as value.SUComponents is stored
                    // Runs only when no unreferenced plates were found. It adds the item's
                    // batches, using the same optional batch and bin filters, as components.
                    if (sus.Count == 0)
                    {
                        var alist = conn.DIBatches().ByItemCode(itemCode).ByWarehouse(whsCode)
                            .WithFilter(x =>
                                {
                                    if (!string.IsNullOrWhiteSpace(distNumberFilter))
                                        x.ByDistNumber(distNumberFilter);
                                    var news = conn.Locations().ByBinCode(binCodeFilter).FindBusinessItem();
                                    if (news != null)
                                        x.ByBin(news.Header.GetValue<int>("AbsEntry"));
                                })
                            .FindBusinessItems();
                        value.SUComponents.AddRange(
                            alist.Select(batch =>
                            {
                                // With active bin locations, the batch's Location becomes the bin
                                // code found for its AbsEntry in this warehouse. If no bin is
                                // found, Location keeps its previous value.
                                if (activeBinLocations.HasValue && activeBinLocations.Value)
                                {
                                    var Bin = conn.GetBinByLocationInWarehouse(batch.Header.GetValue<int>("AbsEntry"), whsCode);
                                    if (Bin != null)
                                        batch.Header["Location"] = Bin.GetValue<string>("BinCode");
                                }
                                return batch.ToSUCode(batch.Header.GetValue<decimal>("Quantity"));
                            }));
                    }
                    #endregion
                    #endregion
                    #endregion

                    // Serial or batch items get sub lines per component; any other item goes to
                    // the quantity and bin-allocation path in the else branch.
                    if (PurchaseReturnExtensions.IsSerialBatchItem(conn, itemCode, whsCode))
                    {
                        #region for each sucomponents

                        foreach (var suComponent in value.SUComponents)
                        {
                            #region value.SUComponents.First().Container.SubLines = filtered object serial numbers by itemcode and wscode (SQL Query)
                            // A component with both DistNumber and Location equal to "" gets
                            // serial-number sub lines. Any other component, including one where
                            // either value is null, gets batch sub lines for its DistNumber.
                            if (suComponent.Header.GetValue<String>("DistNumber") == "" && suComponent.Header.GetValue<String>("Location") == "")
                            {
                                suComponent.Container.SubLines = conn.DISerialNumbers()
                                    .ByItemCode(itemCode)
                                    .ByWarehouse(whsCode)
                                    .WithFilter(filter =>
                                        {
                                            // The array check on item, DistNumber and bin quantity
                                            // is added when DocRef is "Y", or when neither a
                                            // distNumberFilter nor a real binCodeFilter was sent.
                                            // A binCodeFilter of "-1" counts as none. For example,
                                            // DocRef "N" with distNumberFilter "B1" adds no array
                                            // check.
                                            if (
                                                (
                                                (value.Container.Header.GetValue<String>("DocRef") != "Y")

                                                &&

                                                (
                                                    !(
                                                        !string.IsNullOrWhiteSpace(distNumberFilter)
                                                        || !(string.IsNullOrWhiteSpace(binCodeFilter) || binCodeFilter == "-1")
                                                     )
                                                 )
                                             )
                                                ||
                                                (value.Container.Header.GetValue<String>("DocRef") == "Y")
                                                 )
                                                filter.Array(x => conn.HasQuantityForItemBinCombination(itemCode, x.GetValue<String>("DistNumber"), x.GetValue<Int32>("BinAbs")), true);
                                            // Only serial rows with a quantity above zero are
                                            // kept.
                                            filter.Custom(z => { return z.GetValue<Double>("Quantity") > 0; });
                                            if (!string.IsNullOrWhiteSpace(distNumberFilter))
                                                filter.ByDistNumber(distNumberFilter);
                                            // A blank binCodeFilter and "-1" both mean no bin
                                            // filter. An unknown bin code also adds no filter,
                                            // because its location lookup returns nothing.
                                            if (!(string.IsNullOrWhiteSpace(binCodeFilter) || binCodeFilter == "-1"))
                                            {
                                                var news = conn.Locations().ByBinCode(binCodeFilter).FindBusinessItem();
                                                if (news != null)
                                                    filter.ByBin(news.Header.GetValue<int>("AbsEntry"));
                                            }

                                        }
                                    ).FindBusinessItems()
                                    ;
                            }

                            #endregion
                            #region value.SUComponents.First().Container.SubLines = filtered object batches by itemcode and wscode (SQL Query)
                            else
                            {
                                // Batch sub lines for the component's DistNumber, narrowed to the
                                // chosen bin only when a real bin code was given and found.
                                suComponent.Container.SubLines = conn.DIBatches().ByItemCode(itemCode).ByWarehouse(whsCode).ByDistNumber(suComponent.Header.GetValue<String>("DistNumber")).WithFilter(filter =>
                                {
                                    if (!(string.IsNullOrWhiteSpace(binCodeFilter) || binCodeFilter == "-1"))
                                    {
                                        var news = conn.Locations().ByBinCode(binCodeFilter).FindBusinessItem();
                                        if (news != null)
                                            filter.ByBin(news.Header.GetValue<int>("AbsEntry"));
                                    }


                                }).FindBusinessItems();
                            }
                            #endregion
                            #region filter sub line containers by openQunatity greater than 0
                            // Every candidate line is reset: Quantity 0, OpenQuantity taken from
                            // the component header rather than from the row, Location set to the
                            // bin code or warehouse, and DisplayQty rebuilt as "open/0".
                            suComponent.Container.SubLines = suComponent.Container.SubLines.Select(subLineContainer =>
                            {
                                var openQty = suComponent.Header.GetValue<double>("OpenQuantity");
                                subLineContainer["Quantity"] = 0.0;
                                subLineContainer["OpenQuantity"] = openQty;
                                subLineContainer["Location"] = activeBinLocations.HasValue && activeBinLocations.Value ? conn.BinCode(subLineContainer.GetValue<int>("BinAbs")) : whsCode;
                                subLineContainer["DisplayQty"] = $"{openQty.ToString(CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyNumberFormatInfo)}/0";

                                return subLineContainer;
                            }).Where(x =>
                            {
                                if (x.GetValue<double>("Quantity") != 0 && x.GetValue<double>("OpenQuantity") >= 0)
                                    return false;
                                return true;
                            }).ToList();
                            #endregion
                        }
                        #endregion

                        #region value.SUComponents
                        // The Select adds each component's sub line to the document and returns
                        // it. ToList forces that enumeration, so every line is appended at this
                        // point.
                        var projectedSubLines = (
                                    value.SUComponents
                                    .Select(x => x["Container"]).OfType<SubBusinessItemContainer>().SelectMany(y => y.SubLines)
                                    .Select(subLineContainer =>
                                    {
                                        // Each added line clears the previously highlighted
                                        // document line and takes the highlight itself, so after
                                        // the loop only the last added line is highlighted.
                                        var lastItem = value.Container.SubLines.FindLast(x => x.GetValue<Boolean>("Highlighted"));
                                        if (lastItem != null)
                                            lastItem["Highlighted"] = false;
                                        subLineContainer["Highlighted"] = true;
                                        subLineContainer["UomCode"] = value.UomCode;
                                        subLineContainer["ConvFactor"] = value.UomConvFactor;
                                        subLineContainer["InDB"] = false;
                                        subLineContainer["LineType"] = "item";
                                        subLineContainer["ItemCode"] = itemCode;
                                        value.Container.SubLines.Add(subLineContainer);
                                        return subLineContainer;
                                    }).ToList()
                                );
                        #endregion
                    }
                    else
                    {
                        // The bin flag for this branch comes from the connection, not from the
                        // header's "BinActivat".
                        bool binEnabled = conn.UseBinLocations();
                        // A line still at Quantity 0 gets the smaller of its due and open
                        // quantities. For example, due 8 with open 5 gives 5, and due 0 leaves it
                        // at 0.
                        Action<CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer> choiceProcess = delegate (CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer subLine)
                        {
                            subLine["DueQuantity"] = conn.OpenPurchaseOrderItemQuantity(value.Container.Header.GetValue<string>("VendorRef"), subLine.GetValue<string>("ItemCode"));
                            if (subLine.GetValue<double>("Quantity") == 0)
                                subLine["Quantity"] = Math.Min(subLine.GetValue<double>("DueQuantity"), subLine.GetValue<double>("OpenQuantity"));
                        };
                        foreach (var suComponent in value.SUComponents)
                        {
                            var container = new SubBusinessItemContainer();
                            // The component's stored Container properties are loaded into a fresh
                            // sub container, and its sub lines are appended to the document lines.
                            container.Properties = suComponent["Container"];
                            value.Container.SubLines.AddRange(container.SubLines);
                            foreach (SubBusinessItemContainer ln in new[] { suComponent })
                            {
                                foreach (SubBusinessItemContainer subLine in ln.Container.SubLines)
                                {
                                    var lastItem = value.Container.SubLines.FindLast(x => x.GetValue<Boolean>("Highlighted"));
                                    if (lastItem != null)
                                        lastItem["Highlighted"] = false;
                                    // Same highlight rule as the serial path: each new line takes
                                    // the highlight from the last highlighted document line.
                                    subLine["Highlighted"] = true;
                                    subLine["UomCode"] = value.UomCode;
                                    subLine["ConvFactor"] = value.UomConvFactor;
                                    subLine["InDB"] = false;
                                    subLine["LineType"] = "item";
                                    subLine["QuantityCatchWeight"] = 1.0;
                                    subLine["ItemCode"] = itemCode;
                                    // The location text is captured before choiceProcess runs, so
                                    // the bin allocation below gets it.
                                    var location = subLine["Location"];
                                    choiceProcess(subLine);
                                    // A line whose quantity stays 0 is appended with no bin
                                    // allocation.
                                    if (subLine.GetValue<Double>("Quantity") == 0)
                                        value.Container.SubLines.Add(subLine);
                                    else
                                    {
                                        // Finds the highest LineId that does not exceed this
                                        // line's LineId, or -1 when every document line has a
                                        // higher id. With existing ids 3 and 5 and a line id of 2,
                                        // the result is -1.
                                        var lastLine = value.Container.SubLines.Max((SubBusinessItemContainer x) =>
                                        {
                                            if (x.GetValue<int>("LineId") <= subLine.GetValue<int>("LineId"))
                                                return x.GetValue<int>("LineId");
                                            return -1;
                                        });
                                        // Only in the -1 case is the line appended. It gets LineId
                                        // equal to the current count, and a bin allocation with
                                        // that id, its quantity, bin entry and captured location.
                                        // In the example above, with two lines present, it becomes
                                        // LineId 2.
                                        if (lastLine == -1)
                                        {
                                            lastLine = value.Container.SubLines.Count;
                                            subLine["LineId"] = lastLine;
                                            value.Container.BinAllocations.Add(new SubBusinessItemContainer()
                                            {
                                                ["LineId"] = subLine["LineId"],
                                                ["Quantity"] = subLine["Quantity"],
                                                ["BinAbsEntry"] = subLine["BinAbs"],
                                                ["BinCode"] = location
                                            });
                                            if (binEnabled)
                                                subLine["Location"] = location;
                                            value.Container.SubLines.Add(subLine);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    #region clone value.Container.SubLines and add to new sequence based on QuantityCatchWeight
                    // Lines with quantity 0, or with catch weight 1, pass through unchanged. Any
                    // other line is replaced by clones of catch-weight size, with a smaller last
                    // clone holding the remainder.
                    value.Container.SubLines = value.Container.SubLines.SelectMany(sl =>
                    {
                        double qty = sl.GetValue<double>("Quantity");
                        double catchQty = sl.GetValue<double>("QuantityCatchWeight");
                        if (qty == 0 || catchQty == 1)
                            return new List<SubBusinessItemContainer>() { sl };
                        else
                        {
                            List<SubBusinessItemContainer> newSubLines = new List<SubBusinessItemContainer>();
                            while (qty > 0)
                            {
                                // When less than one full chunk is left, the chunk shrinks to the
                                // remainder. With quantity 10 and catch weight 4, the clones get
                                // 4, 4 and then 2, because 2 % 4 is 2.
                                if ((qty / catchQty) < 1)
                                    catchQty = (qty % catchQty);
                                qty -= catchQty;
                                var newSl = sl.Clone<SubBusinessItemContainer>();
                                newSl.Set("InDB", false);
                                // Each clone reduces, by its own size, every bin allocation that
                                // matches on DistNumber, ItemCode, UoMAbsEntry and ConvFactor.
                                foreach (var binAllocation in value.Container.BinAllocations)
                                {
                                    if (newSl.GetValue<string>("DistNumber") == binAllocation.GetValue<string>("DistNumber") && newSl.GetValue<int>("ItemCode") == binAllocation.GetValue<int>("ItemCode") && newSl.GetValue<int>("UoMAbsEntry") == binAllocation.GetValue<int>("UoMAbsEntry") && newSl.GetValue<int>("ConvFactor") == binAllocation.GetValue<int>("ConvFactor"))
                                        binAllocation.Set("Quantity", binAllocation.GetValue<double>("Quantity") - catchQty);
                                }
                                newSl.Set("Quantity", catchQty);
                                newSubLines.Add(newSl);
                            }
                            return newSubLines;
                        }
                    }).ToList();
                    #endregion


                    #region Remove empty balances
                    // Runs again after splitting, so allocations left empty by the split are
                    // removed.
                    value.Container.DeleteBinAllocationForCurrentItem();
                    #endregion

                    #region gets purchaseorderitem  and sets value if PO
                    var item = conn.Item(itemCode).FindBusinessItem();
                    item.PurchaseOrder = itemCode.GetPurchaseOrderItems(conn);
                    #endregion
                    #region verifies if item has multiple uoms, and puts its value (the list is later converted to JSON)
                    {
                        var uoms = conn.UnitOfMeasurementsForItem(itemCode);
                        if (uoms.Any())
                        {
                            var uomDict = uoms.ToDictionary(x => x.GetValue<int>("UomLineEntry"), x => x);
                            var ids = uoms.Select(x => x.GetValue<int>("BaseUomLine"));
                            var candidates = uomDict.Where(x => ids.Contains(x.Value.GetValue<int>("UomLineEntry"))).ToDictionary(x => x.Key, x => x.Value);
                            item.MultipleUnitsOfMeasurements = candidates;
                        }
                    }
                    #endregion
                }
                finally
                {
                    value.LogicsManagerPeekContainer.CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_DiscardMessagePack();
                }
                return new ResponseData()
                {
                    ErrorCode = 0,
                    ErrorMessages = null,
                    Object = value,
                    JsonObject = "SinglePurchaseReturn"
                };
            }
            );
        }
        
        
        /// <summary>
        /// Places a chosen serial or batch row into the document. It replaces the placeholder line
        /// at position index among lines without DistNumber, or the last line when index is too
        /// large, and deletes the replaced line from the stored document. It then sets quantities
        /// and bin allocations and returns the item.
        /// </summary>
        [Route("STORE/ReturnPO/SerialProcess/{index}/{itemCode}/{whsCode}/{licenseInfo}")]
        public IHttpActionResult Put(Int32 index, String itemCode, String whsCode, String licenseInfo, [FromUri] String distNumber, [FromUri] int BinAbs, [FromBody] CylaLia.WebAPI.Model.BusinessItem.BusinessItem value)
        {
            return TransformToJson(() =>
            {
                ConnectWithContext(Activity.PurchaseReturn, licenseInfo);
                EnsureContainer(value);
                if (value.LogicsManagerPeekContainer == null)
                    throw new BusinessLogicException("ErrInvalidLogicsManager");
                if (!value.LogicsManagerPeekContainer.CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_QueueEmpty())
                    throw new BusinessLogicException("ErrItemIsBeingProcessed");
                value.LogicsManagerPeekContainer.CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_StartMessagePack();
                try
                {
                    var item = conn.Item(itemCode).FindBusinessItem();
                    // The component is chosen by exact DistNumber and BinAbsEntry match with the
                    // query values.
                    var suComp = value.SUComponents.FirstOrDefault(x => x.Header.GetValue<string>("DistNumber") == distNumber && x.Header.GetValue<int>("BinAbsEntry") == BinAbs);

                    // Same bin rule as AddLicPlt: bins on with a BinAbsNum of null or -1 means no
                    // bin was selected.
                    if (value.BinEnabled.HasValue && value.BinEnabled.Value.GetValueOrDefault() && (value.BinAbsNum == null ||
                            value.BinAbsNum == -1))
                        throw new BusinessLogicException(Localizers.L("ErrorMessageBinAbsEntryNotSelected"));

                    #region transfer new rows
                    {
                        #region deletion balance row without quantity
                        // Drops empty allocations for this item and bin before new ones are added.
                        // The item code is turned into an int through ToInt32 with the connection,
                        // for comparison with the stored ItemCode.
                        value.Container.BinAllocations =
                                value.Container.BinAllocations.Where(x => !(x.GetValue<Double>("Quantity") == 0 &&
                                    x.GetValue<Int32>("ItemCode") == itemCode.ToInt32(conn) &&
                                    x.GetValue<Int32>("BinAbsEntry") == BinAbs)
                              ).ToList();

                        var subLineContainers = suComp.Container.SubLines;
                        #region distNumberIsNotNull Add row to balance and set value for every_subLine_orSubLineId
                        // QuantityDone, when present, takes precedence over the row's current
                        // Quantity.
                        var subLine = subLineContainers.Find(_subLine => _subLine.GetValue<string>("DistNumber") == distNumber);
                        subLine["Quantity"] =
                            subLine.GetValue<Double?>("QuantityDone") ?? subLine.GetValue<Double>("Quantity");
                        subLine.Set("InDB", false);
                        subLine["UomCode"] = value.UomCode;
                        subLine["ConvFactor"] = value.Container.Header.GetValue<double?>("ConvFactor");
                        subLine["DistNumber"] = distNumber;
                        subLine["InDB"] = false;
                        subLine["LineDescription"] = item.Header["ItemName"];
                        #region every_subLine_orSubLineId
                        {
                            // Candidates are lines with a null or empty DistNumber, and index
                            // counts among them only. With three such lines and index 1, the
                            // second is replaced. With index 3 or more, the else branch replaces
                            // the last line of the document instead.
                            var candidates = value.Container.SubLines.Where(x => string.IsNullOrEmpty(x.GetValue<string>("DistNumber"))).ToList();
                            if (candidates.Count > index)
                            {
                                var old = candidates[index];
                                // The replaced line is deleted from the stored document by header
                                // DocType and DocEntry and by the old line's LineId, then removed
                                // from the list.
                                this.conn.DeleteLine(value.Container.Header.GetValue<int>("DocType"), value.Container.Header.GetValue<int>("DocEntry"), old.GetValue<int>("LineId"));
                                value.Container.SubLines.Remove(old);
                                #region for_each_subLine
                                // Each component row inherits the old line's LineId and highlight
                                // and is inserted at the current index. The index then moves to
                                // the first remaining line without DistNumber, or to the end of
                                // the list when none is left.
                                foreach (var _subLine in subLineContainers)
                                {
                                    _subLine["LineId"] = old.GetValue<int>("LineId");
                                    _subLine["Highlighted"] = old.GetValue<bool>("Highlighted");
                                    value.Container.SubLines.Insert(index, _subLine);
                                    index = value.Container.SubLines.FindIndex(x => string.IsNullOrEmpty(x.GetValue<string>("DistNumber")));
                                    if (index == -1)
                                        index = value.Container.SubLines.Count;
                                }
                                #endregion
                            }
                            else
                            {
                                // Fallback when index is out of range: the last document line is
                                // deleted from the stored document and replaced, with the
                                // component rows appended after the remaining lines.
                                var old = value.Container.SubLines.LastOrDefault();
                                this.conn.DeleteLine(value.Container.Header.GetValue<int>("DocType"), value.Container.Header.GetValue<int>("DocEntry"), old.GetValue<int>("LineId"));
                                value.Container.SubLines.Remove(old);
                                #region for_each_subLine_backup
                                foreach (var _subLine in subLineContainers)
                                {
                                    _subLine["LineId"] = old.GetValue<int>("LineId");
                                    _subLine["Highlighted"] = old.GetValue<bool>("Highlighted");
                                    value.Container.SubLines.Add(_subLine);
                                }
                                #endregion
                            }
                        }
                        #endregion
                        #endregion
                        #endregion

                        #region Bin Actions
                        value.Container.DeleteBinAllocationForCurrentItem();
                        #region distNumberIsNotNull Add row to balance and set value for every_subLine_orSubLineId
                        // When bins are on and a bin is chosen, a zero-quantity allocation for
                        // this bin and item is reused if one exists. Otherwise one is added with
                        // the bin code, quantity 0 and the row's LineId.
                        if (value.BinEnabled.HasValue && value.BinEnabled.Value.GetValueOrDefault() && value.BinAbsNum.GetValueOrDefault() != -1)
                        {
                            #region Use bin it uses less row data
                            var balanceRow = value.Container.BinAllocations.FirstOrDefault(x => x.GetValue<int>("BinAbsEntry") == BinAbs && 
                                        x.GetValue<int>("ItemCode") == itemCode.ToInt32(conn) &&
                                        x.GetValue<double>("Quantity") == 0
                                    );

                            if (balanceRow == null)
                            {
                                #region Get Bin Code
                                Console.WriteLine($"{itemCode} | BinEnabled: {value.BinEnabled} | value.BinAbs: {BinAbs}");
                                var binAbs = BinAbs;
                                var binCode = conn.BinCode(binAbs);
                                #endregion
                                value.Container.BinAllocations.Add(new SubBusinessItemContainer()
                                {
                                    ["BinAbsEntry"] = BinAbs,
                                    ["BinCode"] = binCode,
                                    ["Quantity"] = .0,
                                    ["LineId"] = subLine.GetValue<int>("LineId"),
                                    ["ItemCode"] = itemCode.ToInt32(conn)
                                });  
                            }
                            #region For each sub Lines
                            // Due quantity comes from open purchase-order quantity; a row still at
                            // 0 takes the smaller of due and open.
                            foreach (var subl in subLineContainers)
                            {
                                subl["DueQuantity"] = conn.OpenPurchaseOrderItemQuantity(value.Container.Header.GetValue<string>("VendorRef"), subl.GetValue<string>("ItemCode"));
                                if (subl.GetValue<double>("Quantity") == 0)
                                    subl["Quantity"] = Math.Min(subl.GetValue<double>("DueQuantity"), subl.GetValue<double>("OpenQuantity"));
                            }
                            #endregion
                            #endregion
                        }
                        else
                        {
                            #region for_each_subLine_alternate
                            // Without bins, each row gets the same quantity rule, loses its
                            // highlight, and gets its own allocation carrying its LineId,
                            // location, quantity and bin entry.
                            foreach (var _subLine in subLineContainers)
                            {
                                _subLine["DueQuantity"] = conn.OpenPurchaseOrderItemQuantity(value.Container.Header.GetValue<string>("VendorRef"), _subLine.GetValue<string>("ItemCode"));
                                if (_subLine.GetValue<double>("Quantity") == 0)
                                    _subLine["Quantity"] = Math.Min(_subLine.GetValue<double>("DueQuantity"), _subLine.GetValue<double>("OpenQuantity"));
                                _subLine["Highlighted"] = false;
                                value.Container.BinAllocations.Add(new SubBusinessItemContainer() {
                                  ["LineId"] = _subLine.GetValue<int>("LineId"),
                                  ["Location"] = _subLine.GetValue<string>("Location"),
                                  ["Quantity"] = _subLine.GetValue<double>("Quantity"),
                                  ["BinAbsEntry"] = _subLine.GetValue<int>("BinAbs")
                                });
                            }
                            #endregion
                        }
                        #endregion
                        #endregion
                    }
                    #endregion

                    #region Convert To JSON
                    {
                        #region suComponent.Container.SubLines value set
                        // The component's sub lines become the document lines carrying this
                        // distNumber, so the response shows the placed rows under the component.
                        suComp.Container.SubLines = value.Container.SubLines.Where(x => x.GetValue<String>("DistNumber")==distNumber).ToList();
                        #endregion
                    }
                    #endregion
                    return new ResponseData()
                    {
                        ErrorCode = 0,
                        ErrorMessages = null,
                        Object = value,
                        JsonObject = "SinglePurchaseReturn"
                    };
                }
                finally
                {
                    // Runs after the return inside the try as well as after any exception, so the
                    // pack is always discarded once started.
                    value.LogicsManagerPeekContainer.CylaLia_WebAPI_Model_BusinessItem_Container_PropertyChanged_DiscardMessagePack();
                }

            });
        }
    }
}
