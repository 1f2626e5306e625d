using System;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Services.SUAction;

namespace CylaLia.WMS.API.Tools
{
    /// Helpers the document updaters use to place a storage-unit action on the document's lines.
    public static class SUActionTools
    {
        /// The item line of the document the action belongs to: same item and pick list line (or base document line),
        /// and the same bin where the line is tied to one.
        public static Func<SubBusinessItemContainer, bool> FindLineInParent(StorageUnitAction action) =>
            line => FindLineInParentWithoutBinChecking(action)(line)
                && (action.BinAbs <= 0 || line.GetValue<int>("PKL2BinAbs", 0) <= 0 || line.GetValue<int>("PKL2BinAbs", 0) == action.BinAbs);

        public static Func<SubBusinessItemContainer, bool> FindLineInParentWithoutBinChecking(StorageUnitAction action) =>
            line => !line.GetValue<string>("ItemType", string.Empty).EqualsICIC("SU")
                && line.GetValue<string>("ItemCode", string.Empty).EqualsICIC(action.ItemCode)
                && (line.GetValue<int>("PickAbsEntry", -1) > 0 && action.TransactionNum > 0
                    ? line.GetValue<int>("PickAbsEntry", -1) == action.TransactionNum && line.GetValue<int>("PickLineNum", -1) == action.PickAndPackLineNum
                    : action.BaseDocEntry <= 0 || line.GetValue<int>("BaseDocEntry", -1) == action.BaseDocEntry && line.GetValue<int>("BaseDocLineNum", -1) == action.BaseDocLineNum);

        /// The WMS manage type ("BN", "SN" or "None") of a manage type given either way ("B"/"S"/"N" or "BN"/"SN"/"None").
        public static string GetManageTypeWMS(string manageType)
        {
            if (manageType.EqualsICIC("B") || manageType.EqualsICIC("BN")) return "BN";
            if (manageType.EqualsICIC("S") || manageType.EqualsICIC("SN")) return "SN";
            return "None";
        }

        /// The item manage type ("B", "S" or "N") of a WMS manage type.
        public static string GetManageType(string manageTypeWms)
        {
            var wms = GetManageTypeWMS(manageTypeWms);
            return wms == "BN" ? "B" : wms == "SN" ? "S" : "N";
        }
    }
}
