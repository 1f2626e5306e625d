using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Barcode.Decoder;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.LicensePlates
{
    /// Storage units (licence plates) as the controllers ask for them: by scanned barcode, code or SSCC.
    public static partial class LicensePlateManager
    {
        /// Status of a storage unit (U_Status): O open, C closed, CR created and not yet on a document, PR picked/reserved.
        public const string Open = "O", Closed = "C";

        /// The storage unit code the scan names: the SU found by the barcode's SSCC (AI 00) or by the raw value as code or SSCC;
        /// the value itself when no unit has it (a code for a new unit).
        public static string GetSUCodeFromScanner(BarcodeDecoder decoder, string scannerValue, WMSConnection conn, bool existingSu = true)
        {
            string value = decoder != null && decoder.HasValue(SupportedApplicationIdentifier.SSCC) ? decoder.GetValue(SupportedApplicationIdentifier.SSCC) : scannerValue;
            var su = new SUManager(conn).GetSU(value, false);
            return su != null ? su.GetValue<string>("SUCode") : value;
        }

        /// Whether a storage unit has that code (withSSCC: or that SSCC); onlyOpen: and is open; onlyRoot: and is not inside another unit;
        /// sellDocument: with onlyOpen, a unit already given out (closed) counts too.
        public static bool SUExists(WMSConnection conn, string suCode, bool withSSCC = false, bool onlyOpen = false, bool onlyRoot = false, bool sellDocument = false)
        {
            var su = new SUManager(conn).GetSU(suCode, false);
            if (su == null || (!withSSCC && !suCode.Equals(su.GetValue<string>("SUCode"), StringComparison.InvariantCultureIgnoreCase))) return false;
            string status = su.GetValue<string>("Status");
            if (onlyOpen && status != Open && !(sellDocument && status == Closed)) return false;
            return !onlyRoot || string.IsNullOrEmpty(su.GetValue<string>("Parent"));
        }

        /// An open unit can be worked with; with allowCreated also one made on a document not yet posted (CR).
        public static bool IsSUAvailbleForOperation(WMSConnection conn, string suCode, bool allowCreated = false)
        {
            string status = new SUManager(conn).GetSU(suCode, false)?.GetValue<string>("Status");
            return status == Open || (allowCreated && status == "CR");
        }

        /// The message why the unit's status forbids working with it ("" when allowed): a closed unit, or a unit not yet on a document (CR).
        public static string BlockSUActionByStatus(WMSConnection conn, string suCode, bool allowCreated = true, bool allowPicked = false)
        {
            var su = new SUManager(conn).GetSU(suCode, false);
            if (su == null) return "";
            switch (su.GetValue<string>("Status"))
            {
                case Closed: return "SU is closed";
                case "CR": return allowCreated ? "" : "SU is not yet received";
                case "PR": return allowPicked ? "" : "SU is picked";
                default: return "";
            }
        }

        public static string BlockSUActionByStatus(BarcodeDecoder decoder, string scannerValue, WMSConnection conn) =>
            BlockSUActionByStatus(conn, GetSUCodeFromScanner(decoder, scannerValue, conn), false);

        /// False when another open unit of the warehouse, not among suCodesTaken, holds the item and was made before suCode (first in, first out).
        public static bool IsSUFIFOFirst(WMSConnection conn, string whsCode, string itemCode, string suCode, string[] suCodesTaken)
        {
            var older = conn.ExecuteList(@"SELECT DISTINCT T0.""U_Code"" FROM ""@CT_WMS_OSTU"" T0 INNER JOIN ""@CT_WMS_STU1"" T1 ON T1.""Code"" = T0.""Code""
                INNER JOIN ""@CT_WMS_OSTU"" T2 ON T2.""U_Code"" = @p2
                WHERE T0.""U_WhsCode"" = @p0 AND T0.""U_Status"" = 'O' AND T1.""U_ItemCode"" = @p1 AND T1.""U_Quantity"" > 0 AND T0.""U_Code"" <> @p2
                AND (T0.""CreateDate"" < T2.""CreateDate"" OR (T0.""CreateDate"" = T2.""CreateDate"" AND T0.""DocEntry"" < T2.""DocEntry""))",
                WMSConnection.Args(whsCode, itemCode, suCode), out _);
            return older.All(r => (suCodesTaken ?? new string[0]).Contains(r.GetValue<string>("U_Code"), StringComparer.InvariantCultureIgnoreCase));
        }

        public static LicensePlate GetLicensePlate(WMSConnection conn, string suCode, bool withSubSUs = true) => new SUManager(conn).GetSU(suCode, withSubSUs);

        /// A new storage unit (not saved) with a new code, for the transaction and document it is made on.
        public static LicensePlate GetNewLicensePlate(WMSConnection conn, bool generateSSCC = false, string transaction = "", string doc = "", string cardCode = "", string whsCode = "")
        {
            var su = new SUManager(conn).NewSU(generateSSCC, transaction, doc, whsCode);
            su["CardCode"] = cardCode ?? "";
            su["BinAbs"] = 0;
            su["NetWgt"] = 0d;
            su["GrossWgt"] = 0d;
            return su;
        }

        /// Saves a new empty unit at the warehouse and bin (inside masterSUCode when given) for a stock counting; returns its code.
        public static string CreateNewSUFromStockCounting(WMSConnection conn, string whsCode, int binAbs, string masterSUCode)
        {
            var su = GetNewLicensePlate(conn, whsCode: whsCode);
            su["BinAbs"] = binAbs > 0 ? binAbs : 0;
            su["Parent"] = masterSUCode ?? "";
            new SUManager(conn).SaveSU(su);
            return su.GetValue<string>("SUCode");
        }

        /// The units in the inventory register of the document (object type, DocEntry).
        public static List<string> GetSUCodesForDocument(WMSConnection conn, int objType, int docEntry) =>
            conn.ExecuteList("SELECT DISTINCT T1.\"U_LplCode\" FROM \"@CT_WMS_OIRG\" T0 INNER JOIN \"@CT_WMS_IRG1\" T1 ON T1.\"Code\" = T0.\"Code\" "
                + "WHERE T0.\"U_TrgDocType\" = @p0 AND T0.\"U_TrgDocEnt\" = @p1 ORDER BY 1", WMSConnection.Args(objType, docEntry), out _)
                .Select(r => r.GetValue<string>("U_LplCode")).Where(c => !string.IsNullOrEmpty(c)).ToList();

        /// The outermost units holding the given units (each unit's chain of parents followed up), once each.
        public static List<string> GetRootSUCodes(WMSConnection conn, IEnumerable<string> suCodes) =>
            suCodes.Select(code =>
            {
                string parent;
                while (!string.IsNullOrEmpty(parent = conn.ExecuteScalar<string>("SELECT \"U_Parent\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = @p0", WMSConnection.Args(code))))
                    code = parent;
                return code;
            }).Distinct().ToList();

        /// Saves the units with the given status, outside any document.
        public static List<SimpleBusinessItem> SaveLplWithoutDocument(WMSConnection conn, IEnumerable<BusinessItem> licensePlates, string status)
        {
            var manager = new SUManager(conn);
            return licensePlates.SelectMany(lp => manager.SaveSU(lp, status: status)).ToList();
        }

        /// Saves a unit being made on a document as created (CR) until the document is posted.
        public static void SaveTmpLpl(WMSConnection conn, LicensePlate licensePlate) => new SUManager(conn).SaveSU(licensePlate, status: "CR");

        /// Puts the unit suCode inside the unit parentCode.
        public static void UpdateSUParent(WMSConnection conn, string suCode, string parentCode)
        {
            var manager = new SUManager(conn);
            var su = manager.GetSU(suCode, false) ?? throw new InvalidOperationException("SU " + suCode + " does not exist");
            su["Parent"] = parentCode ?? "";
            manager.UpdateSUHeader(su);
        }

        /// Makes a storage unit for a document in progress from the item's values (warehouse, bin, partner, base document, content lines
        /// and units inside): a new code (and SSCC when GenerateSSCC is set) unless the item has an SUCode, saved as created (CR) until the
        /// document is posted; the unit as saved.
        public static LicensePlate CreateSU(WMSConnection conn, BusinessItem businessItem)
        {
            var manager = new SUManager(conn);
            var su = manager.NewSU(businessItem.GetValue<bool>("GenerateSSCC", false), businessItem.GetValue<string>("Transaction", ""),
                businessItem.GetValue<string>("BaseDocEntry", ""), businessItem.GetValue<string>("WhsCode", ""));
            foreach (var property in businessItem.Header)
                if (property.Value != null && !(property.Value is string text && text.Length == 0)) su.Header.SetValue(property.Name, (object)property.Value);
            if (businessItem.Childs.Count > 0) su.Childs = businessItem.Childs;
            su.LicensePlates = businessItem.LicensePlates;
            manager.SaveSU(su, status: "CR");
            return manager.GetSU(su.SUCode);
        }
    }
}
