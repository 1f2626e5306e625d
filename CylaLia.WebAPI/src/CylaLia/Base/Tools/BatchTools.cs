using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using System.Net.Http;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;

namespace CylaLia.Base.Tools
{
    /// The order batches are offered in.
    public class BatchTools
    {
        public static BatchTools Manager { get; } = new BatchTools();

        /// Batch numbers from the generator the modules register (IGenerator).
        public class Generator
        {
            public static Generator Manager { get; } = new Generator();

            /// Sets the item's BatchNumber and DistNumber to a new batch number, one request at a time per lock.
            public void GenerateBatchNumber(WMSConnection conn, object lockObject, BusinessItem bi, string itemCode, string classification, string revisionCode,
                string revisionName, string morDocEntry, string morLineNum, string documentLastBatch, bool withQuestion = true)
            {
                var generator = OpenNETCF.IoC.RootWorkItem.Services.Get<IGenerator>() ?? throw new InvalidOperationException("No batch number generator is registered.");
                lock (lockObject ?? this)
                {
                    generator.Connection = conn;
                    string batch = generator.GenerateBatchNumber(bi).GetValue<string>("BatchNumber");
                    bi["BatchNumber"] = batch;
                    bi["DistNumber"] = batch;
                }
            }

            /// Creates noOfCreate new batches on the line to add (items' second item, its Quantity each), each added to the document
            /// (the first item) through the screen's item workflow; a refused one stops with its message.
            public void GenerateBatchNumberAutoCreation(WMSConnection conn, object lockObject, BusinessItemPlaceholder items, bool ignoreQuestion,
                Func<BusinessItemPlaceholder, bool, string, HttpResponseMessage> processItemWorkflow, string itemCode, int noOfCreate, string classification,
                string revision = "", string revisionName = "", string morDocEntry = "", string morLineNum = "", string printerName = "")
            {
                for (int i = 0; i < noOfCreate; i++)
                {
                    GenerateBatchNumber(conn, lockObject, items.BusinessItems[1], itemCode, classification, revision, revisionName, morDocEntry, morLineNum, "", !ignoreQuestion);
                    Process(processItemWorkflow(items, ignoreQuestion, printerName));
                }
            }

            internal static void Process(HttpResponseMessage response)
            {
                if (!response.IsSuccessStatusCode)
                    throw new Exception(response.Content?.ReadAsStringAsync().Result);
            }
        }

        /// The batch's quantity already on the document's lines of the item and warehouse (in the bin, when binAbs > 0).
        public double BatchQtyExistInLines(BusinessItem parent, string itemCode, string whsCode, string distNumber, int binAbs = 0, bool baseUnits = false) =>
            baseUnits ? BatchQtyBaseUnitsExistInLines(parent, itemCode, whsCode, distNumber, binAbs) : Sum(parent, itemCode, whsCode, distNumber, binAbs, (line, sub, qty) => qty);

        /// The same in base units (QuantityBaseUnits, else the quantity times the line's NumPerMsr).
        public double BatchQtyBaseUnitsExistInLines(BusinessItem parent, string itemCode, string whsCode, string distNumber, int binAbs) =>
            Sum(parent, itemCode, whsCode, distNumber, binAbs, (line, sub, qty) => binAbs <= 0 && sub.Exists("QuantityBaseUnits") ? sub.GetValue<double>("QuantityBaseUnits") : qty * line.GetValue("NumPerMsr", 1d));

        /// The batch's quantity on the lines' sub lines marked Preselected.
        public double BatchQtyPreselectedExistInLines(BusinessItem parent, string itemCode, string whsCode, string distNumber, int binAbs) =>
            Sum(parent, itemCode, whsCode, distNumber, binAbs, (line, sub, qty) => sub.GetValue<bool>("Preselected") ? qty : 0);

        private static double Sum(BusinessItem parent, string itemCode, string whsCode, string distNumber, int binAbs, Func<SubBusinessItemContainer, SubBusinessItemContainer, double, double> value)
        {
            double sum = 0;
            foreach (var line in parent.Childs.Count == 0 ? new List<SubBusinessItemContainer>() : parent.Childs[0].Properties)
            {
                if (!Same(line.GetValue<string>("ItemCode"), itemCode) || !string.IsNullOrEmpty(whsCode) && !Same(line.GetValue<string>("WhsCode"), whsCode)) continue;
                foreach (var sub in line.SubLines.Where(s => Same(s.GetValue<string>("DistNumber"), distNumber)))
                {
                    double qty = binAbs > 0
                        ? line.BinAllocations.Where(b => b.GetValue<int>("LineId") == sub.GetValue<int>("LineId") && b.GetValue<int>("BinAbsEntry") == binAbs).Sum(b => b.GetValue<double>("Quantity"))
                        : sub.GetValue<double>("Quantity");
                    sum += value(line, sub, qty);
                }
            }
            return sum;
        }

        private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.InvariantCultureIgnoreCase);

        /// First in, first out: the ORDER BY of batch rows (alias of the batch table OBTN) by admission date.
        public string GetOrderByQueryBatchQueue(WMSConnection conn, string itemCode, string alias = "T0") =>
            " ORDER BY " + alias + ".\"InDate\", " + alias + ".\"AbsEntry\"";
    }
}
