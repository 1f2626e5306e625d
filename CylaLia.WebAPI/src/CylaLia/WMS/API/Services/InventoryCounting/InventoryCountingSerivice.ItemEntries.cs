/*
 * Reads the counted lines of one stock counting from @CT_WMS_SCH1 for the counting screens and
 * posts them to the ERP. Every query is scoped by the instance's Code and runs on the shared conn.
 * Entries fills the shared Lines filter for the batch, serial and plain-item lookups, and Line
 * turns a storage-unit row into a StockCountingLine. SaveToOINC sums the item rows per place,
 * builds one inventory counting document through the company service and adds it, then closes the
 * counting's header under its existing name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Services.InventoryCounting
{
    public partial class InventoryCountingSerivice
    {
        private const string Lines = "FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_ItemType\" = 'IT' AND \"U_ItemCode\" = @p1 AND \"U_WhsCode\" = @p2 AND COALESCE(\"U_BinAbs\", 0) = @p3 "
            + "AND COALESCE(\"U_SUCode\", '') = @p4 AND \"U_ManageType\" = @p5 ORDER BY \"LineId\"";

        /// <summary>
        /// Used as the ERP document's remarks, and passed back unchanged when the header is closed.
        /// </summary>
        public string GetHeaderName() => conn.ExecuteScalar<string>("SELECT \"Name\" FROM \"@CT_WMS_OSCH\" WHERE \"Code\" = @p0", WMSConnection.Args(Code));

        /// The number of counted lines of the item.
        public int GetItemCount(string itemCode) =>
            conn.ExecuteScalar<int>("SELECT COUNT(*) FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_ItemType\" = 'IT' AND \"U_ItemCode\" = @p1", WMSConnection.Args(Code, itemCode));

        /// Where the item's (first) line is counted.
        public StockCountingLine GetSingleItem(string itemCode) =>
            Line(conn.ExecuteMultiFieldQuery("SELECT \"U_SUCode\", \"U_MasterSU\", \"U_WhsCode\", \"U_BinAbs\", \"U_AutoFill\" FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_ItemType\" = 'IT' "
                + "AND \"U_ItemCode\" = @p1 ORDER BY \"LineId\"", WMSConnection.Args(Code, itemCode)));

        /// <summary>
        /// Returns null when the query found no row, so callers get null for an absent unit or an
        /// empty counting. Each caller's ORDER BY decides which row is read.
        /// </summary>
        private static StockCountingLine Line(SimpleBusinessItem row)
        {
            if (row.Header.Count == 0) return null;
            // A missing or zero bin becomes "": U_BinAbs 12 gives "12", and 0 gives "".
            // AutoFillSUContent is true only for "Y".
            int binAbs = row.GetValue("U_BinAbs", 0);
            return new StockCountingLine { SUCode = row.GetValue("U_SUCode", ""), MasterSUCode = row.GetValue("U_MasterSU", ""), Whs = row.GetValue<string>("U_WhsCode"),
                BinAbs = binAbs > 0 ? binAbs.ToString() : "", AutoFillSUContent = row.GetValue<string>("U_AutoFill") == "Y" };
        }

        /// <summary>
        /// The columns are spliced in between ItemCode and Quantity, so each caller picks its alias
        /// (DistNumber, SerialNumber or WhsCode). An empty bin becomes 0, and a non-empty one must
        /// parse as int. A null unit code means loose stock.
        /// </summary>
        private List<SimpleBusinessItem> Entries(string columns, string suCode, string itemCode, string whsCode, string binAbs, string manageType) =>
            conn.ExecuteList("SELECT \"U_ItemCode\" AS \"ItemCode\", " + columns + ", \"U_Quantity\" AS \"Quantity\", \"U_SUCode\" AS \"SUCode\" " + Lines,
                WMSConnection.Args(Code, itemCode, whsCode, string.IsNullOrEmpty(binAbs) ? 0 : int.Parse(binAbs), suCode ?? "", manageType), out int _);

        /// The counted batches (DistNumber, Quantity) of the item lying loose at that warehouse and bin.
        public List<SimpleBusinessItem> GetItemBatches(string itemCode, string whsCode, string binAbs) => Entries("\"U_DistNumber\" AS \"DistNumber\"", "", itemCode, whsCode, binAbs, "B");

        /// The counted serial numbers (SerialNumber, Quantity) of the item lying loose at that warehouse and bin.
        public List<SimpleBusinessItem> GetItemSerials(string itemCode, string whsCode, string binAbs) => Entries("\"U_DistNumber\" AS \"SerialNumber\"", "", itemCode, whsCode, binAbs, "S");

        /// <summary>
        /// As GetItemBatches, but for the batches inside the given unit.
        /// </summary>
        public List<SimpleBusinessItem> GetItemBatchesSU(string suCode, string itemCode, string whsCode, string binAbs) => Entries("\"U_DistNumber\" AS \"DistNumber\"", suCode, itemCode, whsCode, binAbs, "B");

        public List<SimpleBusinessItem> GetItemSerialsSU(string suCode, string itemCode, string whsCode, string binAbs) => Entries("\"U_DistNumber\" AS \"SerialNumber\"", suCode, itemCode, whsCode, binAbs, "S");

        /// The count of an item without batches or serials in the unit.
        public List<SimpleBusinessItem> GetSingleItemInfoSU(string suCode, string itemCode, string whsCode, string binAbs, Translator translator) =>
            Entries("\"U_WhsCode\" AS \"WhsCode\"", suCode, itemCode, whsCode, binAbs, "N");

        /// What is counted in the unit: its items (with the warehouse's stock beside them, blank when hidden) and the units inside it, filtered by column values.
        public List<SimpleBusinessItem> GetSUContent(string suCode, Translator translator, bool hideInWhsQty, bool allBatches, Dictionary<string, string> filters)
        {
            // Takes only the unit's direct content: item lines whose U_SUCode is the unit, and
            // unit lines whose U_MasterSU is it. Unit rows show their SUCode as ItemCode. OITM is
            // joined only for item rows, so unit rows get an empty name and InWhsQty 0.
            var rows = Filter(conn.ExecuteList("SELECT T0.\"U_ItemType\" AS \"ItemType\", CASE WHEN T0.\"U_ItemType\" = 'SU' THEN T0.\"U_SUCode\" ELSE T0.\"U_ItemCode\" END AS \"ItemCode\", "
                + "COALESCE(T1.\"ItemName\", '') AS \"ItemName\", T0.\"U_ManageType\" AS \"ManageType\", T0.\"U_DistNumber\" AS \"DistNumber\", T0.\"U_Quantity\" AS \"Quantity\", COALESCE(T2.\"OnHand\", 0) AS \"InWhsQty\" "
                + "FROM \"@CT_WMS_SCH1\" T0 LEFT JOIN \"OITM\" T1 ON T1.\"ItemCode\" = T0.\"U_ItemCode\" AND T0.\"U_ItemType\" = 'IT' LEFT JOIN \"OITW\" T2 ON T2.\"ItemCode\" = T1.\"ItemCode\" AND T2.\"WhsCode\" = T0.\"U_WhsCode\" "
                + "WHERE T0.\"U_Code\" = @p0 AND ((T0.\"U_ItemType\" = 'IT' AND T0.\"U_SUCode\" = @p1) OR (T0.\"U_ItemType\" = 'SU' AND T0.\"U_MasterSU\" = @p1)) ORDER BY T0.\"LineId\"",
                WMSConnection.Args(Code, suCode), out int _), filters);
            // The stock is blanked after Filter has run, so a filter on InWhsQty still compares
            // the real stock.
            if (hideInWhsQty)
                rows.ForEach(r => r.Header["InWhsQty"] = "");
            return rows;
        }

        /// The units whose content is to be counted when saving.
        public List<string> GetSURequiredToBeAutoFilled() =>
            conn.ExecuteList("SELECT \"U_SUCode\" FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND \"U_ItemType\" = 'SU' AND \"U_AutoFill\" = 'Y' ORDER BY \"LineId\"", WMSConnection.Args(Code), out int _)
                .Select(r => r.GetValue<string>("U_SUCode")).ToList();

        /// The warehouse and bin of the last counted line; null before the first.
        public DocumentWhsAndBin GetDocumentWhsAndBin()
        {
            // Ordered by LineId descending, so Line reads the newest line, of any type.
            var line = Line(conn.ExecuteMultiFieldQuery("SELECT \"U_SUCode\", \"U_MasterSU\", \"U_WhsCode\", \"U_BinAbs\", \"U_AutoFill\" FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 ORDER BY \"LineId\" DESC",
                WMSConnection.Args(Code)));
            return line == null ? null : new DocumentWhsAndBin { WhsCode = line.Whs, BinAbsEntry = line.BinAbs };
        }

        /// Posts the counted items as an inventory counting of the ERP (one line per item, warehouse and bin with its batches and serials) and closes this counting.
        public void SaveToOINC(string token, bool isHana)
        {
            // Gives one row per item, warehouse, bin, manage type and batch or serial, with
            // quantities summed. Unit rows are left out, and a null type, manage type or bin
            // counts as IT, N or 0. For example, two rows of batch B1 with 5 and 3 at one bin give
            // one row of 8.
            var counted = conn.ExecuteList("SELECT \"U_ItemCode\", \"U_WhsCode\", COALESCE(\"U_BinAbs\", 0) AS \"U_BinAbs\", COALESCE(\"U_ManageType\", 'N') AS \"U_ManageType\", COALESCE(\"U_DistNumber\", '') AS \"U_DistNumber\", "
                + "SUM(\"U_Quantity\") AS \"U_Quantity\" FROM \"@CT_WMS_SCH1\" WHERE \"U_Code\" = @p0 AND COALESCE(\"U_ItemType\", 'IT') = 'IT' "
                + "GROUP BY \"U_ItemCode\", \"U_WhsCode\", COALESCE(\"U_BinAbs\", 0), COALESCE(\"U_ManageType\", 'N'), COALESCE(\"U_DistNumber\", '') ORDER BY 1, 2, 3, 5", WMSConnection.Args(Code), out int _);
            // The company service is disposed when the block ends, after the document is added.
            using (CompanyService service = conn.Company.GetCompanyService())
            {
                InventoryCountingsService countings = service.GetBusinessService(ServiceTypes.InventoryCountingsService);
                CylaLia.BaseLayer.DI.InventoryCounting document = countings.GetDataInterface(InventoryCountingsServiceDataInterfaces.icsInventoryCounting);
                document.CountDate = DateTime.Today;
                document.Remarks = GetHeaderName();
                // Makes one document line per item, warehouse and bin; that place's batch and
                // serial rows become sub-entries of the line.
                foreach (var place in counted.GroupBy(r => (r.GetValue<string>("U_ItemCode"), r.GetValue<string>("U_WhsCode"), r.GetValue<int>("U_BinAbs"))))
                {
                    InventoryCountingLine line = document.InventoryCountingLines.Add();
                    line.ItemCode = place.Key.Item1;
                    line.WarehouseCode = place.Key.Item2;
                    // Bin 0 means no bin, so BinEntry is left unset.
                    if (place.Key.Item3 > 0) line.BinEntry = place.Key.Item3;
                    // The line's quantity is the sum of all its rows: batches B1 = 8 and B2 = 2
                    // give 10.
                    line.CountedQuantity = place.Sum(r => r.GetValue<double>("U_Quantity"));
                    line.Counted = BoYesNoEnum.tYES;
                    // Rows without a batch or serial add only to the quantity. Manage type S gives
                    // a serial entry, and any other gives a batch entry.
                    foreach (var entry in place.Where(r => r.GetValue<string>("U_DistNumber") != ""))
                        if (entry.GetValue<string>("U_ManageType") == "S")
                        {
                            var serial = line.InventoryCountingSerialNumbers.Add();
                            serial.InternalSerialNumber = entry.GetValue<string>("U_DistNumber");
                            serial.Quantity = entry.GetValue<double>("U_Quantity");
                        }
                        else
                        {
                            var batch = line.InventoryCountingBatchNumbers.Add();
                            batch.BatchNumber = entry.GetValue<string>("U_DistNumber");
                            batch.Quantity = entry.GetValue<double>("U_Quantity");
                        }
                }
                // If adding throws, the header below is not closed and the counting stays open.
                countings.Add(document);
            }
            // Runs only after the document was added. The name is read again so the header keeps
            // it.
            new EditHeaderAction(GetHeaderName(), WMS.API.BusinessObjects.InventoryCounting.Header.StatusType.Closed).Apply(conn, Code);
        }
    }
}
