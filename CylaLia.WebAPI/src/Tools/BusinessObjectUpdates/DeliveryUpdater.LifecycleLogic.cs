/*
 * Ties a delivery's create, read and update steps to storage-unit actions, unless the old release
 * strategy is configured. After a read or a create, mergeOPKL2SU2 looks up the actions for each
 * SU-type line, and ProcessLine prepares them, marks them released, rewrites their bin entries and
 * passes them with the line's keys to VerifyAndPrepareLines; after all lines the cached Delivery
 * item is invalidated. Before and after an update, picking-list lines are mapped into the SBO_PKL
 * source and paired with item lines by Pkl2LinNum. Bin or quantity changes on lines whose actions
 * are under way are then refused with an exception. After an update, a bin change removes that
 * line's actions when they are all finished or cancelled.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Tools.Attributes;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using SapSU = CylaLia.Base.Interfaces.Entities.SU;

using SU = CylaLia.WMS.API.Services.Entities.StorageUnit;

using SUAction = CylaLia.WMS.API.Services.SUAction;
using Action = CylaLia.WMS.API.Services.Entities.Action;

using Exception = System.Exception;
using CylaLia.WMS.API.Services.Entities;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class DeliveryUpdater : BusinessObjectUpdater
    {
        public override void BeforeCreateLogic(BusinessItem item)
        {
            base.BeforeCreateLogic(item);

            // DocStatus is set only when the model carries that property, so items without it are
            // created unchanged; a new document starts with status "O".
            if (item.Properties.Exists(x => x.Name.EqualsICIC("DocStatus")))
                item.SetValue("DocStatus", "O");
        }
        public override void AfterGetLogic(BusinessItem item)
        {
            // Both read and create run the SU merge only under the new release strategy; with
            // OldReleaseStrategy set, the item is returned untouched.
            if (!(_WMService as WMS.WMService).WEBAPICoreDataConfiguration.WMSSetup.OldReleaseStrategy)
            {
                this.mergeOPKL2SU2(item);
            }
        }
        public override void PostCreateLogic(BusinessItem item)
        {
            if (!(_WMService as WMS.WMService).WEBAPICoreDataConfiguration.WMSSetup.OldReleaseStrategy)
            {
                this.mergeOPKL2SU2(item);
            }
        }
        protected virtual void mergeOPKL2SU2(BusinessItem item)
        {
            foreach (var k in item.SubBusinessItemsContainers)
            {
                // Lines without an ItemType property, or with a type other than "SU", are skipped;
                // the existence check comes first, so GetValue is never asked for a missing
                // property.
                if (!k.Properties.Exists(x => x.Name.EqualsICIC("ItemType")) || !k.GetValue<string>("ItemType").EqualsICIC("SU"))
                    continue;

                // Actions are looked up with this line's ItemCode as the SAP document reference; a
                // null or empty result skips the line.
                var allSUActions = (_WMService as WMS.WMService).SUActionService.GetBySapDocumentReference(k["ItemCode"].ToString());

                if (allSUActions == null || allSUActions.Count == 0)
                    continue;

                var allPaths = _WMService.CoreDataLoader.PickingLocationPathService.GetAllPaths();

                // License plates are matched to this line by SUCode, ignoring case.
                var sus = item.LicensePlates.Where(x => x.GetValue<string>("SUCode").EqualsICIC(k.GetValue<string>("SUCode"))).ToList();

                var allBinLocations = (_WMService as WMS.WMService).CoreDataLoader.BinLocations;

                var suactions = new List<SUAction.StorageUnitAction>();

                // Numbering restarts at zero for each SU line, and ProcessLine advances it by
                // reference.
                var lineNum = 0;

                

                // With ByLPnByItem and MngTypeWms "N", the line itself is processed with the first
                // action for its item code; under any other picking method no line is processed.
                if (_WMService.WEBAPICoreDataConfiguration.WMSSetup.OPKL2PickingMethod == "ByLPnByItem" && k.Properties.Exists(x => x.Name.EqualsICIC("MngTypeWms")) && k.GetValue<string>("MngTypeWms").EqualsICIC("N"))
                {
                    var suactionLine = allSUActions.Find(x => x.ItemCode.EqualsICIC(k["ItemCode"].ToString()));

                    if(suactionLine != null)
                        ProcessLine(k, suactionLine, allPaths, sus, allBinLocations, suactions, ref lineNum);
                }
                else if (_WMService.WEBAPICoreDataConfiguration.WMSSetup.OPKL2PickingMethod == "ByLPnByItem")
                {
                    // Otherwise the line is treated as a batch or serial child. Its parent is the
                    // line whose LineId equals its LineParent, and the action must match the
                    // parent's item code and the child's batch number when IsBase is "B", or its
                    // serial number otherwise.
                    var lineParent = item.SubBusinessItemsContainers.Find(x => x.GetValue<int>("LineId") == k.GetValue<int>("LineParent"));
                    string batchOrSerial = (k["IsBase"].Equals("B") ? k["BatchNum"] : k["SerialNum"]).ToString();

                    var suactionLine = allSUActions.Find(x => x.ItemCode.EqualsICIC(lineParent["ItemCode"].ToString()) && x.SourceBatchNumber.EqualsICIC(batchOrSerial));

                    var subLineParent = item.SubBusinessItemsContainers.Find(x => x.GetValue<int>("LineId") ==  k.GetValue<int>("LineParent"));

                    // The parent line, not the child, receives the bin and link updates.
                    if (suactionLine != null)
                        ProcessLine(subLineParent, suactionLine, allPaths, sus, allBinLocations, suactions, ref lineNum);
                }
            }

            // Invalidated once after all lines, so the next read of a Delivery is not served from
            // the stale cache.
            _WMService.Manager.InvalidateCachedItem(typeof(Delivery).Name);
        }
        private void ProcessLine(
            SubBusinessItemContainer lineParent,
            SUAction.StorageUnitAction suactionLine,
            List<PickingLocationPath> allPaths,
            List<LicensePlate> sus,
            List<BinLocation> allBinLocations,
            List<SUAction.StorageUnitAction> suactions,
            ref int lineNum)
        {
            // path is null when no picking path code equals the action's RootSU;
            // CheckAndPrepareSUActions receives it as is.
            var path = allPaths.Find(p => p.Code.EqualsICIC(suactionLine.RootSU));

            var whs = _WMService.CoreDataLoader.WarehouseCodes();

            suactions = CheckAndPrepareSUActions(path, lineParent, suactionLine, suactions, allBinLocations);

            // When preparation yields no actions, the line and its plates are left unchanged and
            // nothing is released.
            if (suactions == null || suactions.Count == 0)
                return;

            // A put-away that spans several actions, or that starts anywhere but a "W" type bin,
            // moves the line and every matching plate to the warehouse's PickBin. For example, two
            // actions from "W" bins still trigger this, because Count is 2.
            if ((suactions.Exists(x => x.SourceBinLocationType != "W") || suactions.Count > 1) && suactionLine.SuActionType.EqualsICIC(SUAction.Enum.SuActionType.PutAway))
            {
                lineParent.SetValue("BinAbs", whs.GetValue<int>("PickBin"));
                lineParent.SetValue("PickBin", whs.GetValue<int>("PickBin"));
                lineParent.SetValue("PickBinEntry", whs.GetValue<string>("PickBinCode"));

                foreach (var su in sus)
                {
                    su.SetValue("BinAbs", whs.GetValue<int>("PickBin"));
                    su.SetValue("BinCode", whs.GetValue<string>("PickBinCode"));
                }
            }

            // Release comes before targets are replaced by sources and before bin translation, so
            // those later steps work on released actions.
            suactions = _WMService.Manager.SetSUActionStatus(suactions, SUAction.Enum.Status.Released);

            suactions = _WMService.Manager.ReplaceSuaTargetBySuaSource(suactions);

            // Each entry is replaced by its bin's BinCode parsed as an integer, with the bin
            // matched by AbsEntry and warehouse. An action with SourceBinLocationEntry 12, whose
            // bin 12 has code "305", ends with 305. A missing bin throws NullReferenceException,
            // and a non-numeric code throws FormatException.
            suactions.ForEach(x => x.SourceBinLocationEntry = Convert.ToInt32(
                    allBinLocations.Find(b => b.AbsEntry == x.SourceBinLocationEntry && b.WarehouseCode
                    .EqualsICIC(x.WarehouseCode)).BinCode));

            suactions.ForEach(x => x.TargetBinLocationEntry = Convert.ToInt32(
                   allBinLocations.Find(b => b.AbsEntry == x.TargetBinLocationEntry && b.WarehouseCode
                   .EqualsICIC(x.WarehouseCode)).BinCode));

            // The line's DocEntry and LineId identify the target lines; lineNum is passed on by
            // reference, so the counter continues from its current value.
            bool successCreateLineLink = _WMService.Manager.VerifyAndPrepareLines(suactions, sus, lineParent["DocEntry"].ToString(), lineParent.GetValue<int>("LineId").ToString(), lineParent.GetValue<int>("LineId"), ref lineNum);
        }
        public virtual void BeforeUpdateLogic(BusinessItem item, BusinessItem existing)
        {
            if (!(_WMService as WMS.WMService).WEBAPICoreDataConfiguration.WMSSetup.OldReleaseStrategy)
            {
                var m = new SapModelManager();

                m.CreateChildItemValueMapsContainers(existing, new Dictionary<string, string>() { { "OPKL", "SBO_PKL" } });
                m.CreateChildItemValueMapsContainers(item, new Dictionary<string, string>() { { "OPKL", "SBO_PKL" } });

                // Each picking-list line is paired with the item line whose Pkl2LinNum equals its
                // LineId; unpaired lines are ignored.
                foreach (var k in m.ItemSelectSqlReadySource["SBO_PKL"])
                {
                    var lineD = item.SubBusinessItemsContainers.Find(x => x.Properties.Exists(p => p.Name.EqualsICIC("Pkl2LinNum")) && x.GetValue<int>("Pkl2LinNum") == k.GetValue<int>("LineId"));

                    if (lineD == null)
                        continue;

                    // A bin change counts only if the picking line has PKL2BinAbs and that value
                    // differs from the item line's BinAbs.
                    bool absEntryChanged = k.Properties.Exists(p => p.Name.EqualsICIC("PKL2BinAbs")) && k.GetValue<int>("PKL2BinAbs") != lineD.GetValue<int>("BinAbs");

                    if (!absEntryChanged)
                        continue;

                    // Actions are fetched by the item line's Id.
                    var suactions = _WMService.SUActionService.GetByOPKL2Id(lineD.GetValue<int>("Id"));

                    // A bin change is refused only when the line has storage-unit moves and all of
                    // them are in progress or released; a line with no moves (or null) passes.
                    if (suactions != null && suactions.Any() && suactions.All(x => x.Status == SUAction.Enum.Status.InProgress || x.Status == SUAction.Enum.Status.Released))
                    {
                        throw new Exception("Modifying the Bin location of a Used SU is not possible. The SU request status: In Progress or Released");
                    }
                }
            }
        }
        public override void AfterUpdateLogic(BusinessItem item, BusinessItem existing)
        {
            if (!(_WMService as WMS.WMService).WEBAPICoreDataConfiguration.WMSSetup.OldReleaseStrategy)
            {
                var m = new SapModelManager();

                m.CreateChildItemValueMapsContainers(existing, new Dictionary<string, string>() { { "OPKL", "SBO_PKL" } });
                m.CreateChildItemValueMapsContainers(item, new Dictionary<string, string>() { { "OPKL", "SBO_PKL" } });
                foreach (var k in m.ItemSelectSqlReadySource["SBO_PKL"])
                {
                    var lineD = item.SubBusinessItemsContainers.Find(x => x.Properties.Exists(p => p.Name.EqualsICIC("Pkl2LinNum")) && x.GetValue<int>("Pkl2LinNum") == k.GetValue<int>("LineId"));

                    if (lineD == null)
                        continue;

                    // Any picked quantity above zero marks the line as picked.
                    bool picked = k.GetValue<double>("PickQtty") > 0;

                    var suactions = _WMService.SUActionService.GetByOPKL2Id(lineD.GetValue<int>("Id"));
                    // There are two refusals. The first is a picked line with any action in
                    // progress. The second is a line whose actions are all in progress or released
                    // and whose Quantity is below picked plus released: Quantity 5 with PickQtty 3
                    // and RelQtty 4 fails, since 5 < 7.
                    if (suactions != null && suactions.Any(x => x.Status == SUAction.Enum.Status.InProgress) && picked)
                    {
                        throw new Exception("Updating SBO Picking List line for SU with In Process status is not possible!");
                    }
                    else if (suactions != null && suactions.Any() && suactions.All(x => x.Status == SUAction.Enum.Status.InProgress || x.Status == SUAction.Enum.Status.Released) && lineD.GetValue<double>("Quantity") < (k.GetValue<double>("PickQtty") + k.GetValue<double>("RelQtty")))
                    {
                        throw new Exception("Updating SBO Picking List line for SU with In Process status is not possible!");
                    }

                    // Here PKL2BinAbs is compared directly; lines whose bin is unchanged stop
                    // after the quantity checks.
                    bool absEntryChanged = k.GetValue<int>("PKL2BinAbs") != lineD.GetValue<int>("BinAbs");

                    if (!absEntryChanged)
                        continue;
                    // When the bin changed and every action is finished or cancelled, each action
                    // is removed; an empty list passes All but removes nothing.
                    if (suactions != null && suactions.All(x => x.Status == SUAction.Enum.Status.Finished || x.Status == SUAction.Enum.Status.Cancelled))
                    {
                        foreach (var suaction in suactions)
                        {
                            suaction.Remove();
                        }
                    }
                }
            }
        }
    }
}
