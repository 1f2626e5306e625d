/*
 * Handles serial numbers that have no DistNumber, which appear in a serial string as the prefix
 * "AbsEntry: " followed by the record's AbsEntry. IsSerialEmpty detects the prefix and
 * GetDistNuberAbsEntryAndSerial parses the number back out. GetListEmptySerialAbs queries such
 * serials in stock. GetStandardSerializationWorkflow writes quantities onto a line before loading
 * a wizard for it. One shared instance is reached through Manager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.WebAPI.Managers
{
    /// <summary>
    /// The defaults -1 and empty text are what GetDistNuberAbsEntryAndSerial returns for a serial
    /// without the prefix.
    /// </summary>
    public class DistNumberAbs
    {
        public string DistNumber;
        public int AbsEntry;

        public DistNumberAbs()
        {
            this.AbsEntry = -1;
            this.DistNumber = "";
        }
    }

    public class EmptySerialManager
    {
        public static readonly string EmptySerialName = "AbsEntry: ";

        private static EmptySerialManager _emptySerialManager;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static EmptySerialManager Manager
        {
            get
            {
                if (_emptySerialManager == null)
                    _emptySerialManager = new EmptySerialManager();
                return _emptySerialManager;
            }
        }

        /// <summary>
        /// "AbsEntry: 42" gives AbsEntry 42 with empty DistNumber, while "ABC123" keeps the
        /// defaults -1 and "".
        /// </summary>
        public DistNumberAbs GetDistNuberAbsEntryAndSerial(string serial)
        {
            DistNumberAbs absNum = new DistNumberAbs();
            if (IsSerialEmpty(serial))
            {
                string absEntryText = serial.Substring(EmptySerialName.Length);
                // Text after the prefix that isn't an integer leaves absEntry at 0, so the result
                // carries 0 rather than -1.
                int.TryParse(absEntryText, out int absEntry);
                absNum.AbsEntry = absEntry;
                absNum.DistNumber = string.Empty;
            }

            return absNum;
        }

        /// AbsEntries of serial numbers of the item without a number (DistNumber empty) in stock in the bin (BinAbsEntry, when the
        /// warehouse uses bins) or the warehouse, not among excludedAbs, lowest first, at most quantity of them.
        public List<int> GetListEmptySerialAbs(WMSConnection conn, HttpRequestMessage request, TransactionWMS transaction, BusinessItem inputData, BusinessItem line, List<int> excludedAbs, double quantity)
        {
            // A positive bin selects the per-bin check in OSBQ, otherwise stock is checked per
            // warehouse in OSRQ; all three arguments are bound either way.
            int binAbs = inputData.GetValue<int>("BinAbsEntry");
            string stock = binAbs > 0
                ? @"EXISTS (SELECT 1 FROM ""OSBQ"" Q WHERE Q.""SnBMDAbs"" = T0.""AbsEntry"" AND Q.""BinAbs"" = @p1 AND Q.""OnHandQty"" > 0)"
                : @"EXISTS (SELECT 1 FROM ""OSRQ"" Q WHERE Q.""MdAbsEntry"" = T0.""AbsEntry"" AND Q.""WhsCode"" = @p2 AND Q.""Quantity"" > 0)";
            // COALESCE treats a null DistNumber like an empty one. Exclusion and the limit run in
            // memory after the query, and the cast truncates, so a quantity of 2.7 yields at most
            // 2 entries.
            return conn.ExecuteList(@"SELECT T0.""AbsEntry"" FROM ""OSRN"" T0 WHERE T0.""ItemCode"" = @p0 AND COALESCE(T0.""DistNumber"", '') = '' AND " + stock + @" ORDER BY T0.""AbsEntry""",
                    WMSConnection.Args(inputData.GetValue<string>("ItemCode"), binAbs, inputData.GetValue<string>("WhsCode")), out _)
                .Select(r => r.GetValue<int>("AbsEntry")).Where(a => excludedAbs == null || !excludedAbs.Contains(a)).Take((int)quantity).ToList();
        }

        /// The empty-serial wizard (workflowFile in Workflows/Serialization) bound to the line, with the stock, open, selected quantity and the storage unit (SUAbsEntry, -1 none).
        public Workflow GetStandardSerializationWorkflow(BaseController controller, BusinessItem line, int onHandQuantity, int openQuantity, int selectedQuantity, string workflowFile,
            bool readOnly, int suAbsEntry, bool fromSU)
        {
            // The quantities are written into the caller's line before it is handed to the
            // workflow.
            line["OnHandQuantity"] = onHandQuantity;
            line["OpenQuantity"] = openQuantity;
            line["SelectedQuantity"] = selectedQuantity;
            line["SUAbsEntry"] = suAbsEntry;
            return controller.GetWorkflow(System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(), "Serialization", workflowFile), line);
        }

        /// <summary>
        /// A null serial throws, and the comparison is culture-sensitive and case-sensitive.
        /// </summary>
        public bool IsSerialEmpty(string serial)
        {
            return serial.StartsWith(EmptySerialManager.EmptySerialName);
        }
    }
}
