using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Tools
{
    /// Helpers that build and change the document BusinessItems: lines, storage units.
    public static class BusinessItemTools
    {
        /// Whether the line goes into a storage unit: the document's area (EnableArea/UseArea) is on with an EnableAreaCode, or the line names its own (EnableAreaCodeLine, which then becomes enableAreaCode).
        public static bool IsInsideSU(BusinessItem doc, BusinessItem line, ref string enableAreaCode)
        {
            var lineCode = line.GetValue("EnableAreaCodeLine", "");
            if (!string.IsNullOrEmpty(lineCode))
            {
                enableAreaCode = lineCode;
                return true;
            }
            return (doc.GetValue("EnableArea", false) || doc.GetValue("UseArea", false)) && !string.IsNullOrEmpty(doc.GetValue("EnableAreaCode", ""));
        }

        /// The DocEntry of the document's storage unit of its open area (EnableAreaCode; any, without one) that holds the item, -1 when none.
        public static int GetSUAbsEntry(BusinessItem doc, string itemCode)
        {
            var area = doc.GetValue("EnableAreaCode", "");
            var su = doc.LicensePlates.FirstOrDefault(lp => (string.IsNullOrEmpty(area) || lp.GetValue("SUCode", "").EqualsICIC(area))
                && lp.Childs.Count > 0 && lp.Childs[0].Properties.Any(l => l.GetValue("ItemCode", "").EqualsICIC(itemCode)));
            return su == null ? -1 : su.GetValue("DocEntry", -1);
        }

        /// The transaction the item belongs to (its TransactionWMS value).
        public static TransactionWMS GetTransactionWMS(BusinessItem bi) => bi.GetTransactionWMS();

        /// Whether the scanned selection (Type N/B/S, ItemCode, DistNumber, WhsCode, BinAbsEntry, Quantity, PreviousQuantity) can be taken:
        /// 2 = the quantity did not change (nothing to do), 1 = the stock of the bin or warehouse is short of what the document then holds, 0 = ok.
        public static int CheckAvailableQty(TransactionWMS transactionWMS, WMSConnection conn, BusinessItem scanned, double qtySelected)
        {
            double qty = scanned.GetValue<double>("Quantity"), previous = scanned.GetValue<double>("PreviousQuantity");
            string type = scanned.GetValue<string>("Type"), itemCode = scanned.GetValue<string>("ItemCode"), distNumber = scanned.GetValue<string>("DistNumber"), whsCode = scanned.GetValue<string>("WhsCode");
            int binAbs = scanned.GetValue<int>("BinAbsEntry", 0);
            if (type.EqualsICIC("S"))
                qty = 1;
            else if (qty == previous)
                return 2;
            double onHand;
            if (type.EqualsICIC("N"))
                onHand = binAbs > 0 ? conn.ItemOnHandQuantityForBin(binAbs, itemCode) : conn.ItemOnHandQuantityForWhs(transactionWMS, itemCode, whsCode);
            else if (type.EqualsICIC("B"))
                onHand = binAbs > 0 ? conn.BatchOnHandQuantityForBin(transactionWMS, distNumber, itemCode, binAbs) : conn.BatchOnHandQuantityForWhs(transactionWMS, distNumber, itemCode, whsCode);
            else
                onHand = conn.GetWarehouseForSerialNumber(itemCode, distNumber) == whsCode ? 1 : 0;
            return qtySelected - previous + qty > onHand ? 1 : 0;
        }

        /// Sets the line's FirstLocation: in a bin warehouse the first bin (by code) holding the item, else the warehouse.
        public static void AddFirstLocationProperty(TransactionWMS transactionWMS, SubBusinessItemContainer line, WMSConnection conn, string itemCode, string whsCode,
            bool binEnabled = false, string manageType = "", bool? deliverySkipSAPAllocationQuantity = null, bool? stockTransferSkipSAPAllocationQuantity = null)
        {
            string first = null;
            if (binEnabled)
                first = conn.ExecuteScalar<string>("SELECT T1.\"BinCode\" FROM \"OIBQ\" T0 INNER JOIN \"OBIN\" T1 ON T1.\"AbsEntry\" = T0.\"BinAbs\" "
                    + "WHERE T0.\"ItemCode\" = @p0 AND T0.\"WhsCode\" = @p1 AND T0.\"OnHandQty\" > 0 ORDER BY T1.\"BinCode\"", Args(itemCode, whsCode));
            line["FirstLocation"] = first ?? whsCode ?? "";
        }

        public static void AddFirstLocationProperty(SubBusinessItemContainer line, WMSConnection conn, string itemCode, string whsCode, bool binEnabled) =>
            AddFirstLocationProperty(TransactionWMS.None, line, conn, itemCode, whsCode, binEnabled);

        /// The line's bin allocations in the bin, of its sub line lineId (any when -1) and of the batch/serial distNumber (any when empty).
        public static List<SubBusinessItemContainer> GetBinsFromLine(SubBusinessItemContainer line, int binAbs, int lineId, string distNumber)
        {
            var subLineIds = string.IsNullOrEmpty(distNumber) ? null
                : line.SubLines.Where(s => string.Equals(s.GetValue<string>("DistNumber"), distNumber, System.StringComparison.InvariantCultureIgnoreCase)).Select(s => s.GetValue<int>("LineId")).ToList();
            return line.BinAllocations.Where(b => b.GetValue<int>("BinAbsEntry") == binAbs && (lineId == -1 || b.GetValue<int>("LineId") == lineId)
                && (subLineIds == null || subLineIds.Contains(b.GetValue<int>("LineId")))).ToList();
        }

        public static SubBusinessItemContainer GetBinFromLine(SubBusinessItemContainer line, int binAbs, int lineId) => GetBinsFromLine(line, binAbs, lineId, null).FirstOrDefault();

        /// Stamps each sub line with the BinAbsEntry of the line's bin allocation of the same LineId (a sub line without one is left as it is).
        public static void AddBinAbsToSublines(SubBusinessItemContainer line)
        {
            foreach (var subLine in line.SubLines)
            {
                var bin = line.BinAllocations.FirstOrDefault(b => b.GetValue<int>("LineId") == subLine.GetValue<int>("LineId"));
                if (bin != null)
                    subLine["BinAbsEntry"] = bin.GetValue<int>("BinAbsEntry");
            }
        }

        /// The sub line of the batch/serial (allocated to the bin, when one is given; with that LineId, when one is given).
        public static SubBusinessItemContainer GetExistingSubLine(SubBusinessItemContainer line, string distNumber, int binAbs, int lineId = -1) =>
            line.SubLines.FirstOrDefault(s => (lineId < 0 || s.GetValue<int>("LineId") == lineId) && string.Equals(s.GetValue<string>("DistNumber"), distNumber, System.StringComparison.InvariantCultureIgnoreCase)
                && (binAbs <= 0 || GetBinFromLine(line, binAbs, s.GetValue<int>("LineId")) != null));

        /// The sub line (of an item managed by neither batch nor serial) of the bin.
        public static SubBusinessItemContainer GetExistingSubLineNoneItem(SubBusinessItemContainer line, int binAbs) =>
            line.SubLines.FirstOrDefault(s => s.GetValue<int>("BinAbsEntry") == binAbs || GetBinFromLine(line, binAbs, s.GetValue<int>("LineId")) != null);

        /// Adds qty (in the line's unit; uomFactor base units each) to the sub line, or sets it when replace is true.
        public static void ModifyExistingSubLineQuantity(SubBusinessItemContainer subLine, double qty, bool replace, double uomFactor, double qtyCW)
        {
            double quantity = (replace ? 0 : subLine.GetValue<double>("Quantity")) + qty;
            subLine["Quantity"] = quantity;
            subLine["QuantityBaseUnits"] = quantity * (uomFactor == 0 ? 1 : uomFactor);
            if (qtyCW != 0) subLine["QuantityCW"] = (replace ? 0 : subLine.GetValue<double>("QuantityCW")) + qtyCW;
        }

        /// Adds qty to the line's allocation in the bin for the sub line lineId (a new allocation when there is none).
        public static void ModifyLineBinAllocations(SubBusinessItemContainer line, double qty, int binAbs, int lineId, double qtyCW = 0, string binCode = null, string distNumber = null)
        {
            var bin = GetBinFromLine(line, binAbs, lineId);
            if (bin == null)
            {
                bin = new SubBusinessItemContainer();
                bin["LineId"] = lineId;
                bin["BinAbsEntry"] = binAbs;
                bin["Quantity"] = 0d;
                if (binCode != null) bin["BinCode"] = binCode;
                if (distNumber != null) bin["DistNumber"] = distNumber;
                line.BinAllocations.Add(bin);
            }
            bin["Quantity"] = bin.GetValue<double>("Quantity") + qty;
            if (qtyCW != 0) bin["QuantityCW"] = bin.GetValue<double>("QuantityCW") + qtyCW;
        }

        /// Copies the cost dimensions and project (OcrCode..OcrCode5, Project) found among the properties onto the line.
        public static void CopyDimensions(SubBusinessItemContainer line, IEnumerable<BusinessProperty> from)
        {
            foreach (var p in from.Where(p => p.Name != null && (p.Name.StartsWith("OcrCode") || p.Name == "Project"))) line[p.Name] = p.Value;
        }

        /// A line holding a copy of the row's values (a SimpleBusinessItem, a line or a list of properties).
        public static SubBusinessItemContainer CreateSubBusinessItemContainerCopy(object row)
        {
            var values = row is SimpleBusinessItem s ? s.Header : row is SubBusinessItemContainer c ? c.Properties : row as IEnumerable<BusinessProperty> ?? new BusinessProperties();
            var line = new SubBusinessItemContainer();
            foreach (var p in values) line.Properties.Add(new BusinessProperty { Name = p.Name, Value = p.Value, DataType = p.DataType, FormatString = p.FormatString, Required = p.Required });
            return line;
        }

        /// Adds the scanned batch quantity to the line's batch sub line (a new sub line with the next LineId when the batch is not on it yet); false without a batch.
        public static bool AddSubLineFromScanForReceipt(WMSConnection conn, SubBusinessItemContainer line, string batch, double qty)
        {
            if (string.IsNullOrEmpty(batch)) return false;
            var sub = line.SubLines.FirstOrDefault(s => string.Equals(s.GetValue<string>("DistNumber"), batch, System.StringComparison.InvariantCultureIgnoreCase));
            if (sub == null)
            {
                sub = new SubBusinessItemContainer();
                sub["LineId"] = line.SubLines.Count == 0 ? 0 : line.SubLines.Max(s => s.GetValue<int>("LineId")) + 1;
                sub["DistNumber"] = batch;
                sub["Quantity"] = 0d;
                line.SubLines.Add(sub);
            }
            sub["Quantity"] = sub.GetValue<double>("Quantity") + qty;
            return true;
        }

        /// The warehouse stock of the line's item (StockQuantity; with the storage units' stock, which the warehouse figure already holds)
        /// and whether it covers the quantity (StockStatus 1, else 0).
        public static void SetStockStatusProperty(SubBusinessItemContainer line, WMSConnection conn, TransactionWMS transactionWMS, string itemCode, string whsCode, double quantity, bool includeAlsoSUQty = false)
        {
            double stock = conn.ExecuteScalar<double>("SELECT \"OnHand\" FROM \"OITW\" WHERE \"ItemCode\" = @p0 AND \"WhsCode\" = @p1", Args(itemCode, whsCode));
            line["StockQuantity"] = stock;
            line["StockStatus"] = stock >= quantity ? 1 : 0;
        }

        /// Adds the scanned batch (or serial) quantity to the line's sub line and its Quantity and, in a bin, to its bin allocation; false without a batch or serial.
        public static bool AddSubLineFromScan(this TransactionWMS transactionWMS, WMSConnection conn, SubBusinessItemContainer line, string distNumber, double qty, int binAbs,
            string serial = "", double uomFactor = 1, params object[] more)
        {
            string number = string.IsNullOrEmpty(distNumber) ? serial : distNumber;
            if (!AddSubLineFromScanForReceipt(conn, line, number, qty)) return false;
            line["Quantity"] = line.GetValue("Quantity", 0d) + qty;
            if (binAbs > 0)
            {
                var sub = line.SubLines.First(s => string.Equals(s.GetValue<string>("DistNumber"), number, System.StringComparison.InvariantCultureIgnoreCase));
                ModifyLineBinAllocations(line, qty, binAbs, sub.GetValue<int>("LineId"));
            }
            return true;
        }

        /// The line's pick counters after a change of diff (qty the changed quantity): PickNumber counts the scans that added to it,
        /// one less for a change that took away (not below 0); LineCount its sub lines.
        public static void SetPickNumer(this SubBusinessItemContainer line, double qty, double diff)
        {
            int picks = line.GetValue("PickNumber", 0);
            line["PickNumber"] = diff > 0 ? picks + 1 : diff < 0 ? System.Math.Max(0, picks - 1) : picks;
            line["LineCount"] = line.SubLines.Count;
        }

        /// The storage unit's contents in the document's units: each content line of an item the document has in another unit
        /// (NumPerMsr base units per unit) gets its quantities (and its batches') divided by NumPerMsr and the document line's UoM.
        public static void RecalculateSUQtyForDifferentUoM(BusinessItem doc, BusinessItem su)
        {
            if (doc.Childs.Count == 0 || su.Childs.Count == 0) return;
            foreach (var line in su.Childs[0].Properties)
            {
                var docLine = doc.Childs[0].Properties.FirstOrDefault(l => string.Equals(l.GetValue<string>("ItemCode"), line.GetValue<string>("ItemCode"), System.StringComparison.InvariantCultureIgnoreCase));
                double perUnit = docLine?.GetValue("NumPerMsr", 1d) ?? 1;
                if (perUnit <= 0 || perUnit == 1) continue;
                if (!line.Properties.ContainsKey("QuantityBaseUnits")) line["QuantityBaseUnits"] = line.GetValue<double>("Quantity");
                line["Quantity"] = line.GetValue<double>("Quantity") / perUnit;
                line["NumPerMsr"] = perUnit;
                line["UoM"] = docLine.GetValue<string>("UoM");
                line.SubLines.ForEach(sub => sub["Quantity"] = sub.GetValue<double>("Quantity") / perUnit);
            }
        }

        /// Attaches the storage unit to the document (in place of an attached unit of the same SUCode); entireSU tells whether the whole unit was taken.
        /// A part taken from a unit already attached adds to what was taken before (the unit's screen offers what that left): the attached
        /// unit's SelectedQty of each content line and sub line is added to the same line of the new one.
        public static void AddSUToParent(BusinessItem parent, BusinessItem su, bool entireSU = true)
        {
            var plate = su as LicensePlate ?? new LicensePlate { Header = su.Header, UserFields = su.UserFields, Childs = su.Childs, LicensePlates = su.LicensePlates, WorkflowID = su.WorkflowID };
            plate["EntireSU"] = entireSU;
            string code = plate.GetValue<string>("SUCode");
            bool SameUnit(LicensePlate lp) => lp != plate && !string.IsNullOrEmpty(code) && lp.GetValue<string>("SUCode") == code;
            var earlier = parent.LicensePlates.FirstOrDefault(SameUnit);
            if (!entireSU && earlier != null && earlier.Childs.Count > 0 && plate.Childs.Count > 0)
                earlier.Childs[0].Properties.SelectMany(l => l.SubLines.Prepend(l)).Zip(plate.Childs[0].Properties.SelectMany(l => l.SubLines.Prepend(l)),
                    (before, now) => now["SelectedQty"] = now.GetValue<double>("SelectedQty") + before.GetValue<double>("SelectedQty")).ToList();
            parent.LicensePlates.RemoveAll(SameUnit);
            if (!parent.LicensePlates.Contains(plate)) parent.LicensePlates.Add(plate);
        }

        /// Adds a scanned item line (goods issue form) with the next WMSLineNum and returns it; manageMethod is the line's ManageType.
        public static SubBusinessItemContainer AddLineToBusinessItem(SubBusinessItem c, string itemCode, string itemName, string whsCode, string distNumber, string binCode, string factorCode,
            string uoM, string unitMsr, double numPerMsr, double numPerMsr2, double quantity, double weight, double weightMisured, string systemBinPickDescriptor, string integralQuantity,
            string manageMethod, int lineParentId, int linePosition, int selectionParentId, string barcode, bool defaultMeasureUnitEnabled, double fullConversion)
        {
            var line = new SubBusinessItemContainer();
            line["WMSLineNum"] = c.Properties.Count == 0 ? 0 : c.Properties.Max(ln => ln.GetValue<int>("WMSLineNum")) + 1;
            var values = new object[] { itemCode, itemName, whsCode, distNumber, binCode, factorCode, uoM, unitMsr, numPerMsr, numPerMsr2, quantity, weight, weightMisured,
                systemBinPickDescriptor, integralQuantity, manageMethod, lineParentId, linePosition, selectionParentId, barcode, defaultMeasureUnitEnabled, fullConversion };
            var names = new[] { "ItemCode", "ItemName", "WhsCode", "DistNumber", "BinCode", "FactorCode", "UoM", "UnitMsr", "NumPerMsr", "NumPerMsr2", "Quantity", "Weight", "WeightMisured",
                "SystemBinPickDescriptor", "IntegralQuantity", "ManageType", "LineParentId", "LinePosition", "SelectionParentId", "Barcode", "DefaultMeasureUnitEnabled", "FullConversion" };
            for (int i = 0; i < names.Length; i++)
                line[names[i]] = values[i];
            line["OpenQuantity"] = 0d;
            c.Properties.Add(line);
            return line;
        }

        /// The same without the item name.
        public static SubBusinessItemContainer AddLineToBusinessItem(SubBusinessItem c, string itemCode, string whsCode, string toWhsCode, string cardCode, string displayQty, string uom, string itemType,
            double baseDocEntry, double baseDocLineNum, double quantity, double openQuantity, double quantityBaseUnits, string displayPackQty, string completed) =>
            AddLineToBusinessItem(c, itemCode, "", whsCode, toWhsCode, cardCode, displayQty, uom, itemType, baseDocEntry, baseDocLineNum, quantity, openQuantity, quantityBaseUnits, displayPackQty, completed);

        /// Adds a document line (item "IT" or storage unit "SU") with the next WMSLineNum and returns it.
        /// The line of a storage unit scanned onto a document (quantity 1, completed; BinAbs when given). The other options are taken and change nothing here.
        public static SubBusinessItemContainer AddLineToBusinessItem(SubBusinessItem c, string suCode, string itemCode, string whsCode, string toWhsCode, string cardCode, string displayQty,
            string uom, string itemType, bool QtyWithoutReservationOrAssigned = false, int averageFunds = 0, int BinAbs = 0, bool WITChild = false, bool highlighted = false,
            CylaLia.WebAPI.Model.Helper.DeliverySUMaterialReservationLevel reservationLevel = CylaLia.WebAPI.Model.Helper.DeliverySUMaterialReservationLevel.Default,
            bool delayBinAbsLoad = false, bool headerBinAbs = false, bool callDocumentDeliveryStatAgentDuringSUScan = false)
        {
            var line = AddLineToBusinessItem(c, suCode, itemCode, whsCode, toWhsCode, cardCode, displayQty, uom, itemType, -1, -1, 1, 0, 1, "", "1", highlighted: highlighted ? "true" : null);
            if (BinAbs > 0) line["BinAbs"] = BinAbs;
            return line;
        }

        /// baseDocEntry has no default, so a call of nine arguments (a unit's line, as savepartialsu adds a whole unit) takes the overload above.
        public static SubBusinessItemContainer AddLineToBusinessItem(this SubBusinessItem c, string itemCode, string itemName, string whsCode, string toWhsCode, string cardCode,
            string displayQty, string uom, string itemType, double baseDocEntry, double baseDocLineNum = 0, double quantity = 0, double openQuantity = 0, double quantityBaseUnits = 0,
            object displayPackQty = null, string completed = "0", string manageType = "", string highlighted = null, bool isExistingSU = false)
        {
            var line = new SubBusinessItemContainer();
            line["WMSLineNum"] = c.Properties.Count == 0 ? 0 : c.Properties.Max(ln => ln.GetValue<int>("WMSLineNum")) + 1;
            line["ItemCode"] = itemCode;
            line["ItemName"] = itemName;
            line["WhsCode"] = whsCode;
            line["ToWhsCode"] = toWhsCode;
            line["CardCode"] = cardCode;
            line["DisplayQty"] = displayQty;
            line["UoM"] = uom;
            line["ItemType"] = itemType;
            line["BaseDocEntry"] = (int)baseDocEntry;
            line["BaseDocLineNum"] = (int)baseDocLineNum;
            // A quantity of -1 (none given, as by the callers that pass -1, -1, -1, -1 and the item's quantity) takes the quantity in base units,
            // and nothing is open on such a line (no base document), as on the line api/common/additemwithsession adds.
            line["Quantity"] = quantity == -1 ? quantityBaseUnits : quantity;
            line["OpenQuantity"] = quantity == -1 ? 0d : openQuantity;
            line["QuantityBaseUnits"] = quantityBaseUnits;
            line["DisplayPackQty"] = displayPackQty ?? "";
            line["Completed"] = completed;
            line["ManageType"] = manageType;
            line["Highlighted"] = highlighted == "true";
            line["IsExistingSU"] = isExistingSU;
            c.Properties.Add(line);
            return line;
        }
    }
}
