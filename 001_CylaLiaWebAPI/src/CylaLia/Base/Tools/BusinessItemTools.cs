using System.Linq;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.Tools
{
    /// Helpers that build and change the document BusinessItems: lines, storage units.
    public static class BusinessItemTools
    {
        /// The transaction the item belongs to (its TransactionWMS value).
        public static TransactionWMS GetTransactionWMS(BusinessItem bi) => bi.GetTransactionWMS();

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

        /// Attaches the storage unit to the document (in place of an attached unit of the same SUCode); entireSU tells whether the whole unit was taken.
        public static void AddSUToParent(BusinessItem parent, BusinessItem su, bool entireSU = true)
        {
            var plate = su as LicensePlate ?? new LicensePlate { Header = su.Header, UserFields = su.UserFields, Childs = su.Childs, LicensePlates = su.LicensePlates, WorkflowID = su.WorkflowID };
            plate["EntireSU"] = entireSU;
            string code = plate.GetValue<string>("SUCode");
            parent.LicensePlates.RemoveAll(lp => lp != plate && !string.IsNullOrEmpty(code) && lp.GetValue<string>("SUCode") == code);
            if (!parent.LicensePlates.Contains(plate)) parent.LicensePlates.Add(plate);
        }

        /// Adds a document line (item "IT" or storage unit "SU") with the next WMSLineNum and returns it.
        public static SubBusinessItemContainer AddLineToBusinessItem(SubBusinessItem c, string itemCode, string itemName, string whsCode, string toWhsCode, string cardCode,
            string displayQty, string uom, string itemType, double baseDocEntry, double baseDocLineNum, double quantity, double openQuantity, double quantityBaseUnits,
            string displayPackQty, string completed, string manageType = "", string highlighted = null, bool isExistingSU = false)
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
            line["Quantity"] = quantity;
            line["OpenQuantity"] = openQuantity;
            line["QuantityBaseUnits"] = quantityBaseUnits;
            line["DisplayPackQty"] = displayPackQty;
            line["Completed"] = completed;
            line["ManageType"] = manageType;
            line["Highlighted"] = highlighted == "true";
            line["IsExistingSU"] = isExistingSU;
            c.Properties.Add(line);
            return line;
        }
    }
}
