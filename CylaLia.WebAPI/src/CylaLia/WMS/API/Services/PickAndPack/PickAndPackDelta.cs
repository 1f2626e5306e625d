/*
 * Carries one change of a pick list line's picked quantity, optionally tied to a storage unit.
 * PickAndPackActivityPushService books it on the pick list and turns it into a storage-unit
 * action. GeneratePickAndPackDeltaFromSUAction goes the other way: it rebuilds a delta from a
 * recorded action, taking unit of measure, factor and manage type from the parent business item's
 * first child line whose PickAbsEntry and PickLineNum match the action.
 */
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Services.SUAction;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// A change of the picked quantity of one pick list line (item, batch/serial, bin), optionally into or out of a storage unit.
    public class PickAndPackDelta
    {
        public int PickAndPackEntry { get; set; }
        public int PickAndPackLineNum { get; set; }
        /// <summary>
        /// Stays -1 unless set; GeneratePickAndPackDeltaFromSUAction copies it from the matching
        /// line or keeps -1.
        /// </summary>
        public int Pkl2LinNum { get; set; } = -1;
        public int BaseDocEntry { get; set; }
        public int BaseDocLineNum { get; set; }
        public int BaseDocumentType { get; set; }
        /// <summary>
        /// In the line's unit of measure and added to the pick list line's picked quantity;
        /// negative values unpick.
        /// </summary>
        public double DeltaQuantity { get; set; }
        /// <summary>
        /// Added to the batch, serial and bin allocation quantities and stored as the action's
        /// quantity.
        /// </summary>
        public double DeltaQuantityBaseUnit { get; set; }
        public double NumPerMsr { get; set; } = 1;
        public double RelQtty { get; set; }
        public double MaxQtyForExistingSU { get; set; }
        public string ItemCode { get; set; }
        public string MngMethod { get; set; }
        public string WhsCode { get; set; }
        /// <summary>
        /// Only a value above zero books a bin allocation on the pick list.
        /// </summary>
        public int BinAbs { get; set; }
        public string UoMCode { get; set; }
        public string BatchNumber { get; set; } = string.Empty;
        /// <summary>
        /// When both are set, the pick list books the serial while the unit content takes the
        /// batch.
        /// </summary>
        public string SerialNumber { get; set; } = string.Empty;
        public int SysNumber { get; set; }
        public int AbsEntry { get; set; }
        public int WMSLineNum { get; set; } = -1;
        public bool UseSalesUoMFromBaseDocument { get; set; }
        public bool IsChangeDistNumber { get; set; }
        public bool PreAllocated { get; set; }
        public SuActionType ActionType { get; set; }
        public string SUCode { get; set; }
        /// <summary>
        /// When empty, the recorded action uses SUCode as its root.
        /// </summary>
        public string RootSU { get; set; }
        public string SSCC { get; set; }
        public string NewSUMaster { get; set; }
        public string OldSUMaster { get; set; }

        /// The delta an existing SU action stands for, with the line data (UoM, bin, manage type) of the matching document line.
        public static PickAndPackDelta GeneratePickAndPackDeltaFromSUAction(StorageUnitAction action, BusinessItem parent, WMSConnection conn, bool useSalesUoMFromBaseDocument)
        {
            // With no child collection, or no line matching both keys, this is null and every
            // line-derived value below falls back to its default.
            var line = parent.Childs.Count == 0 ? null : parent.Childs[0].Properties.FirstOrDefault(l => l.GetValue<int>("PickAbsEntry", -1) == action.TransactionNum && l.GetValue<int>("PickLineNum", -1) == action.PickAndPackLineNum);
            double numPerMsr = line?.GetValue<double>("NumPerMsr", 1) ?? 1;
            // A zero factor would make DeltaQuantity infinite or NaN, so it counts as 1; with 24
            // base units and NumPerMsr 12, DeltaQuantity is 2.
            if (numPerMsr == 0) numPerMsr = 1;
            return new PickAndPackDelta
            {
                PickAndPackEntry = action.TransactionNum,
                PickAndPackLineNum = action.PickAndPackLineNum,
                BaseDocEntry = action.BaseDocEntry,
                BaseDocLineNum = action.BaseDocLineNum,
                BaseDocumentType = action.BaseDocumentType,
                ItemCode = action.ItemCode,
                BatchNumber = action.BatchNumber ?? string.Empty,
                SerialNumber = action.SerialNumber ?? string.Empty,
                AbsEntry = action.AbsEntry,
                BinAbs = action.BinAbs,
                WhsCode = action.WhsCode ?? line?.GetValue<string>("WhsCode", null),
                SUCode = action.SUCode,
                RootSU = action.RootSU,
                SSCC = action.SSCC,
                ActionType = action.ActionType,
                DeltaQuantityBaseUnit = action.QuantityBaseUnit,
                DeltaQuantity = action.QuantityBaseUnit / numPerMsr,
                NumPerMsr = numPerMsr,
                UoMCode = line?.GetValue<string>("UoM", null),
                MngMethod = line?.GetValue<string>("ManageType", null) ?? conn.GetManageType(action.ItemCode),
                Pkl2LinNum = line?.GetValue<int>("Pkl2LinNum", -1) ?? -1,
                UseSalesUoMFromBaseDocument = useSalesUoMFromBaseDocument
            };
        }
    }
}
