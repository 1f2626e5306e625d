/*
 * Predicates pick which sub-item rows of a business object match one storage-unit action line: by
 * item code alone, by item code and distribution number, or by bin, batch or serial and
 * storage-unit code.
 */
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.BusinessObjectUpdates;
using CylaLia.WMS.API.Services.PickAndPack;
using CylaLia.WMS.API.Services.SUAction;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
    public partial class PickAndPackUpdater : BusinessObjectUpdater
    {
        private sealed partial class StorageUnitLineFilter
        {
            /// <summary>
            /// Each predicate reads its item code, bin or storage-unit code from this line, so it
            /// must be set before any match runs.
            /// </summary>
            public StorageUnitAction suactionLine;
            public string distNumberInSU;
            /// <summary>
            /// Compared only by the bin check, while distNumberInSU serves the item check.
            /// </summary>
            public string batchOrSerial;

            internal bool MatchesItemAndDistNumber(SubBusinessItemContainer x)
            {
                return x["ItemCode"].ToString().Equals(suactionLine.ItemCode) && x["DistNumber"].ToString().Equals(distNumberInSU);
            }

            internal bool MatchesItem(SubBusinessItemContainer x)
            {
                return x["ItemCode"].ToString().Equals(suactionLine.ItemCode);
            }

            /// <summary>
            /// Rows lacking an ItemDetails property fail before any field is compared.
            /// </summary>
            internal bool MatchesBinBatchAndStorageUnit(SubBusinessItemContainer k)
            {
                return ((List<BusinessProperty>)k.Properties).Exists(q => q.Name.EqualsICIC("ItemDetails"))
                    && k["BinAbsEntry"] == suactionLine.BinAbs
                    && k["DistNumber"] == batchOrSerial
                    && k["SUCode"] == suactionLine.SUCode;
            }
        }

        private sealed partial class ItemBinFilter
        {
            public string itemCode;
            public int binAbs;
        }
    }
}
