using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model
{
    /// A single container's stock transfer (OWTR) and the storage unit made from it: the transfer's lines put into a new unit in its target
    /// warehouse, registered under the transfer in the inventory register (@CT_WMS_OIRG U_TrgDocEnt, U_TrgDocType 67).
    public static class SL_SU
    {
        private const int TransferType = 67;

        /// The stock transfer of that DocEntry: code its DocNum, type its object type; false when there is none.
        public static bool TryGetStockTransfer(WMSConnection company, int docEntry, out string code, out string type)
        {
            int docNum = company.ExecuteScalar<int>("SELECT \"DocNum\" FROM \"OWTR\" WHERE \"DocEntry\" = @p0", WMSConnection.Args(docEntry));
            code = docNum > 0 ? docNum.ToString() : null;
            type = docNum > 0 ? TransferType.ToString() : null;
            return docNum > 0;
        }

        /// The transfer's items already in a storage unit (item code, unit code), as the register keeps them.
        public static List<Tuple<string, string>> AllItemsInSU(WMSConnection company, string docEntry) =>
            company.ExecuteList("SELECT L.\"U_ItemCode\", L.\"U_LplCode\" FROM \"@CT_WMS_OIRG\" H JOIN \"@CT_WMS_IRG1\" L ON L.\"Code\" = H.\"Code\" WHERE H.\"U_TrgDocEnt\" = @p0 AND H.\"U_TrgDocType\" = @p1 AND L.\"U_LplCode\" <> ''",
                WMSConnection.Args(int.Parse(docEntry), TransferType), out int count)
            .Select(r => Tuple.Create(r.GetValue<string>("U_ItemCode"), r.GetValue<string>("U_LplCode"))).ToList();

        /// A new unit holding the transfer's lines, in its target warehouse's default bin; answers the unit's code.
        public static string GenerateSUFromSL(WMSConnection company, string docEntry)
        {
            int entry = int.Parse(docEntry);
            string whs = company.ExecuteScalar<string>("SELECT \"ToWhsCode\" FROM \"OWTR\" WHERE \"DocEntry\" = @p0", WMSConnection.Args(entry));
            var su = new BusinessItem.BusinessItem();
            su["WhsCode"] = whs;
            su["BinAbs"] = company.ExecuteScalar<int>("SELECT \"DftBinAbs\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", WMSConnection.Args(whs));
            su["Status"] = "O";
            var content = new SubBusinessItem { Id = "Content" };
            foreach (var line in company.ExecuteList("SELECT \"ItemCode\", \"Quantity\" FROM \"WTR1\" WHERE \"DocEntry\" = @p0 ORDER BY \"LineNum\"", WMSConnection.Args(entry), out int count))
            {
                var row = new SubBusinessItemContainer();
                row.Add("ItemCode", line.GetValue<string>("ItemCode"));
                row.Add("Quantity", line.GetValue<double>("Quantity"));
                content.Properties.Add(row);
            }
            su.Childs.Add(content);
            var irLines = new SUManager(company).SaveSU(su);
            new IRManager(company).SaveInventoryRegister(irLines, entry, TransferType);
            return su.GetValue<string>("SUCode");
        }
    }
}
