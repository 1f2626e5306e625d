using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Connection.Queries
{
    /// One item's master data.
    public class ItemQuery : RowQuery<ItemQuery>
    {
        public ItemQuery(WMSConnection connection, string itemCode) : base(connection)
        {
            ByItemCode(itemCode);
        }

        protected override string Sql => "SELECT \"ItemCode\", \"ItemName\", \"ManBtchNum\", \"ManSerNum\", \"InvntryUom\", \"UgpEntry\" FROM \"OITM\"";

        /// The item with the values an item step shows; null when the item does not exist.
        public new ItemDetails FindBusinessItem()
        {
            var row = FindBusinessItems().FirstOrDefault();
            return row == null ? null : new ItemDetails { Properties = row.Properties };
        }
    }

    /// An item with the open purchase order items of its vendor and its units of measure.
    public class ItemDetails : SubBusinessItemContainer
    {
        public List<string> PurchaseOrder { get; set; }
        public Dictionary<int, SubBusinessItemContainer> MultipleUnitsOfMeasurements { get; set; }
    }
}
