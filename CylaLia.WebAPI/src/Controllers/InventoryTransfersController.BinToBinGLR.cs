/*
 * Serves further inventory-transfer actions and helpers on the same controller. BinToBinFromItem
 * and BinToBinFromSUNew write the destination bin onto the selected @CT_WMS_OWSP rows and build a
 * transfer; BinToBinFromSUNew repeats the SU flow of BinToBinFromSU with document-unit corrections
 * and returns a stock transfer notification. NewCreateSUFromItemsForInventoryTransferGLR sorts
 * incoming items into lines that reference an existing SU and lines saved as new SUs, then checks
 * bin allocation and fills in required data. CreateSUFromItemsForInventoryTransfer consumes an
 * item list recursively, loading each request by Uid, nesting SUs into containers and saving them.
 * Other members read SU bin allocations, build a unique request name and start an asynchronous
 * transfer check; the transfer-building actions hold Connection.Lock() and turn the exceptions
 * they catch into APIResponseMessage errors.
 */
using CylaLia.Core;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.HttpTools;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        /// <summary>
        /// Returns one of two results. If no referenced existing SU is main, it returns only the
        /// lines of newly saved SUs; otherwise it returns the processed items with a LicensePlate
        /// value attached to each.
        /// </summary>
        private List<SimpleBusinessItem> NewCreateSUFromItemsForInventoryTransferGLR(List<SimpleBusinessItem> items)
        {
            using (Connection.Lock())
            {
                // isMain and movementActionAfterSuSaving are overwritten by each item that reaches
                // their assignment, so their final values come from the last such item.
                bool isMain = false, movementActionAfterSuSaving = false;
                List<SimpleBusinessItem> suLines = new List<SimpleBusinessItem>();
                SUManager suManager = new SUManager(Connection);
                var itemsProcesed = new List<SimpleBusinessItem>();
                // A request with more than one item widens the existing-SU rule below.
                bool isMultipleLineInventoryTransferRequest = items.Count > 1;

                var checkedItems = checkGlr(items);

                var itemsGLR = new List<SimpleBusinessItem>();
                var sus = new List<LicensePlate>();

                //generacja kontenerów magazynowych

                checkedItems.FastForEach(item =>
                {
                    // A Uid containing semicolons keeps only its first part, so "12;34" becomes
                    // "12". The original item is changed before conversion, so incItem receives
                    // the trimmed value.
                    if (item.ContainsKeyValue("Uid") && item["Uid"].ToString().Contains(";"))
                        item["Uid"] = item["Uid"].ToString().Split(';')[0];
                    var incItem = item.ConvertTo<SimpleBusinessItem>();

                    // The header name ActionAtSave is matched without regard to case, but its
                    // value must be exactly "Move".
                    bool movementActionAfterSuSavingForEachItem = incItem.Header.Exists(k => k.Name.EqualsICIC("ActionAtSave")) && incItem.Header["ActionAtSave"] == "Move";
                    var su = suManager.GetSUBySuOrCode(incItem["SUCode"], false);
                    // An existing SU is used when its SU field is nonzero or, in a multi-item
                    // request, when its DataType is not "E". In a single-item request, an SU whose
                    // SU field is 0 falls through to the new-SU branch.
                    if ((su != null) && (Convert.ToInt32(su["SU"]) != 0 || (isMultipleLineInventoryTransferRequest && su["DataType"] != "E")))
                    {
                        //for inventory transfer with su inside
                        //if request item sucode == item su code, then it's quantity is used for inventory transfer, otherwise it will not be copied to transaction
                        incItem["Transaction_GLR"]["SUCode"] = su["PrintableCode"];
                        // isMain comes from the SU's IsMain field and is false when that field is
                        // absent.
                        isMain = su.ContainsKeyValue("IsMain") && Convert.ToBoolean(su["IsMain"]);
                        itemsGLR.Add(incItem);
                        // sus keeps each SU only once, using List.Contains equality, because
                        // sus[0] and the whole list are attached to items later.
                        if (!sus.Contains(su))
                        {
                            sus.Add(su);
                        }
                    }
                    else if (item.ContainsKeyValue("Transaction_GLR") && (item["Transaction_GLR"].ContainsKeyValue("ItemCode")) && (item["Transaction_GLR"]["ItemCode"] == item["ItemCode"]))
                    {
                        //for inventory transfer witouth su inside, requests can be more than one line
                        //incItem is the item witch code is in transaction line from request.
                        //incItem header and data = transaction data

                        incItem["IsMain"] = true;
                        // The new SU is saved as main and made active on save, and its DataType
                        // defaults to "E" only when none is set.
                        incItem["SetActiveOnSave"] = true;
                        if (incItem["DataType"] == null) incItem["DataType"] = "E";
                        // A snapshot of suLines taken before saving, so the count comparison below
                        // can tell whether SaveSU returned any lines.
                        var what = suLines.ToList();
                        // The hard-integration flag for this save comes from this item's own
                        // ActionAtSave value.
                        var lpl = suManager.SaveSU(incItem, false, isHardIntegrationHandle: movementActionAfterSuSavingForEachItem);
                        suLines.AddRange(lpl);
                        // The saved plates are kept on the header so the back-fill step below can
                        // copy the first plate's AbsEntry into the transaction data.
                        incItem.Header["LicensePlate"] = lpl;
                        // Only an item whose save produced lines is recorded as a GLR item and
                        // resets the move flag. The header's Post value is used as a fallback when
                        // ActionAtSave is not "Move".
                        if (suLines.Count != what.Count)
                        {
                            itemsGLR.Add(incItem);
                            movementActionAfterSuSaving = incItem.Header.Exists(k => k.Name.EqualsICIC("ActionAtSave")) && incItem.Header["ActionAtSave"] == "Move";
                            if (!movementActionAfterSuSaving && incItem.Header.Exists(k => k.Name.EqualsICIC("Post")))
                                movementActionAfterSuSaving = Convert.ToBoolean(incItem.Header["Post"]);
                        }
                    }

                    // Every converted item is kept, including one that matched neither branch, and
                    // bin allocation checking and data filling see all of them.
                    itemsProcesed.Add(incItem);
                });

                items = itemsProcesed;
                suManager.CheckForBinAllocationOnSave(Connection, items);

                items = suManager.FillInMissingRequiredData(items);

                //wpisanie generowanych kontenerów magazynowych do tyłu (wymagane dla numberowania?)
                if (suLines.Count > 0)
                {
                    // For each item that created an SU, if the first saved plate's PrintableCode
                    // equals the transaction's SUCode, the transaction's SUAbsEntry is set to that
                    // plate's AbsEntry. Only the first plate is compared.
                    itemsGLR.FastForEach(item =>
                    {
                        if (item.Header.Exists(k => k.Name == "LicensePlate") && ((List<LicensePlate>)item.Header["LicensePlate"])[0].PrintableCode == item["Transaction_GLR"]["SUCode"])
                            item["Transaction_GLR"]["SUAbsEntry"] = ((List<LicensePlate>)item.Header["LicensePlate"])[0].AbsEntry;
                    });
                }

                List<SimpleBusinessItem> result;
                // With no main existing SU, the processed items are not returned, only the new SU
                // lines.
                if (!isMain) // waiting for body
                {
                    result = new List<SimpleBusinessItem>();

                    result.AddRange(suLines);
                    _log.Info("DEL: InventoryTransferController: CreateSUsFromItemsForInventoryTransfer(" + isMain + ", " + items.Count + ")");

                    return result;
                }

                // The Post flag is set on every item at once, based on the flag left by the last
                // item that produced lines.
                if (movementActionAfterSuSaving)
                    items.ForEach(item => item["Post"] = true);

                foreach (var item in items)
                {
                    // Items whose transaction ItemCode equals their own ItemCode copy Quantity
                    // into LineTotalQuantity.
                    if (item.ContainsKeyValue("Transaction_GLR") && (item["Transaction_GLR"].ContainsKeyValue("ItemCode") && item["Transaction_GLR"]["ItemCode"] == item["ItemCode"]))
                    {
                        item["LineTotalQuantity"] = item["Quantity"];
                    }
                    // isMain is set true only in the existing-SU branch, which also guarantees the
                    // SU is in sus, so sus[0] exists here. A single item linked to a non-container
                    // SU gets its own Transaction value with LineID 0; every other case gets the
                    // whole sus list.
                    if (items.Count == 1)
                    {
                        if (!sus[0].IsContainer(Connection))
                        {
                            item["LicensePlate"] = item["Transaction"];
                            item["LicensePlate"]["LineID"] = 0;
                        }
                        else
                            item["LicensePlate"] = sus;
                    }
                    else item["LicensePlate"] = sus;
                }
                _log.Info("DEL: InventoryTransferController: CreateSUsFromItemsForInventoryTransfer");

                return items;

            }
        }
        /// <summary>
        /// Classifies items like the method above, with two differences: an existing SU counts only
        /// when its SU field is nonzero, and an item matching neither branch throws. Its effect
        /// comes from the saves and checks it performs; it returns nothing.
        /// </summary>
        private void NewCreateSUFromItemsForInventoryTransferGLRThroughBinError(List<SimpleBusinessItem> items)
        {
            using (Connection.Lock())
            {
                bool isMain = false, movementActionAfterSuSaving;
                List<SimpleBusinessItem> suLines = new List<SimpleBusinessItem>();
                SUManager suManager = new SUManager(Connection);
                var itemsProcesed = new List<SimpleBusinessItem>();
                bool isMultipleLineInventoryTransferRequest = items.Count > 1;

                var checkedItems = checkGlr(items);

                var itemsGLR = new List<SimpleBusinessItem>();
                var sus = new List<LicensePlate>();

                checkedItems.FastForEach(item =>
                {
                    if (item.ContainsKeyValue("Uid") && item["Uid"].ToString().Contains(";"))
                        item["Uid"] = item["Uid"].ToString().Split(';')[0];
                    var incItem = item.ConvertTo<SimpleBusinessItem>();

                    bool movementActionAfterSuSavingForEachItem = incItem.Header.Exists(k => k.Name.EqualsICIC("ActionAtSave")) && incItem.Header["ActionAtSave"] == "Move";
                    var su = suManager.GetSUBySuOrCode(incItem["SUCode"], false);
                    // There is no multi-item DataType alternative here, unlike the method above.
                    if ((su != null) && Convert.ToInt32(su["SU"]) != 0)
                    { 

                        //for inventory transfer with su inside
                        //if request item sucode == item su code, then it's quantity is used for inventory transfer, otherwise it will not be copied to transaction
                        incItem["Transaction_GLR"]["SUCode"] = su["PrintableCode"];
                        isMain = su.ContainsKeyValue("IsMain") && Convert.ToBoolean(su["IsMain"]);
                        itemsGLR.Add(incItem);
                        if (!sus.Contains(su))
                        {
                            sus.Add(su);
                        }
                    }
                    else if (item.ContainsKeyValue("Transaction_GLR") && (item["Transaction_GLR"].ContainsKeyValue("ItemCode")) && (item["Transaction_GLR"]["ItemCode"] == item["ItemCode"]))
                    {
                        //for inventory transfer witouth su inside, requests can be more than one line
                        //incItem is the item witch code is in transaction line from request.
                        //incItem header and data = transaction data
                        incItem["IsMain"] = true;
                        incItem["SetActiveOnSave"] = true;
                        if (incItem["DataType"] == null) incItem["DataType"] = "E";
                        var what = suLines.ToList();
                        var lpl = suManager.SaveSU(incItem, false, isHardIntegrationHandle: movementActionAfterSuSavingForEachItem);
                        suLines.AddRange(lpl);
                        incItem.Header["LicensePlate"] = lpl;
                        if (suLines.Count != what.Count)
                        {
                            itemsGLR.Add(incItem);
                            movementActionAfterSuSaving = incItem.Header.Exists(k => k.Name.EqualsICIC("ActionAtSave")) && incItem.Header["ActionAtSave"] == "Move";
                            if (!movementActionAfterSuSaving && incItem.Header.Exists(k => k.Name.EqualsICIC("Post")))
                                movementActionAfterSuSaving = Convert.ToBoolean(incItem.Header["Post"]);
                        }
                    }
                    else throw new APIException(1,$"From path: {incItem["SKU"]} {incItem["SUCode"]} {incItem["OIWLBinCode"]} to path: {incItem["Transaction_GLR"]["ItemCode"]} {incItem["Transaction_GLR"]["SUCode"]} {incItem["Transaction_GLR"]["OIWLBinCode"]}. Item code don't match. "){ExceptionType = ExceptionType.WithoutException };


                    itemsProcesed.Add(incItem);
                });

                items = itemsProcesed;
                suManager.CheckForBinAllocationOnSave(Connection, items);

                items = suManager.FillInMissingRequiredData(items);

            }
        }
        /// <summary>
        /// Recursive: each call removes the first item from the caller's list, loads and saves its
        /// SU, calls itself with loop set to true for the rest, and then processes movements. sus
        /// gathers the plates across all levels, and an empty list returns sus unchanged.
        /// </summary>
        private List<LicensePlate> CreateSUFromItemsForInventoryTransfer(SUManager suManager, List<SimpleBusinessItem> items, WMSObjectTypes woType, List<LicensePlate> sus, bool loop = false)
        {
            if (items.Count == 0) return sus;
            var item = items.First();
            // The caller's list is consumed in place, so after a call that does not throw it is
            // empty.
            items.RemoveAt(0);

            /// old wms code 
            var request = (WMSRequest)WMSObjectFactory.CreateWMSObject(woType, Connection);
            // The request is loaded by parsing the item's Uid as an int. A non-numeric Uid or a
            // failed load becomes a BadRequest APIException that names the Uid, and the original
            // exception is not kept.
            LicensePlate su;
            try
            {
                su = (LicensePlate)ConvertWmsObjectToPlain((WMSObject)request.Get(int.Parse(item["Uid"])), false);
            }
            catch (Exception e)
            {
                throw new APIException(1, $"unable to load request with uid {item["Uid"]}") { HttpStatusCode = (int)HTTPStatusCode.BadRequest };
            }           

            // The blocked and SUA-status checks, and setting IsMain on the SU, happen only in the
            // top-level call for the first item; recursive calls skip them.
            if (!loop)
            {
                SUManager.CheckIfSUBlocked(su);
                SUManager.CheckIfSUOfProperStatus(su, SUStatus.SUA);
            }

            suManager.AddSUToOpenSUsList(su);

            // The fill works on a clone of the item, cast to LicensePlate, and uses the item's bin
            // code.
            var suItems = suManager.FillSimpleSU((LicensePlate)item.Clone(), item["OIWLBinCode"]);
            item["IsMain"] = true;
            item["Post"] = true;
            item["SetActiveOnSave"] = false;
            // The loaded SU, not the item, is marked active on save, and its DataType defaults to
            // "E" when missing.
            su["SetActiveOnSave"] = true;
            if (!loop) su["IsMain"] = true;
            if (su["DataType"] == null) su["DataType"] = "E";
            try
            {
                List<SimpleBusinessItem> susItems = new List<SimpleBusinessItem>();
                List<SimpleBusinessItem> subsList;
                // When plates were already collected, sub-SUs are built by closed status and
                // attached to containers; otherwise they come from GetSubSUs.
                if (sus.Count > 0)
                {
                    var isContainer = su.IsContainer(Connection);
                    subsList = suManager.AddSubSUsByClosedStatus(su, susItems, isContainer);

                    // For each container in sus, SUParentAbsID is set and the sub-SUs are
                    // attached. With several containers, the last container's AbsEntry is the
                    // value left on the SU.
                    foreach (var containerSU in sus.Where(s => s.IsContainer(Connection)))
                    {
                        su["SUParentAbsID"] = containerSU.AbsEntry;
                        __internal_AddsubSUSToContainer(su, subsList, su["ContainerASNCode"], su["ContainerASNDocEntry"], su["ContainerASNLineNumber"], isContainer);
                    }
                    suManager.AddSUToOpenSUsList(su);
                    // Scans packing data up to the first entry that is either the Container marker
                    // or belongs to a parent. A Container entry is only cleared; a BelongsTo entry
                    // becomes the parent, gets the sub-SUs and is cleared. Entries after it are
                    // not touched.
                    foreach (var paData in suManager.CurrentPackingData)
                    {
                        if (paData.DataEnglish == CylaLia.Base.Localization.English.Container)
                        {
                            paData.DataEnglish = string.Empty;
                            break;
                        }
                        else if (paData.BelongsTo != 0)
                        {
                            su["SUParentAbsID"] = paData.BelongsTo;
                            __internal_AddsubSUSToContainer(su, subsList, su["ContainerASNCode"], su["ContainerASNDocEntry"], su["ContainerASNLineNumber"], isContainer);
                            paData.DataEnglish = string.Empty;
                            break;
                        }
                    }

                    _log.Info("DEL: InventoryTransferController: CreateSUsFromItemsForInventoryTransfer.CreateSUFromItemsForInventoryTransfer");
                }
                else
                    subsList = suManager.GetSubSUs(su, susItems);

                // Sub-SU lines are sorted and the summary cache is updated before the transfer
                // service data is built and the SU is saved.
                suManager.SortSUItemsAndUpdateSummaryDataCache(subsList, su);
                CreateSbo_ServiceInventoryTransfer(su, subsList);
                var lpl = suManager.SaveSU(su, subsList);
                sus.AddRange(lpl);
                // If sus holds a container and the SU is not header data, every sub-SU line gets a
                // container's AbsEntry, and with several containers the last one wins.
                if (sus.Any(s => s.IsContainer(Connection) && !su["IsHeaderData"]))
                {
                    sus.FastForEach(cs =>
                    {
                        if (!SUManager.IsContainer(cs)) return;
                        foreach (var suLine in subsList) suLine["SUAbsEntry"] = cs.AbsEntry;
                    });
                }
                else
                {
                    // A saved plate is accepted as scanned when its PrintableCode equals the
                    // item's SUCode, when SUCode is null, or when it equals the database server
                    // string. Only plates not already in sus are added.
                    if ((lpl[0].PrintableCode == (string)item["SUCode"] || (string)item["SUCode"] == null || ((WMSConnection)Connection).Connection.Database.Server == lpl[0].PrintableCode))
                        sus.AddRange(lpl.Where(p => !sus.Contains(p)).ToList());
                    else
                    {
                        // A different code with the same SKU is accepted: the scanned code is
                        // stored in CustomData under ScannedSu and the first plate is added
                        // without a duplicate check.
                        if (lpl[0].SKU == item["SKU"])
                        {
                            lpl[0].CustomData["ScannedSu"] = item["SUCode"];
                            sus.Add(lpl[0]);
                        }
                        else
                        {
                            _log.Info("InventoryTransfersController - HandleScanIgnored. " + lpl[0].PrintableCode + " | " + lpl[0].SKU + " | " + item["SKU"]);
                            // A different SKU looks up the SU's item code for the message and
                            // throws; the catch below then rewraps this error as BadRequest.
                            var itemCode = Connection.GetValueOrDefault_String(QueryTools.Select_ItemCodeByItemSKU(Connection, su["SKU"]));
                            throw new APIException(1,$"The container {item["SUCode"]} has a different item {itemCode} than the document request item {item["ItemCode"]}.");
                        }
                    }
                }

                su["CustomData"] = null;
            }
            catch (Exception e)
            {
                // Every failure in this block, including an APIException thrown above, is rethrown
                // as a BadRequest APIException that keeps only the message.
                throw new APIException(1, e.Message) { HttpStatusCode = (int)HTTPStatusCode.BadRequest };
            }
            // The recursion starts after the current item is saved, so items are saved in list
            // order and the recursion depth equals the item count.
            sus = CreateSUFromItemsForInventoryTransfer(suManager, items, woType, sus, true);
            // This loop runs again at every recursion level over all plates collected so far.
            // Removing the Movements header the first time makes later levels skip that plate.
            sus.FastForEach(lpl =>
            {
                if (!SUManager.ContainsHeader(lpl.Header, "Movements"))
                    return;

                var movements = (List<SubBusinessItemContainer>)lpl.Header["Movements"];
                var fastObject = InventoryEntryContainerGenerator.CreateFastObject(lpl.AbsEntry, movements, lpl.PrintableCode);

                SubBusinessItemContainer subSuContainer = lpl;

                lpl.Header.RemoveAll(hbp => hbp.Name.EqualsICIC("Movements"));
                // The SubSUDetail line matching the fast object's WMSLineNum is removed before the
                // service data is created, then recalculated from its SULineQty when one was
                // found.
                var line = lpl.SubSUDetail.FindAll(k => k.Header.GetValue<int>("WMSLineNum") == fastObject.WMSLineNum).FirstOrDefault();
                lpl.SubSUDetail.Remove(line);
                CreateSbo_ServiceInventoryTransfer(fastObject, subSuContainer);
                if (line != null)
                    line = suManager.AddCalculatedProperties(line, subSuContainer, Convert.ToDouble(line.Header.GetValue<double>("SULineQty")));

                lpl["CustomData"] = null;
            });
            return sus;
        }
        /// <summary>
        /// Returns an empty string when the query gives null or empty. Otherwise it removes every
        /// copy of the constant prefix and prepends it once, so "X" and prefix+"X" both become
        /// prefix+"X".
        /// </summary>
        public static string GetUniqueRequestName(WMSConnection connection, int docEntry)
        {
            const string denullifyString = "a" + "\uFEFF";
            var returnValue = connection.GetValueOrDefault_String(
            QueryTools.Select_UniqueRequestName(connection, docEntry));
            if (string.IsNullOrEmpty(returnValue)) return string.Empty;
            // string.Replace with a null new value deletes each occurrence of the prefix.
            returnValue = returnValue.Replace(denullifyString, null);
            return denullifyString + returnValue;
        }

        /// <summary>
        /// ToBin is optional in the route, but its default of 0 is rejected as an unselected bin.
        /// </summary>
        [HttpGet]
        [Route("inventoryTransfers/BinToBinFromItem/{ToBin?}")]
        public APIResponseMessage BinToBinFromItem(int toBin = 0)
        {
            using (Connection.Lock())
            {
                int result = 0;
                List<SimpleBusinessItem> message;

                try
                {
                    if (toBin == 0)
                        throw new InvalidBinScanningException("Destination Bin not selected");
                    if (Connection.Connection.Database.ServerType == SAPDBServerType.dst_HANADB)
                        Connection.Connection.Database.ExecuteNonQuery($@"UPDATE ""@CT_WMS_OWSP"" SET ""U_CT_WMS_ToBinAbsEntry"" = { toBin } WHERE ""U_CT_WMS_Selected"" = 'S'");
                    else
                        Connection.Connection.Database.ExecuteNonQuery($@"UPDATE ""@CT_WMS_OWSP"" SET ""U_CT_WMS_ToBinAbsEntry"" = { toBin } WHERE ""U_CT_WMS_Selected"" = 'S'");
                    // The lines come from CreateBinToBinInventoryTransferFromItem. result stays 0
                    // here, so an action that throws nothing always answers OK with those lines.
                    message = CreateBinToBinInventoryTransferFromItem(toBin);

                    return new APIResponseMessage(result == 0 ? HTTPStatusCode.OK : HTTPStatusCode.BadRequest, message, result == 0 ? "" : "Error: EcpCode2 in U_ErrM of IRs: " + result);
                }
                catch (APIException ex)
                {
                    var response = new APIResponseMessage(ex.Message, true, ex.HttpStatusCode, ex, ((WMSConnection)this.Connection).Company);
                    return response;
                }
                catch(ProcessForceException ex)
                {
                    return new APIResponseMessage(ex.Message, true, ex.HttpStatusCode ?? (int)HTTPStatusCode.BadRequest, ex, ((WMSConnection)this.Connection).Company);
                }
            }
        }

       
        /// <summary>
        /// Starts the asynchronous transfer function to get a task GUID, resets the session table
        /// and records the request ID and session UID, then runs the check on a worker task. It
        /// returns true only when the check returns 0.
        /// </summary>
        private bool ExecRes()
        {
            try

            {
                int oneRes = 0;
                string taskGUID = InventoryTransfers_Straight.InventoryTransferGLRAsynch_Functions.LaunchInventoryTransferGLRAsynch_Function();
                #region Sup Tables
                // The session table is emptied first, so it holds only this run's row.
                BaseTable.DeleteData(Connection, T_CT_SessionDB.TableName);
                SessionDB sessionDb = new SessionDB(Connection);
                sessionDb.setRequest(CylaLia.Base.Request.GetRequestID(Connection));
                sessionDb.setSessionUID(taskGUID);

                #endregion
                BaseInventoryTransferClass ibt = new BaseInventoryTransferClass { CylaLia_WMS_InventoryMoveType = InventoryMoveTypes.InventoryTransfer, CylaLia_WMS_InventoryItems = WMSObjectTypes.SerialAndBatch };

                // .Result blocks the calling thread until the check finishes while the caller
                // still holds the connection lock. A failure inside the task surfaces as an
                // AggregateException.
                oneRes = oneRes + (int)Task.Factory.StartNew(ibt.InogenerateMode_Thread_Function_Chek).Result;
                return oneRes == 0 ? true : false;

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Takes no lock and catches nothing: a non-numeric absEntry makes Convert.ToInt32 throw
        /// FormatException out of the action.
        /// </summary>
        [HttpGet]
        [Route("inventoryTransfers/getStockTransferTransactionNotification/{absEntry}")]
        public APIResponseMessage GetStockTransferTransactionNotification(string absEntry)
        {
            string result = GetTransactionNotificationStockTransfer(Convert.ToInt32(absEntry));
            return new APIResponseMessage(result);
        }


        [HttpGet]
        [Route("inventoryTransfers/BinToBinFromSU/{toBinAbs}")]
        public APIResponseMessage BinToBinFromSUNew(int toBinAbs = 0)
        {
            using (Connection.Lock())
            {
                int result = 0;

                try
                {
                    // A missing bin throws ArgumentException, which the generic catch below
                    // answers with status 500.
                    if (toBinAbs == 0)
                        throw new ArgumentException("Destination Bin not selected");
                    if (Connection.Connection.Database.ServerType == SAPDBServerType.dst_HANADB)
                        Connection.Connection.Database.ExecuteNonQuery($@"UPDATE ""@CT_WMS_OWSP"" SET ""U_CT_WMS_ToBinAbsEntry"" = {toBinAbs} WHERE ""U_CT_WMS_Selected"" = 'S'");
                    else
                        Connection.Connection.Database.ExecuteNonQuery($@"UPDATE ""@CT_WMS_OWSP"" SET ""U_CT_WMS_ToBinAbsEntry"" = {toBinAbs} WHERE ""U_CT_WMS_Selected"" = 'S'");

                    var parsedSelToBin = GetSelectedTransferToBinItemRecord();

                    var selToBinFromSorted = ValidateToBin_SelectedToSuGroup(parsedSelToBin);

                    var suTools = SUTools.GetManager();

                    foreach (var singleDocument in selToBinFromSorted)
                    {
                        // True only when every line-group key of this item, which is a WMSLineNum,
                        // equals toBinAbs. The value is passed to GetDetachedAndDecomposedSUs.
                        bool toBinFullSUTransfer = singleDocument.Value.All(k => Convert.ToInt32(k.Key) == toBinAbs);
                        List<SimpleBusinessItem> irLines = new List<SimpleBusinessItem>();

                        foreach (var account in singleDocument.Value)
                        {
                            LicensePlate su = account.Select(selToBin => (LicensePlate)selToBin).ToList().FirstOrDefault();

                            // A null conversion result stops the whole request with
                            // ArgumentException, answered as status 500.
                            if (su == null) throw new ArgumentException("unable to find su");
                            suTools.CheckSUForDocumentInventoryTransfer(singleDocument.Key, su);

                            //for detached SUS do not save detached suses in sap--> from inventory universal save or sap validations,it is interpreted as transfer lines doesn't sum to su line!!
                            DocumentsTools.ChangeWmsLineNumToSU(su);
                            // The unit change uses the item code, and the SU quantity is then
                            // corrected by the document unit. Line numbers are converted first, so
                            // both steps work on SU line numbers.
                            DocumentsTools.ChangeUomCodeToInventoryAndProperDecimalPlace(singleDocument.Key, su, false);
                            DocumentsTools.CorrectSUQtyByDocumentUoM(su);
                            // Here a new SUManager is created for each SU rather than for each
                            // item.
                            SUManager suManager = new SUManager(Connection);
                            if (!(bool)su["IsMain"])
                            {
                                var detachedAndDecomposedSus = SUDecompose.Manager.GetDetachedAndDecomposedSUs(su, toBinFullSUTransfer);
                                // The decomposed path is chosen from the su list's count and then
                                // updates both the decomposed and the detached lists.
                                bool isDecomposed = detachedAndDecomposedSus.su.LicensePlates.Count > 0;
                                if (isDecomposed)
                                {
                                    //set target bins forr decomposed and detached:
                                    detachedAndDecomposedSus.susDecomposed.LicensePlates.ForEach(lpl =>
                                    {
                                        DocumentsTools.ChangeWmsLineNumToSU(lpl);
                                        DocumentsTools.ChangeUomCodeToInventoryAndProperDecimalPlace(singleDocument.Key, lpl, false);
                                        DocumentsTools.CorrectSUQtyByDocumentUoM(lpl);
                                    });
                                    detachedAndDecomposedSus.susDetached.LicensePlates.ForEach(lpl =>
                                    {
                                        DocumentsTools.ChangeWmsLineNumToSU(lpl);
                                        DocumentsTools.ChangeUomCodeToInventoryAndProperDecimalPlace(singleDocument.Key, lpl, false);
                                        DocumentsTools.CorrectSUQtyByDocumentUoM(lpl);
                                    });

                                    //transfer
                                    SUDecompose.Manager.SaveSUDecomposedAndCloseWhenEmpty(suManager, irLines, su["SUCode"].ToString(), detachedAndDecomposedSus);
                                }
                                else
                                {
                                    //transfer
                                    irLines.AddRange(suManager.SaveSU(su, false, false, true));
                                }
                            }
                            else
                            {
                                //keeping old functionality for what could be in future made more with scanners. ActionAtTransactionEnd as changin default could have different results
                                if (su != null && su.Header.Exists(k => k.Name.EqualsICIC("ActionAtTransactionEnd")) && su.Header["ActionAtTransactionEnd"] == "AddSU")
                                    irLines.AddRange(suManager.TransferSU(su, su["ToWhsCode"], su["ToBinAbs"], su["ToBinCode"]));
                                // As in BinToBinFromSU, the zero test covers all lines collected
                                // for this item, and in this action the test runs only for main
                                // SUs.
                                if (irLines.Sum(k => k.Header.GetValue<double>("SULineQty")) == 0)
                                    suManager.CloseSU(su, true);//close all regardless of actionAtTransaction
                            }

                            result = Connection.Company.GetLastErrorCode();
                        }
                    };

                    BaseInventoryTransferClass ibt = new BaseInventoryTransferClass
                    {
                        CylaLia_WMS_InventoryMoveType = InventoryMoveTypes.InventoryTransfer,
                        CylaLia_WMS_InventoryItems = WMSObjectTypes.SerialAndBatch
                    };

                    ibt.InogenerateMode_InventoryTransferBase(Connection, InventoryMoveTypes.InventoryTransfer);
                    result = Connection.Company.GetLastErrorCode();
                    string notification="";
                    // A notification is fetched only when generation produced a positive AbsEntry;
                    // otherwise the body is an empty string.
                    if (ibt.AbsEntry > 0)
                        notification = GetTransactionNotificationStockTransfer(ibt.AbsEntry);
                    // On failure the message includes the last error code.
                    return new APIResponseMessage(result == 0 ? HTTPStatusCode.OK : HTTPStatusCode.BadRequest, notification, result == 0 ? "" : "Error: EcpCode2 in U_ErrM of IRs: " + result);
                }
                catch (ExceptionDuringSave ex)
                {
                    var response = new APIResponseMessage(ex.Message, true, ex.HttpStatusCode, ex, ((WMSConnection)this.Connection).Company);
                    return response;
                }
                catch (APIException ex)
                {
                    var response = new APIResponseMessage(ex.Message, true, ex.HttpStatusCode, ex, ((WMSConnection)this.Connection).Company);
                    return response;
                }
                catch (ProcessForceException ex)
                {
                    return new APIResponseMessage(ex.Message, true, ex.HttpStatusCode ?? (int)HTTPStatusCode.BadRequest, ex, ((BaseController)this).Connection.Company);
                }
                catch (Exception ex)
                {
                    // The literal 500 is the InternalServerError status used by the other actions.
                    var response = new APIResponseMessage(ex.Message, true, 500, ex, ((BaseController)this).Connection.Company);
                    return response;
                }
            }
        }
        private List<SUAllocatedQty> LoadAllocatedByBinSu(int SUEntry, int WMSLineNum)
        {
            var retVal = new List<SUAllocatedQty>();

            try
            {
                var su = SUTools.GetManager().GetSULine(Connection, SUEntry, WMSLineNum, false);
                var su_econtainer =
                SUTools.GetManager().GetSULine(Connection, SUEntry, 0, false);
                if (LicensePlateExtensions.IsContainer(Connection, su))
                    su = su_econtainer;

                if (LicensePlateExtensions.IsContainer(Connection, su))
                {
                    var pallet = su_econtainer;
                    var SUPalletBins = Connection.GetRecordset(SUBin.GetSULinesForAbsEntryFromPallet(Connection, pallet));
                    while (SUPalletBins.EoF != true)
                    {
                        // Only rows whose AbsEntry equals WMSLineNum are collected, and a negative
                        // WMSLineNum collects none.
                        if (WMSLineNum >= 0 && (int)SUPalletBins.Fields.Item("AbsEntry").Value == WMSLineNum)
                        {
                            var singleAlloc = new SUAllocatedQty();
                            singleAlloc.WhsCode = ((string)SUPalletBins.Fields.Item("WhsCode").Value);
                            singleAlloc.BinCode = ((string)SUPalletBins.Fields.Item("BinCode").Value);
                            singleAlloc.AllocatedQty = ((Double)SUPalletBins.Fields.Item("Qty").Value);
                            retVal.Add(singleAlloc);
                        }

                        SUPalletBins.MoveNext();
                    }

                }
                else
                {
                    var SUPalletBins = Connection.GetValue(ProcessForce.API.Items.Fields.Bins.BinAllocation.Select_LinesFromProductionStandardWarehouseBinBySU(Connection, SUEntry, WMSLineNum));

                    // When the query returns nothing, the list stays empty.
                    if (SUPalletBins != null)
                    {
                        var singleAlloc = new SUAllocatedQty();
                        singleAlloc.WhsCode = ((string)SUPalletBins.Fields.Item("WhsCode").Value);
                        singleAlloc.BinCode = ((string)SUPalletBins.Fields.Item("BinCode").Value);

                        // The quantity is rounded through decimal to the row's DecimalPlaces, so
                        // 2.0004 at 3 places is stored as 2.000.
                        decimal qty = Convert.ToDecimal(((Double)SUPalletBins.Fields.Item("Qty").Value));
                        qty = Round.RoundToDecimalPlaces(qty, Convert.ToInt32(((int)SUPalletBins.Fields.Item("DecimalPlaces").Value)));
                        singleAlloc.AllocatedQty = Convert.ToDouble(qty);

                        retVal.Add(singleAlloc);

                    }

                }
            }
            catch (ExceptionDuringSave)
            {

            }
            catch (Exception ex)
            {
                // ExceptionDuringSave and errors whose message contains "Error retrieving SUBin"
                // end the lookup with whatever was collected. Any other exception is rethrown to
                // the caller.
                if (!ex.Message.Contains("Error retrieving SUBin"))
                    throw;
            }

            return retVal;
        }
        
        /// <summary>
        /// WMSLineNum defaults to 0 when omitted from the route.
        /// </summary>
        [HttpGet]
        [Route("InventoryTransfers/{SUEntry}/{WMSLineNum}")]
        public APIResponseMessage GetAllocatedByBinSu(int SUEntry, int WMSLineNum = 0)
        {
            var result = LoadAllocatedByBinSu(SUEntry, WMSLineNum);
            return new APIResponseMessage(result);
        }

        private List<object> getLPNumbersFromItem()
        {
            return new List<object>();
        }

        [HttpGet]
        [Route("wmsinventorytransfer/CreateBinToBinInventoryTransferGLRAsynch")]
        public APIResponseMessage CreateBinToBinInventoryTransferGLRAsynch()
        {
            // result is set from ExecRes, so the answer is BadRequest when the check fails.
            using (Connection.Lock())
            {
                var result = 0;
                try
                {
                    // Exceptions from ExecRes reach the catches below. An AggregateException from
                    // the worker task falls into the generic catch and is answered with
                    // InternalServerError.
                    if (!ExecRes()) result = 1;
                    
                    // The body is the boolean true, and the outcome is carried by the status code
                    // alone.
                    return new APIResponseMessage(result == 0 ? HTTPStatusCode.OK : HTTPStatusCode.BadRequest, true);
                }
                catch (ExceptionDuringSave ex)
                {
                    var response = new APIResponseMessage(ex.Message, true, ex.HttpStatusCode, ex, ((WMSConnection)this.Connection).Company);
                    return response;
                }
                catch (APIException ex)
                {
                    var response = new APIResponseMessage(ex.Message, true, ex.HttpStatusCode, ex, ((WMSConnection)this.Connection).Company);
                    return response;
                }
                catch (ProcessForceException ex)
                {
                    return new APIResponseMessage(ex.Message, true, ex.HttpStatusCode ?? (int)HTTPStatusCode.BadRequest, ex, ((WMSConnection)this.Connection).Company);
                }
                catch (Exception ex)
                {
                    var response = new APIResponseMessage(ex.Message, true, (int)HTTPStatusCode.InternalServerError, ex, ((WMSConnection)this.Connection).Company);
                    return response;
                }
            }
        }
    }
}
