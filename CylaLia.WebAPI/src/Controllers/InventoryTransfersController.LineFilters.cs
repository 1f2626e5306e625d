/*
 * Nested helper classes that hold one reference value in a public field and test data containers
 * against it. The containers are read by key, for example ItemCode, UoM, WhsCode, WMSLineNum or
 * SUCode. The caller must set the field before calling a predicate, because the predicates read it
 * directly. TransferContext and FifoBinsState only carry values, and FifoBinsState reaches
 * TransferContext through its context field.
 */
using CylaLia.WMS.API.Queries.Items;
using System;
using System.Collections.Generic;
using CylaLia.Base.Extensions;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : CylaLia.Base.BaseController
    {
        private sealed partial class ItemUoMFilter
        {
            internal bool MatchesItemAndUoM(IndexedItem<CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer, int> ln)
            {
                // Both the item code and the unit of measure must match, ignoring case under
                // invariant culture rules.
                return ln.Item["ItemCode"].Equals(this.itemCode, StringComparison.InvariantCultureIgnoreCase)
                    && ln.Item["UoM"].Equals(this.uoM, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        private sealed class SameWarehouseFilter
        {
            /// <summary>
            /// Must be assigned before IsSameWarehouse runs, since that method reads its WhsCode as
            /// the reference warehouse.
            /// </summary>
            public LicensePlate su;

            public SameWarehouseFilter()
            {
            }

            internal bool IsSameWarehouse(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer k)
            {
                // The comparison ignores case, so WH01 and wh01 count as the same warehouse.
                return k["WhsCode"].Equals(this.su["WhsCode"], StringComparison.InvariantCultureIgnoreCase);
            }
        }

        private sealed class LineNumberFilter
        {
            /// <summary>
            /// Set this before calling any of the three predicates, which all compare a line's
            /// WMSLineNum with it.
            /// </summary>
            public int wmsLineNum;

            public LineNumberFilter()
            {
            }

            internal bool IsLine(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer ln)
            {
                return ln["WMSLineNum"] == this.wmsLineNum;
            }

            internal bool HasLineNum(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer ln)
            {
                return ln["WMSLineNum"] == this.wmsLineNum;
            }

            internal bool IsIndexedLine(IndexedItem<CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer, int> ln)
            {
                // Same test as IsLine, applied to the item wrapped by an indexed line.
                return ln.Item["WMSLineNum"] == this.wmsLineNum;
            }
        }

        private sealed class StorageUnitFilter
        {
            public string SUCode;

            public StorageUnitFilter()
            {
            }

            internal bool HasItemCode(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer p)
            {
                return p.Properties["ItemCode"] == this.SUCode;
            }

            internal bool HasStorageUnit(CylaLia.WebAPI.Model.BusinessItem.LicensePlate z)
            {
                // A null or empty SUCode lets every plate pass. Otherwise the plate's SUCode value
                // is compared with ==.
                return string.IsNullOrEmpty(this.SUCode) || z["SUCode"] == this.SUCode;
            }
        }

        private sealed class LineNumFilter
        {
            public int wmsLineNum;

            public LineNumFilter()
            {
            }

            internal bool IsLine(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer ln)
            {
                // Reads WMSLineNum through GetValue as a typed int instead of through the indexer.
                return ln.GetValue<int>("WMSLineNum") == this.wmsLineNum;
            }
        }

        private sealed partial class WmsLineFilter
        {
            public int wmsLineNum;

            public WmsLineFilter()
            {
            }

            internal bool IsLine(CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer ln)
            {
                return ln["WMSLineNum"] == this.wmsLineNum;
            }
        }

        private sealed class StorageUnitCodeFilter
        {
            public string suCode;

            internal bool HasSUCode(LicensePlate k)
            {
                // A plate with no SUCode value is read as an empty string before the comparison.
                return k.GetValue<string>("SUCode", string.Empty).EqualsICIC(this.suCode);
            }
        }

        private sealed partial class TransferContext
        {
            /// <summary>
            /// Holds values for one transfer, which FifoBinsState reaches through its context
            /// field.
            /// </summary>
            public int docEntry;

            public bool isPFInstalled;

            public TransactionWMS transactionWMS;

            public bool stockTransferSkipSAPAllocationQuantity;

            public bool deliverySkipSAPAllocationQuantity;

            public BusinessItem value;

            public bool managerExtraFieldSQLInMainListItemOnTransaction;

            public string sqlQueryOne;

            public string sqlQueryTwo;

            public SubBusinessItem from;
        }

        private sealed partial class FifoBinsState
        {
            public int i;

            /// <summary>
            /// Dictionary keys are unique, so each ItemWhsManage key holds exactly one string.
            /// </summary>
            public Dictionary<ItemWhsManage, string> itemFIFOBinsWitnOnHandQty;

            public TransferContext context;
        }
    }
}
