/*
 * Records and reads the inventory register: entries in @CT_WMS_OIRG, each tied to a target
 * document by U_TrgDocEnt and U_TrgDocType, with unit lines in @CT_WMS_IRG1. Writes go through the
 * ERP's general service for that table, while lookups by document and deletion query the tables by
 * SQL. Get turns a failed fetch into null, which SaveInventoryRegister and GetSUCodesFromIR both
 * take as no entry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.BaseLayer.DI;

namespace CylaLia.Base.SU
{
    /// The inventory register: what each document (U_TrgDocEnt/U_TrgDocType) did to storage units (@CT_WMS_OIRG, lines @CT_WMS_IRG1).
    public class IRManager
    {
        public const string Table = "CT_WMS_OIRG", LinesTable = "CT_WMS_IRG1";

        public IRManager(WMSConnection connection)
        {
            Connection = connection;
        }

        public WMSConnection Connection { get; }

        /// <summary>
        /// A fresh general service is obtained from the company service on every access.
        /// </summary>
        private GeneralService Service => Connection.Company.GetCompanyService().GetGeneralService(Table);

        /// Codes of the register: the next number above the highest code.
        private class IRCodeGenerator : ICodeGenerator
        {
            /// <summary>
            /// Codes are compared as integers, so "10" ranks above "9"; with an empty table
            /// COALESCE yields 0 and the first code is "1".
            /// </summary>
            public string GetNextCode(WMSConnection conn) =>
                (conn.ExecuteScalar<int>("SELECT COALESCE(MAX(CAST(\"Code\" AS INTEGER)), 0) + 1 FROM \"@CT_WMS_OIRG\"")).ToString(CultureInfo.InvariantCulture);
        }

        public static ICodeGenerator GetIRCodegenerator() => new IRCodeGenerator();

        /// Writes the register lines under a new register entry for the document (or under irCode when given); returns the entry's code.
        public string SaveInventoryRegister(List<SimpleBusinessItem> lines, int docEntry = -1, int docType = -1, bool closed = true, string irCode = "", string baseDocType = "")
        {
            // With nothing to write, no entry is made or changed, and the given code comes back (a
            // null code comes back as "").
            if (lines == null || lines.Count == 0) return irCode ?? "";
            GeneralData head = null;
            // A code that Get cannot find falls through to a new entry, whose generated code
            // replaces irCode; for example, asking for "15" when the highest code is 20 writes and
            // returns "21".
            if (!string.IsNullOrEmpty(irCode)) head = Get(irCode);
            bool isNew = head == null;
            if (isNew)
            {
                head = (GeneralData)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralData);
                head.SetProperty("Code", irCode = GetIRCodegenerator().GetNextCode(Connection));
                head.SetProperty("U_TrgDocEnt", docEntry);
                head.SetProperty("U_TrgDocType", docType);
                head.SetProperty("U_DocType", baseDocType ?? "");
                // Entries saved with closed set to false get "O", the status ExistsOpenedIR
                // counts.
                head.SetProperty("U_Status", closed ? "C" : "O");
                head.SetProperty("U_CreateDate", DateTime.Now);
            }
            // New lines are added after any already on the entry, so saving to an existing code
            // extends its content rather than replacing it.
            var kids = head.Child(LinesTable);
            foreach (var l in lines)
            {
                var kid = kids.Add();
                kid.SetProperty("U_LplCode", l.GetValue<string>("SUCode") ?? "");
                kid.SetProperty("U_ItemCode", l.GetValue<string>("ItemCode") ?? "");
                kid.SetProperty("U_ItemType", l.GetValue("ItemType", "IT"));
                kid.SetProperty("U_DistNumber", l.GetValue<string>("DistNumber") ?? "");
                kid.SetProperty("U_Quantity", l.GetValue<double>("SULineQty"));
                kid.SetProperty("U_WhsCode", l.GetValue<string>("WhsCode") ?? "");
                kid.SetProperty("U_BinAbs", l.GetValue<int>("BinAbs"));
                kid.SetProperty("U_OperType", l.GetValue<string>("OperType") ?? "");
            }
            // Only a freshly built entry is added; a fetched one is updated with its appended
            // lines.
            if (isNew) Service.Add(head);
            else Service.Update(head);
            return irCode;
        }

        private GeneralData Get(string code)
        {
            var p = (GeneralDataParams)Service.GetDataInterface(GeneralServiceDataInterfaces.gsGeneralDataParams);
            p.SetProperty("Code", code);
            try
            {
                // Any COM error from the fetch is reported as null, so callers treat it as a
                // missing entry.
                return Service.GetByParams(p);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return null;
            }
        }

        /// The code of the latest register entry of the document, or "".
        public string GetIRCode(int docEntry, int docType) =>
            Connection.ExecuteScalar<string>(string.Format(CultureInfo.InvariantCulture,
                "SELECT \"Code\" FROM \"@CT_WMS_OIRG\" WHERE \"U_TrgDocEnt\" = {0} AND \"U_TrgDocType\" = {1} ORDER BY CAST(\"Code\" AS INTEGER) DESC", docEntry, docType)) ?? "";

        public bool ExistsOpenedIR(int docEntry, int docType) =>
            Connection.ExecuteScalar<int>(string.Format(CultureInfo.InvariantCulture,
                "SELECT COUNT(*) FROM \"@CT_WMS_OIRG\" WHERE \"U_TrgDocEnt\" = {0} AND \"U_TrgDocType\" = {1} AND \"U_Status\" = 'O'", docEntry, docType)) > 0;

        /// The storage units named in the register entry, each once, in the order written.
        public List<string> GetSUCodesFromIR(string irCode)
        {
            var head = string.IsNullOrEmpty(irCode) ? null : Get(irCode);
            var codes = new List<string>();
            if (head == null) return codes;
            var kids = head.Child(LinesTable);
            for (int i = 0; i < kids.Count; i++)
            {
                string code = kids.Item(i).GetProperty("U_LplCode");
                // Blank codes are skipped and repeats are dropped by exact, case-sensitive
                // comparison; lines A, B, A give [A, B].
                if (!string.IsNullOrEmpty(code) && !codes.Contains(code)) codes.Add(code);
            }
            return codes;
        }

        /// The storage units of all register entries of the document, each once.
        public List<string> GetSUCodesForReceipt(int docEntry, int docType) =>
            Connection.ExecuteList("SELECT \"Code\" FROM \"@CT_WMS_OIRG\" WHERE \"U_TrgDocEnt\" = @p0 AND \"U_TrgDocType\" = @p1 ORDER BY CAST(\"Code\" AS INTEGER)",
                WMSConnection.Args(docEntry, docType), out _).SelectMany(r => GetSUCodesFromIR(r.GetValue<string>("Code"))).Distinct().ToList();

        /// The last storage unit of the document's register entries whose status is suStatus, or "".
        public string GetLastSUCodeForPickReceipt(int docEntry, int docType, string suStatus)
        {
            var manager = new SUManager(Connection);
            // Only the latest entry, the highest code from GetIRCode, is read; each unit's status
            // comes from SUManager, and the last unit in write order with the wanted status wins.
            return GetSUCodesFromIR(GetIRCode(docEntry, docType)).LastOrDefault(c => manager.GetSU(c, false)?.GetValue<string>("Status") == suStatus) ?? "";
        }

        /// Removes the register entries of the document with their lines.
        public void DeleteInventoryRegister(int docEntry, int docType)
        {
            string where = string.Format(CultureInfo.InvariantCulture, "\"U_TrgDocEnt\" = {0} AND \"U_TrgDocType\" = {1}", docEntry, docType);
            // Lines are deleted first because their subquery finds the codes through the header
            // rows, which the next statement removes.
            Connection.ExecuteQuery("DELETE FROM \"@CT_WMS_IRG1\" WHERE \"Code\" IN (SELECT \"Code\" FROM \"@CT_WMS_OIRG\" WHERE " + where + ")");
            Connection.ExecuteQuery("DELETE FROM \"@CT_WMS_OIRG\" WHERE " + where);
        }
    }
}
