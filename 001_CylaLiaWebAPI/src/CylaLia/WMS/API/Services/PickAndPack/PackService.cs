using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Rest.PickAndPack;
using CylaLia.WMS.API.Services.SUAction;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// The packs of pick lists: storage units (@CT_WMS_OSTU; a pack's AbsEntry is the unit's DocEntry) tied to a pick list by a live
    /// NewSU action (@CT_WMS_OSUA, U_TrnEntry = the pick list). U_RelBaseEntry/U_RelType of the unit: the document it is packed for.
    public class PackService
    {
        private const string PacksSql = @"SELECT s.""DocEntry"", s.""U_Code"" FROM ""@CT_WMS_OSTU"" s INNER JOIN ""@CT_WMS_OSUA"" a ON a.""U_SUCode"" = s.""U_Code""
            WHERE a.""U_TrnEntry"" = @p0 AND a.""U_ActionType"" = 'NewSU' AND a.""U_Status"" <> 'C'";
        private readonly WMSConnection conn;

        public PackService(WMSConnection conn)
        {
            this.conn = conn;
        }

        /// The packs of the pick list; an unknown pick list throws CylaLiaNoContentException.
        public List<LicensePlate> GetPacks(int pickListAbsEntry)
        {
            CheckPickList(pickListAbsEntry);
            return conn.ExecuteList(PacksSql + @" ORDER BY s.""DocEntry""", Args(pickListAbsEntry), out _).Select(r => Pack(pickListAbsEntry, r.GetValue<string>("U_Code"))).ToList();
        }

        /// A new open pack of the pick list in the warehouse and bin, inside the pack relatedToId when given.
        public LicensePlate CreatePack(int pickListAbsEntry, int packTypeAbsEntry, int? relatedToId, string warehouseCode, string binCode, int? binAbsEntry)
        {
            CheckPickList(pickListAbsEntry);
            var manager = new SUManager(conn);
            var su = manager.NewSU(false, "PickList", pickListAbsEntry.ToString(CultureInfo.InvariantCulture), warehouseCode);
            su["Type"] = packTypeAbsEntry.ToString(CultureInfo.InvariantCulture);
            su["BinCode"] = binCode ?? "";
            su["BinAbs"] = binAbsEntry ?? 0;
            if (relatedToId.HasValue) su["Parent"] = PackCode(pickListAbsEntry, relatedToId.Value);
            manager.SaveSU(su);
            StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(conn).Add(new StorageUnitAction
            {
                TransactionNum = pickListAbsEntry, ActionType = SuActionType.NewSU, SUCode = su.SUCode, RootSU = su.SUCode, WhsCode = warehouseCode, BinAbs = binAbsEntry ?? 0
            }, conn);
            return Pack(pickListAbsEntry, su.SUCode);
        }

        /// One pack for each document of the pick list, related to it.
        public List<LicensePlate> CreatePack(int pickListAbsEntry, int[] warehouseDocumentEntries) =>
            (warehouseDocumentEntries ?? new int[0]).Select(entry =>
            {
                int type = conn.ExecuteScalar<int>(@"SELECT MAX(""BaseObject"") FROM ""PKL1"" WHERE ""AbsEntry"" = @p0 AND ""OrderEntry"" = @p1", Args(pickListAbsEntry, entry));
                if (type == 0) throw new ApplicationException("DocumentNotOnPickList");
                var pack = CreatePack(pickListAbsEntry, 0, null, null, null, null);
                EditPackRelationInfo(pickListAbsEntry, pack.DocEntry, entry, type.ToString(CultureInfo.InvariantCulture));
                return Pack(pickListAbsEntry, pack.SUCode);
            }).ToList();

        public void ChangePackStatus(int pickListAbsEntry, int packAbsEntry, bool open) =>
            new SUManager(conn).UpdateSUStatus(PackCode(pickListAbsEntry, packAbsEntry), open ? "O" : "C");

        /// Gives the pack a new barcode (its SSCC).
        public BusinessItem ChangePackBarCode(int pickListAbsEntry, int packAbsEntry, string barCode)
        {
            var su = new LicensePlate { SUCode = PackCode(pickListAbsEntry, packAbsEntry), SSCC = barCode ?? "" };
            new SUManager(conn).UpdateSUHeader(su);
            return Pack(pickListAbsEntry, su.SUCode);
        }

        /// The pack given, or a new one of the pick list when none is given (created tells which).
        public LicensePlate EnsurePackMetadata(Guid requestGuid, int? pickListAbsEntry, int? packAbsEntry, int? packTypeAbsEntry, int? relatedToId, int? binAbsEntry, out bool created)
        {
            created = !packAbsEntry.HasValue;
            if (!pickListAbsEntry.HasValue) throw new CylaLiaBadRequestException("PickListAbsEntry");
            return created ? CreatePack(pickListAbsEntry.Value, packTypeAbsEntry ?? 0, relatedToId, null, null, binAbsEntry)
                : Pack(pickListAbsEntry.Value, PackCode(pickListAbsEntry.Value, packAbsEntry.Value));
        }

        public void EditPackRelationInfo(int pickListAbsEntry, int packAbsEntry, int? relatedBaseEntry, string relatedType) =>
            conn.ExecuteNonquery(@"UPDATE ""@CT_WMS_OSTU"" SET ""U_RelBaseEntry"" = @p0, ""U_RelType"" = @p1 WHERE ""U_Code"" = @p2",
                Args(relatedBaseEntry ?? 0, relatedType ?? "", PackCode(pickListAbsEntry, packAbsEntry)));

        public SimpleBusinessItem GetPackRelationInfo(int pickListAbsEntry, int packAbsEntry)
        {
            var pack = Pack(pickListAbsEntry, PackCode(pickListAbsEntry, packAbsEntry));
            var info = new SimpleBusinessItem();
            foreach (var name in new[] { "PickListAbsEntry", "PackAbsEntry", "UDFRelatedBaseEntry", "UDFRelatedType" }) info[name] = pack[name];
            return info;
        }

        /// Takes the pack off the pick list and closes its unit.
        public void DeletePack(int pickListAbsEntry, int packAbsEntry)
        {
            string code = PackCode(pickListAbsEntry, packAbsEntry);
            conn.ExecuteNonquery(@"UPDATE ""@CT_WMS_OSUA"" SET ""U_Status"" = 'C' WHERE ""U_TrnEntry"" = @p0 AND ""U_SUCode"" = @p1 AND ""U_ActionType"" = 'NewSU'", Args(pickListAbsEntry, code));
            new SUManager(conn).UpdateSUStatus(code, "C");
        }

        /// The pack with its content.
        public LicensePlate PackDetailsLoad(int pickListAbsEntry, int packAbsEntry) => Pack(pickListAbsEntry, PackCode(pickListAbsEntry, packAbsEntry));

        /// Open packs of open pick lists in the warehouse that the barcode names (code or SSCC; no barcode: all).
        public List<LicensePlate> AvailablePacksForWarehouse(string warehouseCode, string barCode) =>
            conn.ExecuteList(@"SELECT a.""U_TrnEntry"", s.""U_Code"", s.""U_SSCC"" FROM ""@CT_WMS_OSTU"" s INNER JOIN ""@CT_WMS_OSUA"" a ON a.""U_SUCode"" = s.""U_Code""
                INNER JOIN ""OPKL"" p ON p.""AbsEntry"" = a.""U_TrnEntry"" WHERE a.""U_ActionType"" = 'NewSU' AND a.""U_Status"" <> 'C' AND s.""U_Status"" = 'O'
                AND p.""Status"" <> 'C' AND s.""U_WhsCode"" = @p0 ORDER BY s.""DocEntry""", Args(warehouseCode ?? ""), out _)
                .Where(r => string.IsNullOrEmpty(barCode) || r.GetValue<string>("U_Code") == barCode || r.GetValue<string>("U_SSCC") == barCode)
                .Select(r => Pack(r.GetValue<int>("U_TrnEntry"), r.GetValue<string>("U_Code"))).ToList();

        /// For each code, how many packs of the pick list carry it (as code or SSCC).
        public Dictionary<string, int> CreateIdentifierCount(int pickListAbsEntry, string[] codes)
        {
            var packs = GetPacks(pickListAbsEntry);
            return codes.Distinct().ToDictionary(c => c, c => packs.Count(p => p.SUCode == c || p.SSCC == c));
        }

        /// The documents of the pick list (OrderEntry, BaseObject) that no pack other than actualPackAbsEntry is related to.
        public List<SimpleBusinessItem> GetUnRelatedDocuments(int pickListAbsEntry, int? actualPackAbsEntry)
        {
            CheckPickList(pickListAbsEntry);
            return conn.ExecuteList(@"SELECT DISTINCT l.""OrderEntry"", l.""BaseObject"" FROM ""PKL1"" l WHERE l.""AbsEntry"" = @p0 AND NOT EXISTS (" + PacksSql.Replace("SELECT s.\"DocEntry\", s.\"U_Code\"", "SELECT 1")
                + @" AND s.""U_RelBaseEntry"" = l.""OrderEntry"" AND s.""U_RelType"" = CAST(l.""BaseObject"" AS varchar(20)) AND s.""DocEntry"" <> @p1) ORDER BY l.""OrderEntry""",
                Args(pickListAbsEntry, actualPackAbsEntry ?? 0), out _);
        }

        /// A new storage unit in the warehouse and bin holding the lines (item, quantity) of the document (17 order, 15 delivery, 67 transfer).
        public LicensePlate ProccesWarehouseDocument(WarehouseDocumentPackRequest request)
        {
            var tables = new Dictionary<string, string> { { "17", "RDR1" }, { "15", "DLN1" }, { "67", "WTR1" } };
            if (request.DocumentType == null || !tables.TryGetValue(request.DocumentType, out string table)) throw new CylaLiaBadRequestException("DocumentType");
            var lines = conn.ExecuteList("SELECT \"ItemCode\", \"Quantity\" FROM \"" + table + "\" WHERE \"DocEntry\" = @p0 ORDER BY \"LineNum\"", Args(request.DocumentEntry), out _);
            if (lines.Count == 0) throw new CylaLiaNoContentException();
            var manager = new SUManager(conn);
            var su = manager.NewSU(false, request.DocumentType, request.DocumentEntry.ToString(CultureInfo.InvariantCulture), request.WarehouseCode);
            su["Type"] = request.PackTypeAbsEntry.ToString(CultureInfo.InvariantCulture);
            su["BinCode"] = request.BinCode ?? "";
            su["BinAbs"] = request.BinAbsEntry ?? 0;
            foreach (var l in lines)
                su.Childs[0].Properties.Add(new SubBusinessItemContainer { { "ItemCode", (object)l["ItemCode"] }, { "Quantity", l.GetValue<double>("Quantity") }, { "ItemType", "IT" } });
            manager.SaveSU(su);
            return manager.GetSU(su.SUCode, false);
        }

        /// The released allocations of the pick line in the bin with that code.
        public List<SimpleBusinessItem> GetPickItemsByBinCode(int pickListAbsEntry, int wmsLineNum, int? packAbsEntry, string binCode)
        {
            if (packAbsEntry.HasValue) PackCode(pickListAbsEntry, packAbsEntry.Value);
            var rows = conn.ExecuteList(@"SELECT p.""PickEntry"" AS ""WMSLineNum"", p.""ItemCode"", p.""SnBEntry"", p.""RelQtty"", p.""PickQtty"", b.""BinCode"" AS ""Location"", b.""AbsEntry"" AS ""BinAbs""
                FROM ""PKL2"" p INNER JOIN ""OBIN"" b ON b.""AbsEntry"" = p.""BinAbs"" WHERE p.""AbsEntry"" = @p0 AND p.""PickEntry"" = @p1 AND b.""BinCode"" = @p2 ORDER BY p.""Pkl2LinNum""",
                Args(pickListAbsEntry, wmsLineNum, binCode), out _);
            foreach (var r in rows) r["PackAbsEntry"] = packAbsEntry;
            return rows;
        }

        /// Adds (Pick) or takes back (PutBack) the quantities of the requests on their pick lines.
        public void EditPickEntry(PickAndPackPickOperations operation, PickAndPackRequestCollection collection)
        {
            var engine = new GuiEngine(conn, conn.WMSUserName ?? conn.UserName);
            foreach (var request in collection.Requests)
            {
                request.PickListAbsEntry = collection.PickListAbsEntry;
                if (operation == PickAndPackPickOperations.PutBack) request.Quantity = -Math.Abs(request.Quantity);
                PickAndPackRequestValidator.GetPickAndPackRequestExecution(engine, request).Execute();
            }
        }

        private void CheckPickList(int pickListAbsEntry)
        {
            if (conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM ""OPKL"" WHERE ""AbsEntry"" = @p0", Args(pickListAbsEntry)) == 0) throw new CylaLiaNoContentException();
        }

        private string PackCode(int pickListAbsEntry, int packAbsEntry)
        {
            string code = conn.ExecuteMultiFieldQuery(PacksSql + @" AND s.""DocEntry"" = @p1", Args(pickListAbsEntry, packAbsEntry)).GetValue<string>("U_Code");
            return string.IsNullOrEmpty(code) ? throw new ApplicationException("PackNotFound") : code;
        }

        /// The unit with its content and the pack values: PickListAbsEntry, PackAbsEntry, UDFRelatedBaseEntry, UDFRelatedType.
        private LicensePlate Pack(int pickListAbsEntry, string code)
        {
            var pack = new SUManager(conn).GetSU(code, false);
            var relation = conn.ExecuteMultiFieldQuery(@"SELECT ""U_RelBaseEntry"", ""U_RelType"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = @p0", Args(code));
            pack["PickListAbsEntry"] = pickListAbsEntry;
            pack["PackAbsEntry"] = pack["DocEntry"];
            pack["UDFRelatedBaseEntry"] = relation.GetValue<int>("U_RelBaseEntry");
            pack["UDFRelatedType"] = relation.GetValue<string>("U_RelType") ?? "";
            return pack;
        }
    }
}
