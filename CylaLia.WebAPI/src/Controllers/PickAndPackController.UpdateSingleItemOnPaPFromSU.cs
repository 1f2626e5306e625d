/*
 * Packs the items of one storage unit (SU) into a pick list as a single POST action, all inside
 * one database transaction. The request is validated first, SAP save commands are switched off and
 * an app-wide lock is taken. Then each selected sub-line under the request's first child becomes
 * one PickAndPackDelta, checked against ordered, picked and released quantities. Finally the SU is
 * added or renamed, a picker is created, and the update service applies the deltas before commit.
 * Any exception unlocks, turns save commands back on, rolls back and returns an error response
 * instead of throwing.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Services.PickAndPack;
using CylaLia.WMS.API.Services.SUAction;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using static CylaLia.WebAPI.Tools.Extensions.ItemsExtensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Rejects a request when VerifyAllRequestParameters finds the UpdateSingleItemOnPaPFromSU
        /// keyword in any request parameter.
        /// </summary>
        [HttpPost]
        [NonActionKeyWordsValidator("UpdateSingleItemOnPaPFromSU", VerifyAllRequestParameters = true)]
        public HttpResponseMessage UpdateSingleItemOnPaPFromSU(PickAndPackFromSuRequest request)
        {
            // The manager is fetched per database user before the try block so the catch block can
            // release the lock through it.
            ConnectionManager _cm = ConnectionManager.GetManager(_conn.DatabaseProperties.UserName);
            try
            {
                // The translator may not resolve, so the null-request message falls back to the
                // untranslated key.
                CylaLia.Core.WebAPI.Services.Interfaces.IoCContainer.TryResolve(out CylaLia.Core2.Resources.ITranslator translator);

                if (request == null)
                    throw new WMSWebAPIException(translator != null
                    ? translator.Translate("InvalidRequest") : "InvalidRequest", request);

                // The validator hands back a ready-made exception, which is rethrown so the catch
                // block turns it into an error response.
                if (!ValidateInputParametersDETAIL(request, out WMSWebAPIException exception))
                {
                    throw exception;
                }

                // Fills default current values from the connection before any property of the
                // request is read.
                request.ApplyDefaultCurrentValues(_conn);

                BusinessItem parent = request.RequestParameter;

                #region Validation

                // Everything below reads Childs[0], so the first child must exist and carry a
                // non-empty SU code.
                if (parent == null
                   || parent.Childs == null
                   || parent.Childs.Count == 0
                   || parent.Childs[0][PickAndPackManager.SuCode] == null
                   || (string)parent.Childs[0][PickAndPackManager.SuCode] == string.Empty)
                    throw new CylaLia.WebAPI.Exceptions.WMSWebAPIException(CylaLia.Core2.Resources.Translator.Manager.Translate("InvalidParameters"), request.RequestParameter);

                // Pick lists whose entry resolves to a service business partner type are rejected
                // before any lock is taken.
                if (new PickListManager(_conn, _config).GetTypeForEntry((int)parent[PickListManager.PickListAbsEntry]) == BpType.Service)
                    throw new CylaLia.WebAPI.Exceptions.WMSWebAPIException(CylaLia.Core2.Resources.Translator.Manager.Translate("CannotUpdatefromSu"));
                #endregion

                // Stores the validated parent in the controller's clsParent field before any SAP
                // state is changed.
                clsParent = parent;
                // Save commands stay off until commit or the catch block turns them back on, so
                // both exits restore them.
                CylaLia.Tools.Other.CylaliaHelper.SwitchSaveCommandStateInSap(conn: _conn.Connection.SBODiCompany, false);
                // If the lock cannot be taken within the given timeout, the thrown Exception still
                // goes through the catch, which calls unlock and rolls back.
                if (!CylaLia.WebAPI.Tools.SystemLocker.TryLockByCurrentApp(_cm, 3000)) throw new Exception("Deadlock");

                var isSscc = request.RequestParameter.Childs[0][PickAndPackManager.IsSSCC];
                var sscc = (string)request.RequestParameter.Childs[0][PickAndPackManager.Sscc];
                var suCode = (string)request.RequestParameter.Childs[0][PickAndPackManager.SuCode];
                var rootSu = request.RequestParameter.Childs[0][PickAndPackManager.RootSu];

                // The configuration decides whether the SU is added or renamed. The choice is
                // written onto the child and read back, so later steps and the update see the same
                // value.
                if (_config.AddSUAfterWhenOrderDocument)
                    request.RequestParameter.Childs[0]["ActionAtTransactionEnd"] = "AddSU";
                else
                    request.RequestParameter.Childs[0]["ActionAtTransactionEnd"] = "RenameSU";
                string actionAtTransactionEnd = (string)request.RequestParameter.Childs[0]["ActionAtTransactionEnd"];

                // A request flagged as SSCC must carry a code that passes the SSCC label check; a
                // missing flag skips this test.
                if (isSscc != null && (bool)isSscc && !ScannedCode.IsSsccLabel((string)sscc))
                {
                    throw new CylaLia.WebAPI.Exceptions.WMSWebAPIException(CylaLia.Core2.Resources.Translator.Manager.Translate("INVALIDFORMAT"));
                }

                // Looks up whether the SU code from the request already exists, before suCode may
                // be replaced by the SSCC below. The result is passed as newSu to the SU and
                // picker calls.
                Boolean newSu = new SUManager(_conn).SUExists(suCode);

                // For SSCC requests the SSCC becomes the working SU code and the SU code from the
                // request becomes rootSu; otherwise rootSu is cleared to an empty string.
                if (isSscc != null && (bool)isSscc)
                {
                    suCode = (string)sscc;
                    rootSu = request.RequestParameter.Childs[0][PickAndPackManager.SuCode];
                }
                else rootSu = string.Empty;

                // Totals the quantities of the items under the first child, matching the Qty and
                // Quantity property names with EqualsICIC.
                double totalQuantity = parent.Childs[0].ChildsSum(CylaLia.Base.Extensions.StringExtensions.EqualsICIC, 1, "Qty", "Quantity");
                // The declared Quantity is compared only when it is stored as a double or an int;
                // any other type skips the check. Example: Quantity 10 with item quantities 6 and
                // 5 gives 11, so the request fails.
                if ((request.RequestParameter.Childs[0]["Quantity"] is double && (Convert.ToDouble(request.RequestParameter.Childs[0]["Quantity"])) < totalQuantity) || (request.RequestParameter.Childs[0]["Quantity"] is int && (Convert.ToInt32(request.RequestParameter.Childs[0]["Quantity"])) < totalQuantity))
                    throw new CylaLia.WebAPI.Exceptions.WMSWebAPIException(CylaLia.Core2.Resources.Translator.Manager.Translate("PackedQtyLessThenSum"));

                CylaLia.WMS.API.Services.PickAndPack.Update updateService = new CylaLia.WMS.API.Services.PickAndPack.Update(_conn.Connection.SBODiCompany);
                int pickAbsEntry = (int)parent.Childs[0]["PickAbsEntry"];
                // Starts the update info with the bin lines of the pick list read from the first
                // child's PickAbsEntry.
                UpdateInfo updateInfo = new UpdateInfo()
                {
                    Pkl2Lines = PickAndPackManager.LoadBinLinesInfo(_conn, pickAbsEntry)
                };

                var distinctPickListLinesInfo = CylaLia.WebAPI.Tools.PickAndPackManager.LoadPickListLinesInfo(_conn, pickAbsEntry);
                var pickAndPackDeltaCollection = new List<CylaLia.WMS.API.Services.PickAndPack.PickAndPackDelta>();
                // Unlike rootSu above, this is the RootSu value exactly as the request sent it,
                // and it goes into every delta.
                var rootSU = (string)parent.Childs[0][PickAndPackManager.RootSu];
                // Answers per warehouse whether bins are enabled, and is reused for each warehouse
                // check in the loop below.
                var binEnabledCached = new CylaLia.WebAPI.Tools.Manager.BinManager.BinEnabledPerWhsCached();

                // The SU's warehouse, bin, WMS line and Pkl2 line come from the first child and
                // apply to every item packed in this call.
                string suWhsCode = (string)parent.Childs[0]["WhsCode"];
                int suBinAbs = (int)parent.Childs[0]["BinAbs"];
                var binEnabled = parent.Childs[0]["BinEnabled"];
                bool suWhsBinEnabled = binEnabledCached.BinEnabled(_conn, suWhsCode);
                int wmsLineNumForSingleItem = (int)parent.Childs[0]["WMSLineNum"];
                int pkl2LineNum = (int)parent.Childs[0]["Pkl2LinNum"];
                bool salesUomFromBaseDocConfigValue = _config.UseSalesUoMFromBaseDocument;
                // Collects the last matching or quantity error. A return inside the loops below
                // skips only the current sub-line, so later sub-lines still run and may overwrite
                // it.
                string errorMsg = string.Empty;

                // Each item under the SU is handled in turn. Sub-lines without a SelectedQty
                // property get their Quantity as the selection, so a plain request packs
                // everything listed.
                parent.Childs[0].Childs.ForEach(child =>
                {
                    //Set Selected Qty to Qty if no SelectedQty property
                    var test = child.SubLines.Where(lpl => !(lpl.Properties.Exists(e => e.Name.EqualsICIC("SelectedQty")))).ToList();
                    test.ForEach(k => k["SelectedQty"] = k["Quantity"]);

                    // Sub-lines with zero selected quantity are skipped. Every other sub-line
                    // yields at most one delta.
                    child.SubLines.Where(q => q["SelectedQty"] != 0f).ToList().ForEach(subSource =>//SubLines
                    {

                        // qty is later converted to the line's unit of measure, while qtyBaseUnit
                        // keeps the selected amount unchanged.
                        double qty = subSource["SelectedQty"];
                        double qtyBaseUnit = qty;
                        // The sub-line's full Quantity becomes MaxQtyForExistingSU on the delta.
                        double baseQty = subSource["Quantity"];
                        string batchNumber = string.Empty;
                        string serialNumber = string.Empty;

                        string manMethod = child["ManageType"]; //B-Batch, S-Serial, N-Non-Managed

                        // Only serial- or batch-managed items carry a DistNumber into the delta.
                        // Non-managed items keep both numbers empty.
                        if (manMethod.EqualsICIC("S"))//Serial
                        {
                            serialNumber = subSource["DistNumber"];
                        }

                        if (manMethod.EqualsICIC("B"))//Batch
                        {
                            batchNumber = subSource["DistNumber"];
                        }

                        SubBusinessItemContainer addItem = null;
                        var parentProperties = parent.Childs[0].Properties;
                        // First match attempt: the pick line whose WMSLineNum equals the one in
                        // the request. It is used only in a bin-enabled SU warehouse and is
                        // resolved through GetAddLineFromParent for the SU bin.
                        var parentLine = parentProperties.FirstOrDefault(z => z.GetValue<int>("WMSLineNum") == wmsLineNumForSingleItem);
                        if (parentLine != null && suWhsBinEnabled)
                        {
                            var wmsLineNum = (int)parentLine["WMSLineNum"];
                            addItem = GetAddLineFromParent(_conn, parent, binEnabled, suBinAbs, wmsLineNum);
                        }
                        // Fallback match on item code and SU warehouse, also requiring the SU bin
                        // when the warehouse uses bins.
                        if (addItem == null)//only soft barcode or s code enviro or barcode without location, not found with location
                        {
                            addItem = !suWhsBinEnabled
                            ? parent.Childs[0].Properties.FirstOrDefault(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")) && z.GetValue<string>("WhsCode").EqualsICIC(suWhsCode))
                            : parent.Childs[0].Properties.FirstOrDefault(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")) && z.GetValue<string>("WhsCode").EqualsICIC(suWhsCode) && z.GetValue<int>("PKL2BinAbs") == suBinAbs);
                            // Last resort in a bin-enabled warehouse: any line for the item in the
                            // SU warehouse, with its WMSLineNum resolved again through
                            // GetAddLineFromParent for the SU bin.
                            if (addItem == null && suWhsBinEnabled)
                            {
                                addItem = parent.Childs[0].Properties.FirstOrDefault(z => z.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("ItemCode")) && z.GetValue<string>("WhsCode").EqualsICIC(suWhsCode));
                                if (addItem != null)
                                {
                                    var wmsLineNum = (int)addItem["WMSLineNum"];
                                    addItem = GetAddLineFromParent(_conn, parent, binEnabled, suBinAbs, wmsLineNum);
                                }
                            }
                        }

                        if (addItem != null)
                        {
                            var wmsLineNum = addItem.GetValue<int>("WMSLineNum");
                            // NumPerMsr defaults to 1 when the line has no such property, meaning
                            // quantities are already in base units.
                            double numPerMsr = addItem.GetValue<double>("NumPerMsr", 1);
                            int pickAbs = addItem.GetValue<int>("PickAbsEntry");
                            int pickLine = addItem.GetValue<int>("PickLineNum");
                            int baseDocEntry = addItem.GetValue<int>("BaseDocEntry");
                            int baseDocLine = addItem.GetValue<int>("BaseDocLineNum");
                            int baseDocType = addItem.GetValue<int>("BaseDocumentType");
                            string whsCode = addItem.GetValue<string>("WhsCode");
                            int pkl2BinAbs = addItem.GetValue<int>("PKL2BinAbs");
                            string itemCode = addItem.GetValue<string>("ItemCode");
                            string uom = addItem.GetValue<string>("UoM");
                            // The base document's sales UoM is used only when the setting is on,
                            // the item is not catch-weight, and the line's UoM differs from the
                            // item's inventory UoM.
                            bool useSalesUoMFromBaseDocument = salesUomFromBaseDocConfigValue && !ItemsExtensions.IsCatchWeightItem(_conn, itemCode) && !uom.EqualsICIC(ItemsExtensions.GetInventoryUoM(_conn, itemCode));

                            // Example: 24 base units with NumPerMsr 12 gives a delta quantity of 2
                            // in the line's UoM, rounded away from zero to the configured
                            // precision.
                            if (numPerMsr != 1)// if numPermsr is set => quantity = Factor (num per measure)
                            {
                                qty = Math.Round(qty / numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                            }
                            // The matched line must be in the SU warehouse and, when it has a bin,
                            // in the SU bin. Otherwise this sub-line is dropped with an error.
                            if (!whsCode.EqualsICIC(suWhsCode) || (pkl2BinAbs > 0 && pkl2BinAbs != suBinAbs))
                            {
                                errorMsg = string.Format(translator.Translate("No matching found for item {0} warehouse {1} and bin {2}"),
                                                                             child.GetValue<string>("ItemCode"),
                                                                             suWhsCode,
                                                                             WarehouseExtensions.BinCode(_conn, suBinAbs));
                                return;
                            }

                            #region Adding PickList Info
                            // In bin-enabled warehouses the pick line is added to the distinct
                            // pick line list if it is not already there.
                            if (binEnabledCached.BinEnabled(_conn, whsCode))
                            {
                                PickLineInfo pickLineInfo = distinctPickListLinesInfo.Where(x => x.PickLineNum == pickLine && x.PickAbsEntry == pickAbs).FirstOrDefault();
                                if (pickLineInfo == null)
                                {
                                    pickLineInfo = new PickLineInfo() { PickAbsEntry = pickAbs, PickLineNum = pickLine };
                                    distinctPickListLinesInfo.Add(pickLineInfo);
                                }
                            }

                            // NewSuParent is optional on the item, and the value None is treated
                            // the same as no new parent.
                            var newSuParent = child.Properties.Exists(x => x.Name.EqualsICIC("NewSuParent")) ? child.GetValue<string>("NewSuParent") : string.Empty;
                            var oldSuParent = suCode;
                            if (newSuParent.EqualsICIC("None")) newSuParent = string.Empty;
                            var pickAndPackDelta = new CylaLia.WMS.API.Services.PickAndPack.PickAndPackDelta()
                            {
                                PickAndPackEntry = pickAbs,
                                PickAndPackLineNum = pickLine,
                                BaseDocLineNum = baseDocLine,
                                BaseDocEntry = baseDocEntry,
                                BaseDocumentType = baseDocType,
                                DeltaQuantity = qty,
                                DeltaQuantityBaseUnit = qtyBaseUnit,
                                ItemCode = itemCode,
                                Pkl2LinNum = pkl2LineNum,
                                MngMethod = manMethod,
                                BinAbs = pkl2BinAbs > 0 ? pkl2BinAbs : suBinAbs,
                                WhsCode = whsCode,
                                UoMCode = uom,
                                NumPerMsr = numPerMsr,
                                BatchNumber = batchNumber,
                                SerialNumber = serialNumber,
                                SysNumber = addItem.Properties.Exists(k => k.Name.EqualsICIC("SysNumber")) ? addItem["SysNumber"] : 0,
                                WMSLineNum = wmsLineNum,
                                MaxQtyForExistingSU = baseQty,
                                NewSUMaster = newSuParent,
                                OldSUMaster = oldSuParent,
                                RootSU = rootSU,
                                UseSalesUoMFromBaseDocument = useSalesUoMFromBaseDocument
                            };
                            pickAndPackDelta.PreAllocated = true;
                            pickAndPackDelta.SUCode = suCode;
                            pickAndPackDelta.SSCC = sscc;
                            // The SU action on the delta mirrors the action chosen from
                            // configuration above.
                            if (actionAtTransactionEnd.EqualsICIC("AddSU")) pickAndPackDelta.ActionType = SuActionType.Add;
                            else pickAndPackDelta.ActionType = SuActionType.Rename;
                            var ordered = CylaLia.WebAPI.Tools.PickAndPackUnassignedManager.GetOrderedForLine(parent, pickAbs, pickLine);
                            var relQty = CylaLia.WebAPI.Tools.PickAndPackUnassignedManager.GetRelQuantityForLine(parent, pickAbs, pickLine);
                            double relQtyForBin = 0;
                            double relQtyForLineAndDistNumber = 0;

                            // For batch or serial items, the quantity already released for this
                            // line and DistNumber in the SU bin is later given back as available.
                            // In bin-enabled warehouses the Pkl2 line number is also taken from
                            // the Item sub-line with the same DistNumber in the SU bin.
                            if (manMethod.EqualsICIC("S") || manMethod.EqualsICIC("B"))
                            {
                                string batchOrSerial = subSource["DistNumber"];
                                relQtyForLineAndDistNumber = CylaLia.WebAPI.Tools.PickAndPackUnassignedManager.GetRelQuantityForLineAndDistNumber(parent, pickAbs, pickLine, batchOrSerial, suBinAbs);
                                if (binEnabledCached.BinEnabled(_conn, whsCode))
                                {
                                    var pklLine = addItem.SubLines.FirstOrDefault(k => k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial) && (k.Properties.Exists(w => w.Name.EqualsICIC("BinAbs")) && k.GetValue<int>("BinAbs") == suBinAbs) && (k.GetValue<string>("LineType").EqualsICIC("Item")));
                                    if (pklLine != null && pklLine.Properties.Exists(prp => prp.Name.EqualsICIC("Pkl2LinNum")))
                                    {
                                        pickAndPackDelta.Pkl2LinNum = pklLine["Pkl2LinNum"];
                                    }
                                }
                            }
                            // For non-managed items, the released quantity in the SU bin is given
                            // back. Without bins, the whole released quantity of the line is given
                            // back instead.
                            if (manMethod.EqualsICIC("N") && binEnabledCached.BinEnabled(_conn, whsCode))
                            {
                                relQtyForBin = CylaLia.WebAPI.Tools.PickAndPackUnassignedManager.GetRelQuantityForLineAndBin(parent, pickAbs, pickLine, suBinAbs);
                            }

                            if (manMethod.EqualsICIC("N") && !binEnabledCached.BinEnabled(_conn, whsCode))// no location
                            {
                                relQtyForBin = relQty;
                            }

                            var pickedQty = CylaLia.WebAPI.Tools.PickAndPackUnassignedManager.GetPickedQuantityForLine(parent, pickAbs, pickLine, suCode);
                            // Example: ordered 10, picked 3, released 4, of which 4 is in this
                            // bin, gives 10 - (3 + 4 - 0 - 4) = 7. With NumPerMsr 12 that becomes
                            // 84 base units.
                            var availableForPacking = ordered - (pickedQty + relQty - relQtyForLineAndDistNumber - relQtyForBin);
                            double availableForPackingBaseUnits = availableForPacking;
                            if (numPerMsr != 1)// if numPermsr is set => quantity = Factor (num per measure)
                                availableForPackingBaseUnits = Math.Round(availableForPacking * numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                            if (pickAndPackDelta.DeltaQuantityBaseUnit > availableForPackingBaseUnits)
                            {
                                errorMsg = string.Format(translator.Translate("Cannot pick more than {0} for item {1}"), availableForPackingBaseUnits, itemCode);
                                return;
                            }
                            // Adds the base quantities of deltas already collected for the same
                            // pick line, so several sub-lines cannot together exceed what is left.
                            var packedInDoc = pickAndPackDelta.DeltaQuantityBaseUnit;
                            packedInDoc += pickAndPackDeltaCollection
                                .Where(x => x.PickAndPackEntry == pickAbs && x.PickAndPackLineNum == pickLine)
                                .Sum(x => x.DeltaQuantityBaseUnit);
                            // Example: ordered 10 and picked 3 leaves 7. An earlier delta of 5
                            // plus this one of 3 makes 8, so this sub-line fails.
                            var available = ordered - pickedQty;

                            if (numPerMsr != 1)// if numPermsr is set => quantity = Factor (num per measure)
                                available = Math.Round(available * numPerMsr, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                            if (packedInDoc > available)
                            {
                                errorMsg = string.Format(translator.Translate("Cannot pick more than {0} for item {1}"), available, itemCode);
                                return;
                            }
                            #endregion Adding PickList Info
                            // Only sub-lines that pass every check above are sent to the update
                            // service.
                            pickAndPackDeltaCollection.Add(pickAndPackDelta);
                        }
                        else
                        {
                            errorMsg = string.Format(translator.Translate("No matching found for item {0} warehouse {1} and bin {2}"),
                                                    child.GetValue<string>("ItemCode"),
                                                    suWhsCode,
                                                    WarehouseExtensions.BinCode(_conn, suBinAbs));

                        }
                    });
                });

                // Errors are raised only after all items were processed, and only the last message
                // recorded is reported.
                if (!string.IsNullOrEmpty(errorMsg))
                    throw new CylaLia.WebAPI.Exceptions.WMSWebAPIException(errorMsg);

                switch (actionAtTransactionEnd)
                {
                    case "AddSU":
                    case "RenameSU":
                        // Adds or renames the SU under its final code, which is the SSCC for SSCC
                        // requests, using whether the code from the request already existed.
                        UpdateWithWmsTransactions.PrepareOrAddSuManager(_conn, newSu, suCode, actionAtTransactionEnd?.ToString());
                        break;
                    default: break;
                }
                if (rootSu != null)
                {
                    //RootSU case
                    UpdateWithWmsTransactions.CreatePickerFromParent(_conn, newSu, suCode, suBinAbs, binEnabled, suWhsCode);
                }
                // Bin lines must be loaded into the update info before the deltas are assigned and
                // the update runs against them.
                updateService.LoadBinLinesInfo(ref updateInfo);
                updateService.PickAndPackDelta = pickAndPackDeltaCollection.ToArray();
                // The business partner and base document values come from controller fields and
                // are passed to the update together with the SU code and the newSu flag.
                UpdateWithWmsTransactions.UpdateAndAddTicheck(_conn, ref updateInfo, ref updateService, parent, suCode, newSu, bpNoFromPickList, bpTypeFromPpickList, baseDocFromPickList);
                // Commit comes before unlocking, so no other request can get the lock while this
                // one's changes are still uncommitted.
                _conn.Commit();
                CylaLia.WebAPI.Tools.SystemLocker.UnlockByCurrentApp(_cm);
                CylaLia.Tools.Other.CylaliaHelper.SwitchSaveCommandStateInSap(conn: _conn.Connection.SBODiCompany, true);
                return ResponseConverter.ConvertResult(new UpdateMessage(), Request);

            }
            catch (Exception ex)
            {
                // Runs the same cleanup as the success path, in the same order, then rolls back
                // everything done since the lock was taken.
                CylaLia.WebAPI.Tools.SystemLocker.UnlockByCurrentApp(_cm);
                CylaLia.Tools.Other.CylaliaHelper.SwitchSaveCommandStateInSap(conn: _conn.Connection.SBODiCompany, true);
                _conn.RollBack();

                // The connection is closed only when the rollback has left no transaction open.
                if (!_conn.InTransaction) _conn.Disconnect();

                // Wraps the failure under the UpdateSingle context and returns it as an error
                // response with the original request.
                Exception newException = WMSWebAPIException.GetCoreException("UpdateSingle", ex);
                return ResponseConverter.ConvertException(Request, newException, request);
            }
        }
    }
}
