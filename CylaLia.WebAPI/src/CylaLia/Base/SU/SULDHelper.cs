using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.SU
{
    /// The line data of storage units picked for the manufacturing add-on's pick orders: a unit (by its code) with its item (Item), where it
    /// is (WhsCode, ToBinManaged, ToBinAbs), its content by item (ItemsInPackages, with the unit's bin) and the open pick order lines that
    /// want its items from its warehouse (PickOrderLines; ProductionOrderLines the manufacturing order lines they are for). A pick order line's
    /// WMSLineNum is PickLineKey(DocEntry, LineId). Units are kept until evaluated again or invalidated.
    public class SULDHelper
    {
        private readonly Dictionary<string, LicensePlate> units = new Dictionary<string, LicensePlate>(StringComparer.OrdinalIgnoreCase);

        public SULDHelper(WMSConnection connection)
        {
            Connection = connection;
        }

        public WMSConnection Connection { get; }

        public static int PickLineKey(int docEntry, int lineId) => docEntry * 1000 + lineId;

        public static (int DocEntry, int LineId) PickLine(int key) => (key / 1000, key % 1000);

        /// The unit of that code when the predicate takes it (null else, or when there is none); with conditions (on WMSLineNum) the pick
        /// order lines that meet them, as PickOrderLines and PickOrderDetails of an unnamed unit.
        public LicensePlate Find(string code, Func<LicensePlate, bool> predicate = null, List<MSIWhereConditions> conditions = null)
        {
            if (conditions != null)
            {
                var keys = conditions.Where(c => c.ColumnName == "WMSLineNum").Select(c => Convert.ToInt32(c.Value)).ToList();
                var lines = PickOrderLines("", "", null).Where(l => keys.All(k => l.GetValue<int>("WMSLineNum") == k)).ToList();
                var found = new LicensePlate();
                found.SubBusinessItems.Add(new SubBusinessItem { Id = "PickOrderLines", Properties = lines });
                found.SubBusinessItems.Add(new SubBusinessItem { Id = "PickOrderDetails", Properties = lines });
                return found;
            }
            if (!units.TryGetValue(code, out var su) || su.Invalidated)
            {
                su = Load(code);
                if (su == null)
                    return null;
                units[code] = su;
            }
            return predicate == null || predicate(su) ? su : null;
        }

        /// The unit is read again (with its pick order lines) at its next Find.
        public void Evaluate(string code, int objectKey) => units.Remove(code);

        private LicensePlate Load(string code)
        {
            var su = new SUManager(Connection).GetSU(code);
            if (su == null)
                return null;
            string whsCode = su["WhsCode"];
            int binAbs = su.GetValue("BinAbs", 0);
            var content = su.Childs.Count > 0 ? su.Childs[0].Properties.Where(l => l.GetValue("ItemType", "IT") == "IT").ToList() : new List<SubBusinessItemContainer>();
            su["Code"] = su.SUCode;
            su["Item"] = new ItemIndex(content.Select(l => l.GetValue<string>("ItemCode")).FirstOrDefault(), whsCode);
            su["ToBinManaged"] = Connection.BinEnabled(whsCode);
            su["ToBinAbs"] = binAbs;
            var packages = content.Select(contentLine =>
            {
                var item = new SubBusinessItemContainer();
                item["Item"] = contentLine.GetValue<string>("ItemCode");
                item["Quantity"] = contentLine.GetValue<double>("Quantity");
                var bin = new SubBusinessItemContainer();
                bin["BinAbsEntry"] = binAbs;
                bin["Quantity"] = contentLine.GetValue<double>("Quantity");
                item.BinAllocations.Add(bin);
                return item;
            }).ToList();
            var pickLines = content.SelectMany(l => PickOrderLines(l.GetValue<string>("ItemCode"), whsCode,
                l.SubLines.Select(b => b.GetValue("DistNumber", "")).FirstOrDefault(b => b != ""))).ToList();
            var productionLines = pickLines.Select(pickLine =>
            {
                var line = new SubBusinessItemContainer();
                line["WMSLineNum"] = pickLine["WMSLineNum"];
                line["ParentWMSLineNum"] = pickLine["WMSLineNum"];
                line["ID"] = pickLine["ID"];
                line["DocEntry"] = pickLine["BaseEntry"];
                line["LineNum"] = pickLine["BaseLine"];
                return line;
            }).ToList();
            su.SubBusinessItems.Add(new SubBusinessItem { Id = "ItemsInPackages", Properties = packages });
            su.SubBusinessItems.Add(new SubBusinessItem { Id = "PickOrderLines", Properties = pickLines });
            su.SubBusinessItems.Add(new SubBusinessItem { Id = "ProductionOrderLines", Properties = productionLines });
            return su;
        }

        /// The open pick orders' lines (of the item from the warehouse, when given); distNumber the unit's batch of the item.
        private List<SubBusinessItemContainer> PickOrderLines(string itemCode, string whsCode, string distNumber) =>
            Connection.ExecuteList("SELECT L.\"DocEntry\", L.\"LineId\", L.\"U_LineNum\", L.\"U_ItemCode\", L.\"U_SrcWhsCode\", L.\"U_PlannedQty\", L.\"U_PickedQty\", L.\"U_BaseEntry\", L.\"U_BaseLineNo\" "
                + "FROM \"@CT_PF_POR1\" L JOIN \"@CT_PF_OPOR\" H ON H.\"DocEntry\" = L.\"DocEntry\" WHERE H.\"U_Status\" = 'O' AND (@p0 = '' OR L.\"U_ItemCode\" = @p0) "
                + "AND (@p1 = '' OR L.\"U_SrcWhsCode\" = @p1) ORDER BY L.\"DocEntry\", L.\"LineId\"", Args(itemCode, whsCode), out int count)
            .Select(row =>
            {
                var line = new SubBusinessItemContainer();
                int key = PickLineKey(row.GetValue<int>("DocEntry"), row.GetValue<int>("LineId"));
                line["WMSLineNum"] = key;
                line["LineId"] = key;
                line["ID"] = row.GetValue<int>("LineId");
                line["LineNum"] = row.GetValue<int>("U_LineNum");
                line["DocEntry"] = row.GetValue<int>("DocEntry");
                line["ItemCode"] = row.GetValue<string>("U_ItemCode");
                line["WhsCode"] = row.GetValue<string>("U_SrcWhsCode");
                line["PlannedQty"] = row.GetValue<double>("U_PlannedQty");
                line["PickedQty"] = row.GetValue<double>("U_PickedQty");
                line["BaseEntry"] = row.GetValue<int>("U_BaseEntry");
                line["BaseLine"] = row.GetValue<int>("U_BaseLineNo");
                line["DistNumber"] = distNumber ?? "";
                var bin = new SubBusinessItemContainer();
                bin["WMSLineNum"] = key;
                line.BinAllocations.Add(bin);
                return line;
            }).ToList();
    }
}
