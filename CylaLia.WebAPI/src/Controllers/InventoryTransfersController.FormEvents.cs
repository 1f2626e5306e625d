/*
 * Handles the form events of an inventory transfer: building a new transfer document, reloading
 * lines for a chosen warehouse, merging scanned data, filling the document from a license plate,
 * and checking quantities and units. Every handler reads or replaces the shared
 * CurrentBusinessItem, so FormInit has to build it before the other handlers use its Header and
 * LinesList. FormInit and DataItem_OnLineFilter call Lock before they change shared state, and
 * FormInit calls Release in its finally block. Scans and license plates go through a
 * BusinessItemAdapter, whose result becomes the new CurrentBusinessItem or is copied into it.
 */
using CylaLia.WMS.API.Queries.Items;
using CylaLia.Base;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Configuration;
using CylaLia.Base.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        /// <summary>
        /// True for any item whose ItemType is not "SU", so sample-unit items give false.
        /// </summary>
        private static bool BusinessItem_OnTransferGeneration(dynamic item) { return item["ItemType"] != "SU"; }

        /// <summary>
        /// Resets the selected quantity to the full quantity on the container and on each of its
        /// sub-lines. For example, a Quantity of 5 makes SelectedQty 5 at both levels.
        /// </summary>
        private static void ClearAllSelectedUomAndQauntities(BusinessItem.SubBusinessItemContainer item)
        {
            item.Properties["SelectedQty"] = item.Properties["Quantity"];
            item.SubLines.ForEach(sub =>
            {
                sub["SelectedQty"] = sub["Quantity"];
            });
        }

        /// <summary>
        /// The OrderBy runs on the position itself, so the result is just 0 to n-1 in the original
        /// order. Three sub-lines give [0,1,2], and an empty list gives an empty result.
        /// </summary>
        private static List<int> GetOrderedIndexes(List<BusinessItem.SubBusinessItemContainer> subLines) => subLines.Select((item, i) => new { Item = item, Index = i })
                  .OrderBy(x => x.Index).Select(x => x.Index).ToList();

        /// <summary>
        /// Same as GetOrderedIndexes but drops the position equal to lineNum. For three sub-lines
        /// and lineNum 1 the result is [0,2]. A lineNum outside the range removes nothing.
        /// </summary>
        private static List<int> GetOrderedIndexesExcetLineNum(List<BusinessItem.SubBusinessItemContainer> subLines, long lineNum) => subLines.Select((item, i) => new { Item = item, Index = i })
                  .OrderBy(x => x.Index).Select(x => x.Index).Where(x => x != lineNum).ToList();

        private void ReverseLinesByBinAbsEntryExpression(List<BusinessItem.SubBusinessItemContainer> subLines)
        {
            // Every sub-line is marked unconfirmed before any early return, so this reset happens
            // even when no reordering follows.
            subLines.ForEach(k => k["Confirmed"] = "0");

            // A single line, or any line carrying an EnableArea property, needs no bin handling.
            if (subLines.Count == 1 || subLines.Any(k => k.Properties.Any(p => p.Name.EqualsICIC("EnableArea"))))
                return;
            var fromBin = subLines.Select(k => k.Properties.Where(prp => prp.Name.Equals("FromBinCode", StringComparison.InvariantCultureIgnoreCase))?.Select(s => s.Value)).ToList();
            // With several lines, the method goes on only when some line has a FromBinCode whose
            // first value is an empty string rather than null. Otherwise it stops here.
            if (fromBin.Count > 1 && !fromBin.Any(v => v != null && v.FirstOrDefault() != null && string.IsNullOrEmpty(v.FirstOrDefault())))
                return;
            // Holds, for each line at the same index, that line's own BinAbsEntry properties, so
            // binAbs[i] lines up with subLines[i] in the loop below.
            var binAbs = subLines.Select(k => k.Properties.Where(prp => prp.Name.Equals("BinAbsEntry", StringComparison.InvariantCultureIgnoreCase))).ToList();
            if (binAbs.Any(k => k.Count() > 0))
            {
                for (int i = 0; i < subLines.Count; i++)
                    subLines[i].Properties["BinAbsEntry"] = binAbs[i];
            }

            // Reordering happens only when the first line has a FocusedControl property, and only
            // if every line has a BinAbsEntry.
            if (subLines.First().Properties.Any(prp => prp.Name.EqualsICIC("FocusedControl")))
            {
                if (binAbs.Any(k => k.Count() == 0)) return;

                // Sorting a bool descending puts true first, and ascending puts it last. LINQ
                // ordering is stable, so ties keep their order. For example, [A, PickAbsEntry,
                // BinAbsEntry, FocusedControl] becomes [FocusedControl, BinAbsEntry, A,
                // PickAbsEntry].
                foreach (var k in subLines)
                    k.Properties = k.Properties.OrderByDescending(p => p.Name.EqualsICIC("FocusedControl")).ThenBy(p => p.Name.EqualsICIC("PickAbsEntry")).ThenBy(p => p.Name.EqualsICIC("BaseDocEntry")).ThenBy(p => p.Name.EqualsICIC("BaseDocType")).ThenByDescending(p => p.Name.EqualsICIC("BinAbsEntry")).ThenBy(p => p.Name.EqualsICIC("UseArea")).ToList();
            }
        }

        #region BusinessItemAction

        /// <summary>
        /// Looks up the warehouse-management record for the current header's item code, its
        /// from-warehouse and its manage type.
        /// </summary>
        protected BusinessItem.SimpleBusinessItem BusinessItem_OnSelectedItem()
        {
            return new ItemWhsManageHandler().Get(new ItemWhsManage()
            {
                ItemCode = Convert.ToString(CurrentBusinessItem.Header["ItemCode"]),
                WhsCode = Convert.ToString(CurrentBusinessItem.Header["FromWarehouseCode"]),
                ManageType = Convert.ToString(this.CurrentBusinessItem.Header["ManageType"]),
            });
        }
        #endregion

        #region FormInit

        protected CylaLia.WebAPI.Model.APIResponse.APIResponse FormInit(HttpRequestMessage request)
        {
            try
            {
                // Lock is taken inside the try block, so the finally block releases it on success
                // and on any exception.
                this.Lock();

                // Forces the session document type to InventoryTransfer so that GetNewBusinessItem
                // builds a transfer.
                if (sessionInfo.CurrentDocumentType != CylaLia.WebAPI.Model.DocumentType.InventoryTransfer)
                    sessionInfo.CurrentDocumentType = CylaLia.WebAPI.Model.DocumentType.InventoryTransfer;

                BusinessItem.BusinessItem NewBusinessItem = GetNewBusinessItem(sessionInfo.CurrentDocumentType);

                //is justificated
                var isJustificated = BusinessItem.SubProperties.Where(k => k.Name.EqualsICIC("EnableArea")).Any();

                // Copies the warehouse entries from SubProperties into the new header, looking up
                // names without regard to case.
                NewBusinessItem.Header.Add(BusinessItem.SubProperties.Where(p => p.Name.Equals("ToWhsCode", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault());
                NewBusinessItem.Header.Add(BusinessItem.SubProperties.Where(p => p.Name.Equals("WhsCode", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault());
                // Unlike the lookups around it, this one matches the name DefaultBinCode with
                // case.
                var defaultBin = BusinessItem.SubProperties.Where(prop => prop.Name.Equals("DefaultBinCode", StringComparison.InvariantCulture)).Select(s => s.Value).FirstOrDefault();

                // The target bin stays null when the default bin is missing, empty or the literal
                // "null". Otherwise the first line's ToBinCode is used.
                var tobin = string.IsNullOrEmpty(defaultBin) || defaultBin.EqualsICIC("null") ? null : BusinessItem.LinesList.Select(k => k.Properties.Where(prp => prp.Name.Equals("ToBinCode", StringComparison.InvariantCultureIgnoreCase)).Select(s => s.Value).FirstOrDefault()).FirstOrDefault();

                // With no target bin, the header gets an empty ToBinCode and a BinAbsEntry of "0".
                // Otherwise both values come from the first line.
                if (string.IsNullOrEmpty(tobin) || tobin.EqualsICIC("null"))
                {
                    NewBusinessItem.Header.Add(new SubBusinessItemContainer(new Dictionary<string, object> { { "HeaderKey", "ToBinCode" }, { "Value", "" } }) { Text = "" });
                    NewBusinessItem.Header.Add(new SubBusinessItemContainer(new Dictionary<string, object> { { "HeaderKey", "BinAbsEntry" }, { "Value", "0" } }) { Text = "0" });
                }
                else
                {
                    var binabs = BusinessItem.LinesList.Select(k => k.Properties.Where(prp => prp.Name.Equals("BinAbsEntry", StringComparison.InvariantCultureIgnoreCase)).Select(s => s.Value).FirstOrDefault()).FirstOrDefault();

                    NewBusinessItem.Header.Add(new SubBusinessItemContainer(new Dictionary<string, object> { { "HeaderKey", "ToBinCode" }, { "Value", tobin } }) { Text = tobin });
                    NewBusinessItem.Header.Add(new SubBusinessItemContainer(new Dictionary<string, object> { { "HeaderKey", "BinAbsEntry" }, { "Value", binabs } }) { Text = binabs });
                }
                // UseArea is "1" when SubProperties has an EnableArea entry and "0" otherwise.
                NewBusinessItem.Header.Add(new BusinessItem.SubBusinessItemContainer() { Key = "U_UseArea", HeaderKey = "UseArea", Value = isJustificated ? "1" : "0" });
                // Registers the document's business partner in the buffer only if its code is not
                // already a key there.
                if (!Buffer.BusinessPartnersDictionary.Any(k => k.Key == NewBusinessItem.BusinessData.BusinessPartnerCode))
                    Buffer.AddOrUpdateBusinessPartner(NewBusinessItem.BusinessData.BusinessPartnerCode, Convert.ToString(NewBusinessItem.BusinessData.PartnerId));

                CurrentBusinessItem = new BusinessItem.BusinessItem();
                // The session's current item becomes whatever UpdateBusinessItemHash returns for
                // the newly built document.
                CurrentBusinessItem = Buffer.UpdateBusinessItemHash(NewBusinessItem);

                // Records when the form was initialised, just before the load response is built.
                InitFormDataTime = System.DateTime.Now;
                return (LoadResponse(request));
            }
            catch (Exception ex)
            {
                // Any failure during initialisation becomes a FatalErrorResponse built from the
                // exception instead of propagating.
                using (var fatal = new FatalErrorResponse(ex))
                    return fatal;
            }
            finally { Release(); }
        }

        #endregion

        #region DataItemAction

        protected void DataItem_OnLineFilter(string warehouse)
        {
            this.TryCall(() =>
            {
                this.Lock();

                // With no warehouse given, the first line's WhsCode is used, so at least one line
                // must exist.
                if (string.IsNullOrEmpty(warehouse))
                    warehouse = CurrentBusinessItem.LinesList.First().Properties.Where(prop => prop.Name.EqualsICIC("WhsCode")).First().Value;

                BusinessItem.BusinessItem newBusinessItem = GetNewBusinessItem(sessionInfo.CurrentDocumentType);
                // The header is rebuilt from a fresh document, which discards earlier header
                // values.
                CurrentBusinessItem.Header = newBusinessItem.Header;
                // Reads the EnableAreaCode value of the first line that has one. The next
                // statement writes that value onto the first line's EnableAreaCode.
                string btnVal = CurrentBusinessItem.LinesList.Where(k => k.Properties.Any(p => p.Name.Equals("EnableAreaCode"))).Select(l => l.Properties).FirstOrDefault()?.Where(k => k.Name.EqualsICIC("EnableAreaCode")).Select(k => k.Value).FirstOrDefault();
                if (CurrentBusinessItem.LinesList.Any(k => k.Properties.Any(p => p.Name.Equals("EnableAreaCode"))))
                    CurrentBusinessItem.LinesList.First().Properties.Where(p => p.Name.Equals("EnableAreaCode")).First().Value = btnVal;


                // ToArray forces the deferred Select to run, and that is what sets every WhsCode
                // header entry to the warehouse.
                CurrentBusinessItem.Header.Where(prop => prop.Name.EqualsICIC("WhsCode")).Select(k => k.Value = warehouse).ToArray();

                CurrentBusinessItem.HeaderBusinessProperty.FirstOrDefault(h => h.Name.EqualsICIC("Warehouse")).Value = warehouse;

                // Lines are reloaded only after the header and warehouse values are set, and the
                // document is then marked as not new.
                LoadTransactionLines();

                CurrentBusinessItem.IsNew = false;

            });
        }

        #endregion

        private void ScanSearch_AddLine(Dictionary<string, object> scanData)
        {
            Guid transferGuid = Guid.Empty;
            // A transferGuid in the scan data must parse as a Guid and equal the current IogGuid,
            // or the scan is rejected with label L_4728.
            if (scanData.ContainsKey("transferGuid"))
            {

                transferGuid = Guid.Parse(scanData["transferGuid"].ToString());
                if (CurrentBusinessItem.IogGuid != transferGuid)
                {
                    throw new ErrorResponseException(Labels.GetLabel("L_4728"));
                }
            }

            switch ((int)CurrentBusinessItem.DocumentType)
            {
                case (int)ObjectType.InventoryTransfer:
                    ItemWhsManage searchItemManage = new ItemWhsManage();
                    // The item code comes from the header, and the warehouse comes from the last
                    // line's FromWhsCod property.
                    searchItemManage.ItemCode = CurrentBusinessItem.Header.Where(k => k.Name.Equals("ItemCode")).Select(l => Convert.ToString(l.Value)).ToList().First();
                    searchItemManage.WhsCode = CurrentBusinessItem.LinesList.Last().Properties.Where(p => p.Name.EqualsICIC("FromWhsCod")).Select(a => Convert.ToString(a.Value)).ToList().First();
                    searchItemManage.ManageType = Convert.ToString(this.CurrentBusinessItem.Header.Where(k => k.Name.Equals("ManageType")).Select(s => s.Value).FirstOrDefault());
                    ItemWhsManageHandler sItemManageHandler = new ItemWhsManageHandler();
                    var calculatedItemWhsBalance = sItemManageHandler.Get(searchItemManage);

                    // The balance lookup must return the same ItemCode and WhsCode that were
                    // requested. Otherwise label L_4723 is raised.
                    if (!(calculatedItemWhsBalance.ContainsKey("ItemCode") && calculatedItemWhsBalance.ContainsKey("WhsCode") && calculatedItemWhsBalance["ItemCode"].ToString().Equals(searchItemManage.ItemCode) && calculatedItemWhsBalance["WhsCode"].ToString().Equals(searchItemManage.WhsCode)))
                    {
                        throw new ErrorResponseException(Labels.GetLabel("L_4723"));
                    }

                    // Each balance key is added to the scan data with an "Item" prefix, so a key
                    // named OnHand becomes ItemOnHand. Dictionary.Add throws if that key is
                    // already present.
                    calculatedItemWhsBalance.Keys.ToList().ForEach(k => scanData.Add("Item" + k, calculatedItemWhsBalance[k]));

                    break;
                default:
                    break;
            }
            // The document is cloned before the Guid is set, so the new Guid goes onto the copy.
            if (transferGuid != Guid.Empty)
            {
                CurrentBusinessItem = CurrentBusinessItem.Clone();
                CurrentBusinessItem.IogGuid = transferGuid;
            }

            if (scanData.ContainsKey("binCode"))
            {
                // Semicolons in a scanned bin code become tabs, so "A;B" becomes "A\tB".
                scanData["binCode"] = scanData["binCode"].ToString().Replace(";", "\t");
            }

            BusinessItemAdapter adapter = CurrentBusinessItem.AsBusinessItemAdapter();
            BusinessItem.BusinessItem newBusinessItem = adapter.BusinessItem_OnScanSearchAction(scanData);

            // The scan data must carry lineID and subLineID, because the indexer throws on a
            // missing key.
            int lineId = Convert.ToInt32(scanData["lineID"].ToString());
            int subLineId = Convert.ToInt32(scanData["subLineID"].ToString());

            // On reSave, the sub-line value from the previous document is copied onto the matching
            // sub-line of the new one. The old list is indexed by lineId, and the new list is
            // matched by LineId.
            if (scanData.ContainsKey("reSave"))
            {
                switch ((int)CurrentBusinessItem.DocumentType)
                {
                    case (int)ObjectType.InventoryTransfer:

                        newBusinessItem.LinesList.Where(k => k.LineId == lineId).SelectMany(k => k.SubLines).Where(p => p.SubLineId == subLineId).First().Value = CurrentBusinessItem.LinesList[lineId].SubLines[subLineId].Value;

                        break;

                }
            }

            CurrentBusinessItem = newBusinessItem;
            return;
        }

        #region TransferFromLicensePlate

        private void TransferFromLicensePlate(LicensePlate l)
        {
            // Builds a header-only item whose DocEntry is the plate number, with a
            // LicensePlateTransfer marker that has no value, for the adapter to fill.
            BusinessItem.BusinessItem Bitem = new BusinessItem.BusinessItem();
            Bitem.Header = new BusinessItem.Header();
            Bitem.Header.Add(new BusinessProperty
            {
                Key = "DocEntry",
                Value = l.PlateNumber
            });
            Bitem.Header.Add(new BusinessProperty
            {
                Key = "PickListNumber",
                Value = l["PickListNumber"]
            });
            Bitem.Header.Add(new BusinessProperty
            {
                Key = "LicensePlateTransfer"
            });
            BusinessItemAdapter businessItemAdapter =
                ((BusinessItemAdapter)new BusinessItemAdapterDiscoverer()
                    .FindAdapterFor(
                        new Inventory(),
                        ObjectType.InventoryTransfer,
                        DataTransferScenarioType.Create));
            // Plates with status CR are loaded through a key looked up by plate code. HE and CS
            // plates are loaded through a search by plate number. Any other status skips filling.
            if (l["Status"].ToString().Equals("CR", StringComparison.InvariantCultureIgnoreCase))
            {
                Guid lPKey = (Guid)new GetProperLicensePlateKeyHandler().Handle(new LicensePlateKey() { Code = l["Code"].ToString() });
                businessItemAdapter.FillBusinessItemFromDBUsingKey(lPKey, Bitem);
            }

            if (l["Status"].ToString().Equals("HE", StringComparison.InvariantCultureIgnoreCase)
                || l["Status"].ToString().Equals("CS", StringComparison.InvariantCultureIgnoreCase))
            {
                InventoryTransferSearchData lPKey = new LicensePlateSearchHandler().Handle(l.PlateNumber);
                businessItemAdapter.FillBusinessItemFromDBUsingKey(lPKey, Bitem);
            }

            // The filled item is passed to the adapter together with the current business data,
            // and every current line is then marked unconfirmed.
            businessItemAdapter.PutItObjProp(null, Bitem, true, CurrentBusinessItem.BusinessData);
            CurrentBusinessItem.LinesList.ForEach(k => k["Confirmed"] = "0");

            // A default bin on the plate is copied as the header DefaultBinCode and ToBinCode. The
            // BinAbsEntry is resolved from that bin and set on the header and on every line.
            if (Bitem.Header.Any(k => k.Name.EqualsICIC("DefaultBinCode")))
            {
                var v = Bitem.Header.Where(k => k.Name.EqualsICIC("DefaultBinCode")).FirstOrDefault().Value;
                CurrentBusinessItem.Header.Where(k => k.Name.EqualsICIC("DefaultBinCode")).FirstOrDefault().Value = v;
                CurrentBusinessItem.Header.Where(k => k.Name.EqualsICIC("DefaultBinCode")).FirstOrDefault().Text = v;
                var binabs = new MasterBinHandler().GetBinId(v);
                CurrentBusinessItem.Header.Where(k => k.Name.EqualsICIC("ToBinCode")).FirstOrDefault().Value = v;
                CurrentBusinessItem.Header.Where(k => k.Name.EqualsICIC("BinAbsEntry")).FirstOrDefault().Value = binabs.ToString();
                CurrentBusinessItem.Header.Where(k => k.Name.EqualsICIC("BinAbsEntry")).FirstOrDefault().Text = binabs.ToString();
                CurrentBusinessItem.LinesList.ForEach(k =>
                {
                    k.Properties.Where(p => p.Name.EqualsICIC("ToBinCode")).FirstOrDefault().Value = v;
                    k.Properties.Where(p => p.Name.EqualsICIC("BinAbsEntry")).FirstOrDefault().Value = binabs.ToString();
                });
            }
            if (Bitem.Header.Any(k => k.Name.EqualsICIC("ToWhsCode")))
            {
                // The chained assignment sets the header ToWhsCode and keeps the same value for
                // copying onto every line.
                var v = CurrentBusinessItem.Header.Where(k => k.Name.EqualsICIC("ToWhsCode")).FirstOrDefault().Value = Bitem.Header.Where(k => k.Name.EqualsICIC("ToWhsCode")).FirstOrDefault().Value;
                CurrentBusinessItem.LinesList.ForEach(k =>
                {
                    k.Properties.Where(p => p.Name.EqualsICIC("ToWhsCode")).FirstOrDefault().Value = v;
                });
            }
        }

        #endregion

        #region Validations

        private void ValidateQuantityAndSqty(bool isRecipe)
        {
            foreach (var line in CurrentBusinessItem.LinesList)
            {
                // A quantity with more decimals than QuantityDecimals is rejected. With 2
                // decimals, 1.234 rounds to 1.23, which differs from 1.234, so the line fails.
                var qty = Convert.ToDouble(line.Properties.FirstOrDefault(p => p.Name.EqualsICIC("Quantity")).Value);

                if (Math.Round(qty, WmsLocalizationScope.Instance.QuantityDecimals) != qty)
                    throw new ErrorResponseException(String.Format("{0} {1} {2}", Labels.GetLabel("L_ValidationItemQuantityError"), line.ItemCode, Labels.GetLabel("L_ClickGenerateTransferButtonLbl")));

                var sysPickableUoms = line.GetPickableUoMsFromLine().FirstOrDefault();
                string sysUOM = "";


                sysUOM = sysPickableUoms.PackageUomCode;
                // SelectedQty is overwritten with the line quantity as text.
                line.Properties.FirstOrDefault(k => k.Name.EqualsICIC("SelectedQty")).Value = qty.ToString();

                // A nonzero quantity needs the line's unit text to match the first pickable unit's
                // package code. The only exception is a lone SU line whose Quantity is 0.
                if (!(line.ItemType == "SU" && CurrentBusinessItem.LinesList.Count == 1 && Convert.ToDouble(line.Quantity) == 0) && Convert.ToDouble(qty) != 0 && !sysUOM.EqualsICIC(line.Text))
                    throw new ErrorResponseException(String.Format("{0} {1} {2}", Labels.GetLabel("L_PleaseReplaceUomWithSampleAtLine2"), sysPickableUoms.ItemUoMBaseQty, sysUOM));

            }

            // In recipe mode, any SU line rejects the whole document.
            if (isRecipe && CurrentBusinessItem.LinesList.Any(item => item.ItemType == "SU"))
            {
                throw new ErrorResponseException("Sample unit types cannot be added to document.<br> Please remove line or change scenario ");
            }

        }
        #endregion

        #region CurrentBusinessItemValidation

        protected void CurrentBusinessItem_OnValidate(HttpRequestMessage request)
        {
            // Validation of the current document is handed off entirely to ValidationHelper.
            ValidationHelper.ValidateIf2030MUOMForInventoryTransf(CurrentBusinessItem);
        }
        #endregion
    }
}
