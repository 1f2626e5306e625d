/*
 * Predicate helpers for matching sub-lines of an inventory transfer against a storage unit action
 * line. StorageUnitLineMatch carries the action line, a distribution number, a batch-or-serial
 * value and a parent sub-line in public fields, and each method tests one container against some
 * of them, so the fields it reads must be set first. OutFromStorageUnitLineMatch matches lines
 * flagged as out-from-SU with a given line id.
 */
using System;
using System.Collections.Immutable;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Services.SUAction;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class InventoryTransferUpdater : BusinessObjectUpdater
    {
        private sealed partial class StorageUnitLineMatch
        {
            public StorageUnitAction suactionLine;
            public string distNumberInSU;
            public dynamic batchOrSerial;
            public SubBusinessItemContainer subLineParent;

            /// <summary>
            /// Item code and distribution number are compared case-sensitively, unlike the SU code
            /// checks below, which use EqualsICIC.
            /// </summary>
            internal bool MatchesItemAndDistNumber(SubBusinessItemContainer x)
            {
                return x["ItemCode"].ToString().Equals(suactionLine.ItemCode)
                       && x["DistNumber"].ToString().Equals(distNumberInSU);
            }

            internal bool MatchesItem(SubBusinessItemContainer x)
            {
                return x["ItemCode"].ToString().Equals(suactionLine.ItemCode);
            }

            internal bool MatchesStorageUnitInStu(SubBusinessItemContainer k)
            {
                // The property check runs first, so GetValue is reached only on containers that
                // have SUCode; a match also requires UoM STU.
                return k.Properties.Exists(p => p.Name.EqualsICIC("SUCode"))
                       && k.GetValue<string>("SUCode").EqualsICIC(suactionLine.SUCode)
                       && k.GetValue<string>("UoM").EqualsICIC("STU");
            }

            internal bool MatchesFromStorageUnit(SubBusinessItemContainer k)
            {
                // Since batchOrSerial is dynamic, the DistNumber equality is bound at runtime.
                return k.Properties.Exists(q => q.Name.EqualsICIC("FromSUCode"))
                       && k["DistNumber"] == batchOrSerial
                       && k["FromSUCode"] == suactionLine.SUCode;
            }

            internal bool MatchesParentLine(SubBusinessItemContainer k)
            {
                return k.GetValue<int>("LineId") == subLineParent["LineId"];
            }
        }

        private sealed class OutFromStorageUnitLineMatch
        {
            public int itemDetailsLineId;

            internal bool Matches(SubBusinessItemContainer x)
            {
                // Needs the OutFromSU property present and true, plus a LineId equal to
                // itemDetailsLineId.
                return x.Properties.Exists(prp => prp.Name.EqualsICIC("OutFromSU"))
                       && x.GetValue<bool>("OutFromSU")
                       && x.GetValue<int>("LineId") == itemDetailsLineId;
            }
        }
    }
}
