using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Reads pick lists (OPKL) with their lines (PKL1; WMSLineNum and LineId are the PickEntry, Location the bin of each allocation in PKL2).
    public class WmsPickListLoader
    {
        private const string LinesSql = @"SELECT l.""PickEntry"" AS ""WMSLineNum"", l.""PickEntry"" AS ""LineId"", l.""OrderEntry"", l.""OrderLine"", l.""BaseObject"",
            l.""RelQtty"", l.""PickQtty"", l.""PickStatus"", b.""BinCode"" AS ""Location"" FROM ""PKL1"" l LEFT JOIN ""PKL2"" p ON p.""AbsEntry"" = l.""AbsEntry"" AND p.""PickEntry"" = l.""PickEntry""
            LEFT JOIN ""OBIN"" b ON b.""AbsEntry"" = p.""BinAbs"" WHERE l.""AbsEntry"" = @p0 ORDER BY l.""PickEntry"", b.""BinCode""";
        private readonly WMSConnection conn;

        public WmsPickListLoader(WMSConnection conn)
        {
            this.conn = conn;
        }

        /// The pick list's header as one row (none when it does not exist); SubBusinessItems[0] its documents, [1] its lines.
        public List<SimpleBusinessItem> LoadSimple(int pickListAbsEntry, bool withLines, bool onlyOpen, bool withLocations, bool withPacks)
        {
            var header = conn.ExecuteList(@"SELECT ""AbsEntry"", ""Name"", ""Status"", ""PickDate"" FROM ""OPKL"" WHERE ""AbsEntry"" = @p0", Args(pickListAbsEntry), out _);
            foreach (var h in header)
                h.SubBusinessItems = new List<List<SubBusinessItemContainer>>
                {
                    conn.ExecuteList(@"SELECT DISTINCT ""OrderEntry"", ""BaseObject"" FROM ""PKL1"" WHERE ""AbsEntry"" = @p0", Args(pickListAbsEntry), out _).Select(r => (SubBusinessItemContainer)r).ToList(),
                    conn.ExecuteList(LinesSql, Args(pickListAbsEntry), out _).Select(r => (SubBusinessItemContainer)r).ToList()
                };
            return header;
        }

        /// The pick list as a document: header values and its lines (Childs[0]); an unknown one throws CylaLiaNoContentException.
        public IBusinessItem Load(int pickListAbsEntry, bool withBatches, bool withSerials, bool withBins, bool withPacks, bool withUdfs, bool onlyOpen)
        {
            var simple = LoadSimple(pickListAbsEntry, true, false, true, false);
            if (simple.Count == 0) throw new CylaLiaNoContentException();
            var pickList = new BusinessItem { Header = simple[0].Header };
            pickList.Childs.Add(new SubBusinessItem { Id = "Lines" });
            pickList.Childs[0].Properties.AddRange(simple[0].SubBusinessItems[1]);
            return pickList;
        }

        /// The pick lists that have a pack with the SSCC.
        public List<SimpleBusinessItem> LoadByLicensePlateSSCC(string sscc) =>
            conn.ExecuteList(@"SELECT DISTINCT a.""U_TrnEntry"" FROM ""@CT_WMS_OSUA"" a INNER JOIN ""@CT_WMS_OSTU"" s ON s.""U_Code"" = a.""U_SUCode""
                WHERE s.""U_SSCC"" = @p0 AND a.""U_ActionType"" = 'NewSU' AND a.""U_Status"" <> 'C' ORDER BY a.""U_TrnEntry""", Args(sscc), out _)
                .SelectMany(r => LoadSimple(r.GetValue<int>("U_TrnEntry"), true, false, true, false)).ToList();
    }
}
