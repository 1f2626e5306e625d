using System;
using System.Collections.Generic;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Services.SUAction.Options;
using SAPbobsCOM;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Pushes pick-and-pack deltas that touch storage units: books the picked quantity on the pick list and records
    /// the storage-unit action of each delta, all in one transaction. A new unit is saved as made on the pick list (CR:
    /// not yet available for other operations); what is packed into it is put into its content, at the warehouse picked from.
    public class PickAndPackActivityPushService : IActivityPushService<PickAndPackDelta>
    {
        private readonly IActivityValidator<PickAndPackDelta> validator;
        private readonly IStorageUnitActionTypeService storageUnitActionTypeService;

        public PickAndPackActivityPushService(IActivityValidator<PickAndPackDelta> validator, IStorageUnitActionTypeService storageUnitActionTypeService)
        {
            this.validator = validator;
            this.storageUnitActionTypeService = storageUnitActionTypeService;
        }

        public ActivityResult<PickAndPackActivity> Push(PickAndPackDelta delta, WMSConnection conn, SUActionOptions options)
        {
            var result = PushAll(new List<PickAndPackDelta> { delta }, conn, options);
            return result.Success ? ActivityResult<PickAndPackActivity>.Ok(result.Item[0]) : ActivityResult<PickAndPackActivity>.Error(result.ErrorMessage);
        }

        public ActivityResult<List<PickAndPackActivity>> PushBulkForExistingSU(List<PickAndPackDelta> deltas, WMSConnection conn, PickFromExistingSUOptions options) =>
            PushAll(deltas, conn, options);

        private ActivityResult<List<PickAndPackActivity>> PushAll(List<PickAndPackDelta> deltas, WMSConnection conn, SUActionOptions options)
        {
            foreach (var delta in deltas)
            {
                var error = validator.Validate(delta, conn);
                if (error != null)
                    return ActivityResult<List<PickAndPackActivity>>.Error(options?.Translator?.Translate(error) ?? error);
            }
            var done = new List<PickAndPackActivity>();
            bool own = !conn.InTransaction;
            try
            {
                if (own) conn.StartTransaction();
                foreach (var delta in deltas)
                {
                    if (delta.PickAndPackEntry > 0 && delta.DeltaQuantity != 0)
                        PickAndPackFactory.GetPickAndPackDocumentService(conn, delta.PickAndPackEntry, options?.Translator)
                            .PushDelta(delta, conn, options?.DocumentsTools, options?.AllowPickListWithEmptyBinLocation ?? false);
                    if (options is CreateSUOptions create)
                    {
                        var su = SUTools.GetEmptyStorageUnit();
                        su["SUCode"] = delta.SUCode; su["SSCC"] = create.SSCC ?? ""; su["CardCode"] = create.CardCode ?? ""; su["WhsCode"] = delta.WhsCode ?? "";
                        su["NetWgt"] = create.NetWgt; su["GrossWgt"] = create.GrossWgt;
                        new SUManager(conn).SaveSU(su, status: "CR");
                    }
                    if (options is AddItemToSUOptions && delta.DeltaQuantity != 0)
                        AddToContent(conn, delta);
                    var action = storageUnitActionTypeService.Add(ToAction(delta, ActionTypeOf(delta, options)), conn);
                    done.Add(new PickAndPackActivity { Delta = delta, StorageUnitActions = { action } });
                }
                if (own) conn.EndTransaction(BoWfTransOpt.wf_Commit);
                return ActivityResult<List<PickAndPackActivity>>.Ok(done);
            }
            catch (Exception ex)
            {
                if (own && conn.InTransaction) conn.EndTransaction(BoWfTransOpt.wf_RollBack);
                return ActivityResult<List<PickAndPackActivity>>.Error(ex.Message);
            }
        }

        /// Puts the delta's item (its batch or serial) into the unit's content; the unit takes the warehouse picked from when it has none.
        private static void AddToContent(WMSConnection conn, PickAndPackDelta delta)
        {
            var manager = new SUManager(conn);
            var su = manager.GetSU(delta.SUCode, false) ?? throw new InvalidOperationException("SU " + delta.SUCode + " does not exist");
            if (string.IsNullOrEmpty(su.GetValue<string>("WhsCode")))
                su["WhsCode"] = delta.WhsCode;
            var row = new SubBusinessItemContainer();
            row["ItemCode"] = delta.ItemCode; row["ItemType"] = "IT"; row["ManageType"] = delta.MngMethod; row["UoM"] = delta.UoMCode;
            row["DistNumber"] = string.IsNullOrEmpty(delta.BatchNumber) ? delta.SerialNumber : delta.BatchNumber; row["SnOrBtnAbs"] = delta.AbsEntry;
            row["Quantity"] = delta.DeltaQuantityBaseUnit;
            var line = new SubBusinessItemContainer();
            line["ItemCode"] = delta.ItemCode; line["ItemType"] = "IT";
            line.SubLines.Add(row);
            su.Childs[0].Properties.Add(line);
            manager.SaveSU(su);
        }

        private static SuActionType ActionTypeOf(PickAndPackDelta delta, SUActionOptions options)
        {
            if (options is CreateSUOptions || delta.ActionType == SuActionType.NewSU) return SuActionType.CreateNewSU;
            // Picks from an existing unit keep one action type with signed quantities, so their sums net out per unit.
            if (options is PickFromExistingSUOptions) return SuActionType.PickFromExistingSU;
            return delta.ActionType == SuActionType.Issue ? SuActionType.Issue : SuActionType.InsertToNewSU;
        }

        private static StorageUnitAction ToAction(PickAndPackDelta delta, SuActionType type) => new StorageUnitAction
        {
            ActionType = type,
            SUCode = delta.SUCode,
            RootSU = string.IsNullOrEmpty(delta.RootSU) ? delta.SUCode : delta.RootSU,
            SSCC = delta.SSCC,
            TransactionNum = delta.PickAndPackEntry,
            PickAndPackLineNum = delta.PickAndPackLineNum,
            BaseDocEntry = delta.BaseDocEntry,
            BaseDocLineNum = delta.BaseDocLineNum,
            BaseDocumentType = delta.BaseDocumentType,
            ItemCode = delta.ItemCode,
            BatchNumber = delta.BatchNumber,
            SerialNumber = delta.SerialNumber,
            AbsEntry = delta.AbsEntry,
            // What is packed into a new unit from no bin takes BinAbs -1, as the pick list's sub lines without a bin have it
            // (FillLineDetails), so the pick-and-pack updater takes the packed quantity off the sub line it was picked on.
            BinAbs = type == SuActionType.InsertToNewSU && delta.BinAbs <= 0 ? -1 : delta.BinAbs,
            WhsCode = delta.WhsCode,
            QuantityBaseUnit = delta.DeltaQuantityBaseUnit
        };
    }
}
