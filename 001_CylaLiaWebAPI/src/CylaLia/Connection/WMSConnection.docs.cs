using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.RuleManagers.Groups;
using CylaLia.Connection.Queries;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Connection
{
    public partial class WMSConnection
    {
        /// The tables of the objects read by name.
        private static readonly Dictionary<string, string> ObjectTables = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "SU", "@CT_WMS_OSTU" }
        };

        /// The first object of that kind (SU: storage unit) the rules match, its row as the header; an empty header (Main.Exists NOT_EXISTS) when none does.
        public BusinessItem GetObjectsBy(string objectName, RuleGroupManager rules)
        {
            if (!ObjectTables.TryGetValue(objectName ?? "", out var table)) throw new ArgumentException("Unknown object " + objectName, nameof(objectName));
            var parameters = new Dictionary<string, object>();
            string where = rules.ToSql(parameters);
            var row = ExecuteMultiFieldQuery("SELECT * FROM \"" + table + "\"" + where + " ORDER BY \"DocEntry\"", parameters);
            return new BusinessItem { Header = row.Header };
        }

        /// The document lines tables of the object types a step deletes lines of.
        private static readonly Dictionary<int, string> LineTables = new Dictionary<int, string>
        {
            { 18, "PCH1" }, { 19, "RPC1" }, { 20, "PDN1" }, { 21, "RPD1" }, { 22, "POR1" }, { 112, "DRF1" }
        };

        public LicensePlateQuery DILicensePlates() => new LicensePlateQuery(this);
        public BatchQuery DIBatches() => new BatchQuery(this);
        public SerialNumberQuery DISerialNumbers() => new SerialNumberQuery(this);
        public LocationQuery Locations() => new LocationQuery(this);
        public ItemQuery Item(string itemCode) => new ItemQuery(this, itemCode);

        /// The quantity of the item still open on the vendor's open purchase orders.
        public double OpenPurchaseOrderItemQuantity(string cardCode, string itemCode) =>
            ExecuteScalar<double>("SELECT COALESCE(SUM(L.\"OpenQty\"), 0) FROM \"POR1\" L INNER JOIN \"OPOR\" H ON H.\"DocEntry\" = L.\"DocEntry\" " +
                "WHERE H.\"CardCode\" = @p0 AND L.\"ItemCode\" = @p1 AND L.\"LineStatus\" = 'O' AND H.\"DocStatus\" = 'O'", Args(cardCode ?? "", itemCode ?? ""));

        /// Deletes a stored line of a document of that object type; a document not stored yet (DocEntry 0) has none.
        public void DeleteLine(int docType, int docEntry, int lineId)
        {
            if (docEntry <= 0) return;
            if (!LineTables.TryGetValue(docType, out var table)) throw new ArgumentException("No lines table for object type " + docType, nameof(docType));
            ExecuteNonquery("DELETE FROM \"" + table + "\" WHERE \"DocEntry\" = @p0 AND \"LineNum\" = @p1", Args(docEntry, lineId));
        }

        /// Whether any warehouse uses bin locations.
        public bool UseBinLocations() => ExecuteScalar<int>("SELECT COUNT(*) FROM \"OWHS\" WHERE \"BinActivat\" = 'Y'") > 0;

        /// The units of measure of the item's group: UomLineEntry the unit, BaseUomLine the group's base unit.
        public List<SubBusinessItemContainer> UnitOfMeasurementsForItem(string itemCode) =>
            ExecuteList("SELECT U.\"UomEntry\" AS \"UomLineEntry\", G.\"BaseUom\" AS \"BaseUomLine\", U.\"AltQty\", U.\"BaseQty\", M.\"UomCode\" " +
                "FROM \"OITM\" I INNER JOIN \"UGP1\" U ON U.\"UgpEntry\" = I.\"UgpEntry\" INNER JOIN \"OUGP\" G ON G.\"UgpEntry\" = U.\"UgpEntry\" " +
                "LEFT JOIN \"OUOM\" M ON M.\"UomEntry\" = U.\"UomEntry\" WHERE I.\"ItemCode\" = @p0 ORDER BY U.\"LineNum\"", Args(itemCode ?? ""), out int _)
                .Select(r => new SubBusinessItemContainer { Properties = r.Header }).ToList();

        /// The bin of that AbsEntry in the warehouse; null when the warehouse has no such bin.
        public SubBusinessItemContainer GetBinByLocationInWarehouse(int binAbs, string whsCode) =>
            Locations().WithFilter(q => q.ByBin(binAbs)).ByWarehouse(whsCode).FindBusinessItem();

        /// Whether the batch or serial of the item has stock in the bin (in the warehouses without bins, BinAbs 0).
        public bool HasQuantityForItemBinCombination(string itemCode, string distNumber, int binAbs) =>
            DISerialNumbers().ByItemCode(itemCode).ByDistNumber(distNumber).ByBin(binAbs).FindBusinessItem() != null
            || DIBatches().ByItemCode(itemCode).ByDistNumber(distNumber).ByBin(binAbs).FindBusinessItem() != null;
    }
}
