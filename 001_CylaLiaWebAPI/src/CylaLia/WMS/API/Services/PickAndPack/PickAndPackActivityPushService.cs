using System;
using System.Collections.Generic;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Services.SUAction.Options;
using SAPbobsCOM;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Pushes pick-and-pack deltas that touch storage units: books the picked quantity on the pick list and records
    /// the storage-unit action of each delta, all in one transaction.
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
                        new SUManager(conn).SaveSU(su);
                    }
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
            BinAbs = delta.BinAbs,
            WhsCode = delta.WhsCode,
            QuantityBaseUnit = delta.DeltaQuantityBaseUnit
        };
    }
}
