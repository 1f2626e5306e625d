using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.Base.SU
{
    /// Helpers between storage units and the documents they are put on.
    public partial class SUTools
    {
        public WMSConnection Connection { get; set; }

        public static SUTools GetManager() => new SUTools();

        /// Drops the SU content recorded for a line of a base document: its SU action rows (@CT_WMS_OSUA) are cancelled; onlyOpen: the open ones only.
        public void DeleteSUContents(int baseDocumentId, int wmsLineNum, bool onlyOpen) =>
            Connection.ExecuteNonquery("UPDATE \"@CT_WMS_OSUA\" SET \"U_Status\" = 'C' WHERE \"U_BaseEntry\" = @p0 AND \"U_BaseLine\" = @p1"
                + (onlyOpen ? " AND \"U_Status\" = 'O'" : " AND \"U_Status\" <> 'C'"), WMSConnection.Args(baseDocumentId, wmsLineNum));

        /// Releases the storage-unit content taken for a line of a document in progress: its open SU action rows (@CT_WMS_OSUA, no base document yet) are cancelled.
        public void RemoveAlloced(WMSConnection conn, int wmsLineNum) =>
            conn.ExecuteNonquery("UPDATE \"@CT_WMS_OSUA\" SET \"U_Status\" = 'C' WHERE \"U_BaseLine\" = @p0 AND COALESCE(\"U_BaseEntry\", 0) <= 0 AND \"U_Status\" = 'O'",
                WMSConnection.Args(wmsLineNum));

        /// Clears the enabled flag of a document line after its unit was taken off. The only such flags are the document's own
        /// (EnableArea, which the caller resets on every line), so there is nothing left to clear here.
        public void ClearEnabled(int wmsLineNum)
        {
        }

        /// A new, empty storage unit (no code yet: it gets one when saved).
        public static LicensePlate GetEmptyStorageUnit()
        {
            var su = new LicensePlate();
            su["SUCode"] = "";
            su["Status"] = "O";
            su.Childs.Add(new SubBusinessItem { Id = "Content" });
            return su;
        }

        /// The storage units of the list with their content read from the database where the client sent only the header
        /// (no content lines); with recursive also the units inside them.
        public List<LicensePlate> GetLicensePlateFromShortValue(WMSConnection conn, List<LicensePlate> licensePlates, bool recursive = false) =>
            (licensePlates ?? new List<LicensePlate>()).Select(lp => GetLicensePlateFromShortValue(conn, lp, recursive)).ToList();

        public LicensePlate GetLicensePlateFromShortValue(WMSConnection conn, LicensePlate licensePlate, bool recursive = false)
        {
            if (licensePlate == null) return null;
            if (licensePlate.Childs.Count == 0 || licensePlate.Childs[0].Properties.Count == 0)
            {
                var stored = new SUManager(conn ?? Connection).GetSU(licensePlate.GetValue<string>("SUCode"), recursive);
                if (stored != null)
                {
                    foreach (var p in licensePlate.Header) stored.Header.SetValue(p.Name, (object)p.Value);
                    licensePlate = stored;
                }
            }
            if (recursive) licensePlate.LicensePlates = GetLicensePlateFromShortValue(conn, licensePlate.LicensePlates, true);
            return licensePlate;
        }

        /// Every item line (ItemType IT) of the unit and of the units inside it, recursively.
        public static IEnumerable<SubBusinessItemContainer> ItemLines(BusinessItem su) =>
            (su.Childs.Count == 0 ? Enumerable.Empty<SubBusinessItemContainer>() : su.Childs[0].Properties.Where(l => l.GetValue("ItemType", "IT") == "IT"))
            .Concat(su.LicensePlates.SelectMany(ItemLines));

        /// Adds to items each item (code, warehouse, unit) the unit holds, once.
        public void ListItemInSU(LicensePlate su, List<ItemIndex> items)
        {
            foreach (var l in ItemLines(su))
            {
                var index = new ItemIndex(l.GetValue<string>("ItemCode"), l.GetValue("WhsCode", su.GetValue<string>("WhsCode")), l.GetValue<string>("UoM") ?? l.GetValue<string>("Uom"));
                if (!items.Contains(index)) items.Add(index);
            }
        }

        /// Adds the unit's quantity of each item code to itemList.
        public Dictionary<string, double> ListItemWithQtyInSU(LicensePlate su, Dictionary<string, double> itemList)
        {
            foreach (var l in ItemLines(su))
            {
                string code = l.GetValue<string>("ItemCode");
                itemList[code] = (itemList.TryGetValue(code, out var q) ? q : 0) + l.GetValue<double>("Quantity");
            }
            return itemList;
        }

        public static List<string> GetSuCodesFromSu(BusinessItem value) =>
            value.LicensePlates.SelectMany(s => new[] { s.GetValue<string>("SUCode") }.Concat(GetSuCodesFromSu(s))).ToList();

        /// Adds the unit's items to the document's lines (Childs[0]): the quantity goes to the line of the same item and unit,
        /// or to a new line (from no order: nothing Ordered, as HelperQty reads it); each line remembers the unit in a sub line (SUCode, Quantity).
        /// Of a unit partly taken (SUAction "3") only what is selected (SelectedQty) goes.
        public void AddSUContentToDocument(LicensePlate su, BusinessItem document, string cardCode = "", int wmsLineNum = -1, string uom = "", WMSSession session = null)
        {
            if (document.Childs.Count == 0) document.Childs.Add(new SubBusinessItem());
            var lines = document.Childs[0].Properties;
            string quantity = su.GetValue<string>("SUAction") == "3" ? "SelectedQty" : "Quantity";
            foreach (var l in ItemLines(su))
            {
                string itemCode = l.GetValue<string>("ItemCode"), lineUoM = string.IsNullOrEmpty(uom) ? l.GetValue<string>("UoM") ?? "" : uom;
                double qty = l.GetValue<double>(quantity);
                var line = lines.FirstOrDefault(d => d.GetValue<string>("ItemCode").EqualsICIC(itemCode) && (d.GetValue<string>("UoM") ?? "").EqualsICIC(lineUoM)
                    && (wmsLineNum < 0 || d.GetValue<int>("WMSLineNum") == wmsLineNum));
                if (line == null)
                {
                    line = new SubBusinessItemContainer();
                    line["ItemCode"] = itemCode;
                    line["UoM"] = lineUoM;
                    line["Quantity"] = 0d;
                    line["Ordered"] = 0d;
                    line["WhsCode"] = su["WhsCode"];
                    line["WMSLineNum"] = wmsLineNum >= 0 ? wmsLineNum : lines.Count == 0 ? 1 : lines.Max(d => d.GetValue<int>("WMSLineNum")) + 1;
                    if (!string.IsNullOrEmpty(cardCode)) line["CardCode"] = cardCode;
                    lines.Add(line);
                }
                line["Quantity"] = line.GetValue<double>("Quantity") + qty;
                foreach (var part in l.SubLines.Count > 0 ? l.SubLines : new List<SubBusinessItemContainer> { l })
                {
                    var sub = new SubBusinessItemContainer();
                    sub["SUCode"] = su["SUCode"];
                    sub["Quantity"] = part.GetValue<double>(quantity);
                    sub["DistNumber"] = part.GetValue<string>("DistNumber") ?? "";
                    sub["BinAbs"] = su["BinAbs"];
                    line.SubLines.Add(sub);
                }
            }
            if (!document.LicensePlates.Any(s => s.GetValue<string>("SUCode").EqualsICIC(su.GetValue<string>("SUCode")))) document.LicensePlates.Add(su);
        }

        /// Adds the unit's item lines (nested units too) to the transfer's lines (Childs[0]): from the unit's warehouse (WhsCode) to toWhsCode,
        /// batches as sub lines (DistNumber, Quantity), the unit's bin (BinAbs) as the bin allocation of the whole quantity.
        public void AddSUContentToInventoryTransfer(LicensePlate su, BusinessItem transfer, string toWhsCode, string toBinCode, WMSSession session)
        {
            if (transfer.Childs.Count == 0) transfer.Childs.Add(new SubBusinessItem());
            foreach (var l in ItemLines(su))
            {
                var line = new SubBusinessItemContainer();
                line["ItemCode"] = l.GetValue<string>("ItemCode");
                line["WhsCode"] = su["WhsCode"];
                line["ToWhsCode"] = toWhsCode;
                line["SUCode"] = su["SUCode"];
                foreach (var part in l.SubLines.Count > 0 ? l.SubLines : new List<SubBusinessItemContainer> { l })
                {
                    var sub = new SubBusinessItemContainer();
                    sub["DistNumber"] = part.GetValue<string>("DistNumber") ?? "";
                    sub["Quantity"] = part.GetValue<double>("Quantity");
                    line.SubLines.Add(sub);
                }
                line["Quantity"] = line.SubLines.Sum(s => s.GetValue<double>("Quantity"));
                if (su.GetValue("BinAbs", 0) > 0)
                {
                    var bin = new SubBusinessItemContainer();
                    bin["BinAbsEntry"] = su.GetValue("BinAbs", 0);
                    bin["Quantity"] = line["Quantity"];
                    line.BinAllocations.Add(bin);
                }
                transfer.Childs[0].Properties.Add(line);
            }
        }

        public void AddSUItemsToDocument(LicensePlate su, BusinessItem document, string cardCode = "", int wmsLineNum = -1, string uom = "") =>
            AddSUContentToDocument(su, document, cardCode, wmsLineNum, uom);

        /// Gives the units inside su the warehouse and bin of su (recursively).
        public void CopyBinAbsFromParentToChildSU(BusinessItem su)
        {
            foreach (var child in su.LicensePlates)
            {
                child["WhsCode"] = su["WhsCode"];
                child["BinAbs"] = su["BinAbs"];
                if (su.Header.ContainsKey("BinCode")) child["BinCode"] = su["BinCode"];
                CopyBinAbsFromParentToChildSU(child);
            }
        }

        public static bool SUContainsSerializedItem(LicensePlate su, WMSConnection conn, SUManager manager) =>
            ItemLines(su).Any(l => l.GetValue<string>("ManageType") == "S" || !string.IsNullOrEmpty(l.GetValue<string>("SerialNumber")));
    }
}
