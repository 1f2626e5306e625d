using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CylaLia.Base.Session;
using CylaLia.Base.Tools.SSCC;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.BaseLayer.DI;

namespace CylaLia.Base.SU
{
    /// Reads, saves, moves and closes storage units (@CT_WMS_OSTU header, its Code the unit's code; @CT_WMS_STU1 content). Every change gives
    /// inventory-register lines (SUCode, ItemCode, SULineQty = quantity change) that IRManager writes.
    public class SUManager
    {
        public const string Table = "CT_WMS_OSTU", LinesTable = "CT_WMS_STU1";

        /// Header values and the @CT_WMS_OSTU column each is kept in.
        private static readonly string[][] HeaderColumns =
        {
            new[] { "SUCode", "U_Code" }, new[] { "SSCC", "U_SSCC" }, new[] { "Status", "U_Status" }, new[] { "WhsCode", "U_WhsCode" },
            new[] { "BinAbs", "U_BinAbs" }, new[] { "BinCode", "U_BinCode" }, new[] { "Parent", "U_Parent" }, new[] { "CardCode", "U_CardCode" },
            new[] { "Type", "U_Type" }, new[] { "NetWgt", "U_NetWgt" }, new[] { "GrossWgt", "U_GrossWgt" },
            new[] { "Attr1", "U_Attr1" }, new[] { "Attr2", "U_Attr2" }, new[] { "Attr3", "U_Attr3" },
            new[] { "BPPackageNo", "U_BPPackageNo" }
        };

        /// Line values and the @CT_WMS_STU1 column each is kept in.
        private static readonly string[][] LineColumns =
        {
            new[] { "ItemCode", "U_ItemCode" }, new[] { "Quantity", "U_Quantity" }, new[] { "ItemType", "U_ItemType" },
            new[] { "Highlighted", "U_Highlighted" },
            new[] { "ManageType", "U_ManageType" }, new[] { "DistNumber", "U_DistNumber" }, new[] { "SnOrBtnAbs", "U_SnOrBtnAbs" }, new[] { "UoM", "U_UoM" }
        };

        /// Columns of @CT_WMS_OSTU that are not user fields of the storage unit.
        public static readonly List<string> IgnoredUDFColumns = new List<string> { "Code", "Name", "DocEntry", "CreateDate", "CreateTime" }
            .Concat(HeaderColumns.Select(c => c[1])).ToList();

        public enum Type
        {
            SellDocuments = 1
        }

        public SUManager()
        {
        }

        public SUManager(WMSConnection connection)
        {
            Connection = connection;
        }

        public WMSConnection Connection { get; set; }

        /// The transaction type's parameters that steer where units go, read from the custom configuration.
        public TransactionTypeParameters DestinationLogicOwner => new TransactionTypeParameters(Connection);

        private GeneralService Service => Connection.Company.GetCompanyService().GetGeneralService(Table);

        /// The stored row of a storage unit found by its code or SSCC (with its content lines), or null.
        internal GeneralData Load(string suCode)
        {
            if (string.IsNullOrEmpty(suCode)) return null;
            string code = Connection.ExecuteScalar<string>("SELECT \"Code\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = @p0 OR \"U_SSCC\" = @p0 ORDER BY CASE WHEN \"U_Code\" = @p0 THEN 0 ELSE 1 END",
                WMSConnection.Args(suCode));
            if (string.IsNullOrEmpty(code)) return null;
            var p = (GeneralDataParams)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralDataParams);
            p.SetProperty("Code", code);
            return Service.GetByParams(p);
        }

        public bool SUExists(string suCode) => Load(suCode) != null;

        /// The storage unit with its content (Childs[0]: a line per item, UoM and batch/serial (DistNumber), its rows as sub lines: a line's
        /// Quantity is its batch's, as the unit's details screen offers it) and, when withSubSUs, the units inside it (LicensePlates);
        /// null when no unit has that code, or when onlyOpen and the unit is closed.
        public LicensePlate GetSU(string suCode, bool withSubSUs = true, bool onlyOpen = false)
        {
            var row = Load(suCode);
            if (row == null || (onlyOpen && (string)row.GetProperty("U_Status") == "C")) return null;
            var su = new LicensePlate();
            su["Code"] = (string)row.GetProperty("Code");
            su["DocEntry"] = Convert.ToInt32(row.GetProperty("DocEntry") ?? 0);
            foreach (var c in HeaderColumns) su[c[0]] = Value((object)row.GetProperty(c[1]));
            su["BPPackageNo"] = su.GetValue<string>("BPPackageNo") ?? ""; // the ERP gives "" for an empty alpha field
            su["InDb"] = true;
            su["DocumentType"] = "SU";
            var content = new SubBusinessItem { Id = "Content" };
            su.Childs.Add(content);
            var rows = row.Child(LinesTable);
            for (int i = 0; i < rows.Count; i++)
            {
                var r = new SubBusinessItemContainer();
                foreach (var c in LineColumns) r[c[0]] = Value((object)rows.Item(i).GetProperty(c[1]));
                r["ItemType"] = r.GetValue("ItemType", "IT");
                if (r.GetValue<string>("ItemType") == "SU")
                {
                    r["WMSLineNum"] = content.Properties.Count;
                    content.Properties.Add(r);
                    var sub = withSubSUs ? GetSU(r.GetValue<string>("ItemCode"), true) : null;
                    if (sub != null) su.LicensePlates.Add(sub);
                    continue;
                }
                var line = content.Properties.FirstOrDefault(l => l.GetValue<string>("ItemType") == "IT" && l.GetValue<string>("ItemCode") == r.GetValue<string>("ItemCode")
                    && l.GetValue<string>("UoM") == r.GetValue<string>("UoM") && l.GetValue<string>("DistNumber") == r.GetValue<string>("DistNumber"));
                if (line == null)
                {
                    line = new SubBusinessItemContainer();
                    foreach (var c in new[] { "ItemCode", "ItemType", "ManageType", "UoM", "Highlighted", "DistNumber" }) line[c] = r[c];
                    line["ItemName"] = Connection.ExecuteScalar<string>("SELECT \"ItemName\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", WMSConnection.Args(r.GetValue<string>("ItemCode")));
                    line["Quantity"] = 0d;
                    line["WhsCode"] = su["WhsCode"];
                    line["WMSLineNum"] = content.Properties.Count;
                    line["sAbsID"] = 0; // a unit's content is on no document (SU pick and pack's serial scan takes the unit's line with sAbsID 0)
                    content.Properties.Add(line);
                }
                line["Quantity"] = line.GetValue<double>("Quantity") + r.GetValue<double>("Quantity");
                r["WMSLineNum"] = line["WMSLineNum"];
                r["BinAbs"] = su["BinAbs"];
                r["SUCode"] = su["SUCode"];
                line.SubLines.Add(r);
            }
            return su;
        }

        /// Takes back the last numOfCreates picks put into the stored unit: its last numOfCreates content rows (batch/serial or item rows) are removed
        /// and the unit saved again; gives the register lines of what was taken out.
        public List<SimpleBusinessItem> UndoLastSU(BusinessItem parent, string suCode, int numOfCreates)
        {
            var su = GetSU(suCode, false);
            if (su == null || numOfCreates <= 0) return new List<SimpleBusinessItem>();
            var rows = Rows(su.Childs[0].Properties);
            var items = rows.Where(r => r.GetValue<string>("ItemType") != "SU").ToList();
            foreach (var r in items.Skip(Math.Max(0, items.Count - numOfCreates)).ToList()) rows.Remove(r);
            su.Childs[0].Properties = rows;
            return SaveSU(su);
        }

        /// The inventory-register lines of the unit's content as it stands against its stored content (all of it for a new unit).
        public IEnumerable<SimpleBusinessItem> GetIREntries(LicensePlate su)
        {
            var stored = GetSU(su.GetValue<string>("SUCode"), false);
            var old = stored == null ? new List<SubBusinessItemContainer>() : Rows(stored.Childs[0].Properties);
            return Difference(su, old, su.Childs.Count > 0 ? Rows(su.Childs[0].Properties) : old).ToList();
        }

        /// The unit read without the units inside it, with those units (its "SU" content lines) as plates holding only their header
        /// (SUCode, Parent, WhsCode, BinAbs), for GetLicensePlateFromShortValue to fill.
        public static BusinessItem DeFlatten(BusinessItem su)
        {
            foreach (var line in su.Childs.SelectMany(c => c.Properties).Where(l => l.GetValue<string>("ItemType") == "SU").ToList())
            {
                var code = line.GetValue<string>("ItemCode");
                if (su.LicensePlates.Any(lp => lp.GetValue<string>("SUCode") == code)) continue;
                var sub = new LicensePlate();
                sub["SUCode"] = code;
                sub["Parent"] = su["SUCode"];
                sub["WhsCode"] = su["WhsCode"];
                sub["BinAbs"] = su["BinAbs"];
                su.LicensePlates.Add(sub);
            }
            return su;
        }

        /// A stored value as the screens compute with it (numbers as double).
        private static object Value(object v) => v is decimal d ? (double)d : v;

        public LicensePlate GetShortSU(string suCode, TransactionWMS transaction) => GetSU(suCode, false);

        /// A new, not yet saved storage unit with a fresh code (and a new SSCC when asked, for the partner).
        public LicensePlate NewSU(bool generateSSCC = false, string transaction = "", string baseDocEntry = "", string whsCode = "", string cardCode = "")
        {
            var su = new LicensePlate();
            su["SUCode"] = NewSUCode(Connection);
            su["Code"] = su["SUCode"]; // the code its row is saved under, as the packaging's register lines read it
            su["SSCC"] = generateSSCC ? new SSCCTools().GenerateSSCC(Connection, Table, baseDocEntry ?? "", cardCode ?? "", whsCode ?? "") : "";
            su["Status"] = "O";
            su["WhsCode"] = whsCode ?? "";
            su["Transaction"] = transaction ?? "";
            su["BaseDocEntry"] = baseDocEntry ?? "";
            su["InDB"] = false; // not stored yet, as the documents' readers of InDB take a new unit
            su.Childs.Add(new SubBusinessItem { Id = "Content" });
            return su;
        }

        private static readonly object codeLock = new object();
        private static int lastCode;

        /// A code no storage unit has yet: SU followed by a number above every saved unit's and every code handed out before.
        public static string NewSUCode(WMSConnection conn)
        {
            int max = conn.ExecuteScalar<int>("SELECT COALESCE(MAX(\"DocEntry\"), 0) FROM \"@CT_WMS_OSTU\"");
            lock (codeLock) return "SU" + (lastCode = Math.Max(lastCode, max) + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// Saves the unit's header and content (and the units inside it) and returns the register lines of what changed.
        public List<SimpleBusinessItem> SaveSU(BusinessItem su, bool persistData = true, bool addDigitalSign = false, bool checkSign = false, WMSSession session = null,
            bool skipMergeCheck = false, bool enableRecalculateInventoryRegisters = true, string status = null, bool saveInInventoryRegister = false,
            bool isHardIntegrationHandle = false, bool execute = true)
        {
            var irLines = new List<SimpleBusinessItem>();
            string code = su.GetValue<string>("SUCode");
            if (string.IsNullOrEmpty(code)) su["SUCode"] = code = NewSUCode(Connection);
            foreach (var sub in su.LicensePlates.Where(s => !IsPartialTake(s)))
            {
                sub["Parent"] = code;
                if (string.IsNullOrEmpty(sub.GetValue<string>("WhsCode"))) sub["WhsCode"] = su["WhsCode"];
                if (sub.GetValue<int>("BinAbs") == 0) sub["BinAbs"] = su["BinAbs"];
                irLines.AddRange(SaveSU(sub, persistData, false, false, session, skipMergeCheck, enableRecalculateInventoryRegisters, status));
            }
            var row = Load(code);
            var old = row == null ? new List<SubBusinessItemContainer>() : Rows(GetSU(code, false).Childs[0].Properties);
            var lines = su.Childs.Count > 0 ? Rows(IsPartialTake(su) ? Rest(su.Childs[0].Properties) : su.Childs[0].Properties) : old;
            bool isNew = row == null;
            if (isNew)
            {
                row = (GeneralData)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralData);
                int entry = Connection.ExecuteScalar<int>("SELECT COALESCE(MAX(\"DocEntry\"), 0) + 1 FROM \"@CT_WMS_OSTU\"");
                row.SetProperty("Code", code);
                row.SetProperty("DocEntry", entry);
                row.SetProperty("CreateDate", DateTime.Today);
                row.SetProperty("CreateTime", DateTime.Now.Hour * 100 + DateTime.Now.Minute);
            }
            foreach (var c in HeaderColumns)
                if (su.Header.ContainsKey(c[0])) row.SetProperty(c[1], Column(c[1], (object)su[c[0]]));
            row.SetProperty("U_Status", status ?? su.GetValue("Status", (string)row.GetProperty("U_Status") ?? "O"));
            var kids = row.Child(LinesTable);
            while (kids.Count > 0) kids.Remove(0);
            foreach (var line in lines)
            {
                var kid = kids.Add();
                foreach (var c in LineColumns) kid.SetProperty(c[1], Column(c[1], (object)line[c[0]]));
                if (string.IsNullOrEmpty(line.GetValue<string>("ManageType"))) kid.SetProperty("U_ManageType", Column("U_ManageType", (object)line["ManType"]));
                if (string.IsNullOrEmpty(line.GetValue<string>("ItemType"))) kid.SetProperty("U_ItemType", "IT");
            }
            if (isNew) Service.Add(row);
            else Service.Update(row);
            irLines.AddRange(Difference(su, old, lines));
            if (saveInInventoryRegister) new IRManager(Connection).SaveInventoryRegister(irLines);
            return irLines;
        }

        /// The content as stored: one row per batch/serial sub line of an item line (the line itself when it has none) and one per unit inside;
        /// rows without quantity left out.
        private static List<SubBusinessItemContainer> Rows(List<SubBusinessItemContainer> lines) =>
            lines.SelectMany(l => l.GetValue<string>("ItemType") == "SU" || l.SubLines.Count == 0 ? new[] { l } : l.SubLines.Select(sub =>
            {
                var r = new SubBusinessItemContainer();
                foreach (var c in LineColumns) r[c[0]] = (object)(sub.Header.ContainsKey(c[0]) ? sub[c[0]] : l[c[0]]);
                r["ManType"] = l["ManType"];
                return r;
            }).ToArray()).Where(r => r.GetValue<double>("Quantity") != 0 || r.GetValue<string>("ItemType") == "SU").ToList();

        /// Whether part of the unit was taken onto a document (SUAction 3, OutSUAction.PartialSUTakeContentFromSU, and attached as not taken whole,
        /// EntireSU false, as BusinessItemTools.AddSUToParent marks it): the unit stays where it is and keeps the rest of its content.
        private static bool IsPartialTake(BusinessItem su) => su.Header.GetValue<string>("SUAction") == ((int)OutSUAction.PartialSUTakeContentFromSU).ToString() && !su.Header.GetValue("EntireSU", true);

        /// Copies of the content lines less what was taken from them (the SelectedQty of each line and sub line).
        private static List<SubBusinessItemContainer> Rest(List<SubBusinessItemContainer> lines) => lines.Select(l =>
        {
            var rest = l.Clone<SubBusinessItemContainer>();
            foreach (var part in rest.SubLines.Append(rest)) part["Quantity"] = part.GetValue<double>("Quantity") - part.GetValue<double>("SelectedQty");
            return rest;
        }).ToList();

        public List<SimpleBusinessItem> SaveSU(BusinessItem su, List<LicensePlate> subSUs)
        {
            su.LicensePlates = subSUs ?? su.LicensePlates;
            return SaveSU(su);
        }

        private static object Column(string column, object value)
        {
            if (value is Newtonsoft.Json.Linq.JValue j) value = j.Value;
            if (column == "U_BinAbs" || column == "U_SnOrBtnAbs") return BusinessProperty.Convert<int>(value);
            if (column == "U_Quantity" || column == "U_NetWgt" || column == "U_GrossWgt") return BusinessProperty.Convert<double>(value);
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static string Key(SubBusinessItemContainer l) =>
            l.GetValue("ItemType", "IT") + "|" + l.GetValue<string>("ItemCode") + "|" + l.GetValue<string>("DistNumber") + "|" + l.GetValue<string>("UoM");

        /// Register lines for the change of content from old to now, one per item (and batch/serial) whose quantity changed.
        private static IEnumerable<SimpleBusinessItem> Difference(BusinessItem su, List<SubBusinessItemContainer> old, List<SubBusinessItemContainer> now)
        {
            var keys = old.Concat(now).GroupBy(Key);
            foreach (var k in keys)
            {
                double qty = now.Where(l => Key(l) == k.Key).Sum(l => l.GetValue<double>("Quantity")) - old.Where(l => Key(l) == k.Key).Sum(l => l.GetValue<double>("Quantity"));
                if (qty != 0) yield return IRLine(su, k.First(), qty, qty > 0 ? "A" : "R");
            }
        }

        internal static SimpleBusinessItem IRLine(BusinessItem su, SubBusinessItemContainer line, double qty, string operation)
        {
            var ir = new SimpleBusinessItem();
            ir["SUCode"] = su.GetValue<string>("SUCode");
            ir["ItemCode"] = line.GetValue<string>("ItemCode");
            ir["ItemType"] = line.GetValue("ItemType", "IT");
            ir["DistNumber"] = line.GetValue<string>("DistNumber") ?? "";
            ir["SULineQty"] = qty;
            ir["WhsCode"] = su.GetValue<string>("WhsCode") ?? "";
            ir["BinAbs"] = su.GetValue<int>("BinAbs");
            ir["OperType"] = operation;
            return ir;
        }

        /// Closes the unit (status C, content emptied) and, with closeSubSUs, the units inside it; gives the register lines that take its content out.
        public List<SimpleBusinessItem> CloseSU(BusinessItem su, bool closeSubSUs = false)
        {
            var irLines = new List<SimpleBusinessItem>();
            var stored = GetSU(su.GetValue<string>("SUCode"), closeSubSUs);
            if (stored == null) return irLines;
            if (closeSubSUs) stored.LicensePlates.ForEach(s => irLines.AddRange(CloseSU(s, true)));
            irLines.AddRange(stored.Childs[0].Properties.Where(l => l.GetValue<double>("Quantity") != 0)
                .Select(l => IRLine(stored, l, -l.GetValue<double>("Quantity"), "C")));
            stored.LicensePlates.Clear();
            stored.Childs[0].Properties.Clear();
            SaveSU(stored, status: "C");
            su["Status"] = "C";
            return irLines;
        }

        /// Moves the unit and the units inside it to another warehouse/bin; gives one register line per content line moved
        /// (SULineQty the quantity moved, FromWhsCode/FromBinAbs where it was).
        public List<SimpleBusinessItem> TransferSU(BusinessItem su, string whsCode, object binAbs, string binCode)
        {
            var stored = GetSU(su.GetValue<string>("SUCode"), true) ?? throw new InvalidOperationException("SU " + su.GetValue<string>("SUCode") + " does not exist");
            string fromWhs = stored.GetValue<string>("WhsCode");
            int fromBin = stored.GetValue<int>("BinAbs");
            var irLines = new List<SimpleBusinessItem>();
            foreach (var s in new[] { stored, (LicensePlate)su })
            {
                s["WhsCode"] = whsCode;
                s["BinAbs"] = BusinessProperty.Convert<int>(binAbs is Newtonsoft.Json.Linq.JValue j ? j.Value : binAbs);
                s["BinCode"] = binCode ?? "";
            }
            stored.LicensePlates.ForEach(s => irLines.AddRange(TransferSU(s, whsCode, binAbs, binCode)));
            stored.LicensePlates.Clear();
            SaveSU(stored);
            foreach (var l in stored.Childs[0].Properties.Where(l => l.GetValue<double>("Quantity") != 0))
            {
                var ir = IRLine(stored, l, l.GetValue<double>("Quantity"), "T");
                ir["FromWhsCode"] = fromWhs ?? "";
                ir["FromBinAbs"] = fromBin;
                irLines.Add(ir);
            }
            return irLines;
        }

        /// Writes the header values of the unit (not its content).
        public void UpdateSUHeader(BusinessItem su)
        {
            var stored = GetSU(su.GetValue<string>("SUCode"), false) ?? throw new InvalidOperationException("SU " + su.GetValue<string>("SUCode") + " does not exist");
            foreach (var c in HeaderColumns)
                if (su.Header.ContainsKey(c[0])) stored[c[0]] = su[c[0]];
            SaveSU(stored);
        }

        public void UpdateSUStatus(string suCode, string status)
        {
            var stored = GetSU(suCode, false) ?? throw new InvalidOperationException("SU " + suCode + " does not exist");
            SaveSU(stored, status: status);
        }

        /// Copies the storage unit's user fields (properties named U_...) onto its @CT_WMS_OSTU row.
        public static void SetUDFForSuHeader(BusinessProperty prop, GeneralData data)
        {
            if (prop?.Name == null || IgnoredUDFColumns.Contains(prop.Name)) return;
            data.SetProperty(prop.Name, (object)prop.Value is Newtonsoft.Json.Linq.JValue j ? j.Value : (object)prop.Value);
        }
    }
}
