/*
 * Predicates test sub-lines and storage units against a target unit's warehouse and bin, or
 * against an item code and bin; each filter's fields must be set before its predicates run.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using System;

namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        private sealed partial class SuToSaveFilter
        {
            internal BusinessItem suToSave;

            /// <summary>
            /// Only lines whose UoM is not "STU" and whose LineId is -2 qualify; they match when
            /// their source warehouse differs case-insensitively or their bin entry differs.
            /// </summary>
            internal bool IsForeignLine(SubBusinessItemContainer ln) => ln["UoM"] != "STU" && ln["LineId"] == -2 &&
                        (!ln.GetValue<string>("FromWhsCode").Equals(suToSave["WhsCode"], StringComparison.InvariantCultureIgnoreCase) ||
                        ln["BinAbsEntry"] != suToSave["BinAbs"]);
            /// <summary>
            /// A BinAbs of -1 on the other unit never counts as a bin mismatch, leaving only a
            /// warehouse difference.
            /// </summary>
            internal bool IsAddedElsewhere(LicensePlate su) => su.Header.GetValue<int>("SUAction") == 1 &&
                    (!((BusinessItem)su).GetValue<string>("WhsCode").Equals(suToSave["WhsCode"], StringComparison.InvariantCultureIgnoreCase) ||
                    (((BusinessItem)su)["BinAbs"] != suToSave["BinAbs"] && ((BusinessItem)su)["BinAbs"] != -1));
        }

        private sealed class SuInfoItemFilter
        {
            public string itemCode;
            public int binAbs;
            /// <summary>
            /// Each Exists check short-circuits ahead of its GetValue, so lines lacking BinAbsEntry
            /// or AddedInSuInfo are rejected without being read.
            /// </summary>
            internal bool MatchesItemAndBin(SubBusinessItemContainer x) => x.GetValue<string>("ItemCode").EqualsICIC(this.itemCode) && x.Properties.Exists(prp => prp.Name.EqualsICIC("BinAbsEntry")) &&
                    x.GetValue<int>("BinAbsEntry") == this.binAbs && x.Properties.Exists(prp => prp.Name.EqualsICIC("AddedInSuInfo")) && x.GetValue<bool>("AddedInSuInfo");
            internal bool MatchesItem(SubBusinessItemContainer x) => x.GetValue<string>("ItemCode").EqualsICIC(this.itemCode) && x.Properties.Exists(prp => prp.Name.EqualsICIC("AddedInSuInfo")) && x.GetValue<bool>("AddedInSuInfo");
        }

        private sealed partial class SuInfoBatchFilter
        {
            public string itemCode;
            public string distNumber;
            public int binAbs;
        }
    }
}
