/*
 * Builds one warehouse transfer response from a group of sub-lines that must share item, warehouse
 * and unit of measure. CreateTransactionWmsResponse validates the group and builds a header
 * document whose quantity is the total of all sub-lines. It then attaches one sub-document per
 * input line and converts the result with ToModel. VerifyCancellationPossibility passes an
 * existing document through to that document's own check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class InventoryTransferRequest
        {
            /// <summary>
            /// The first sub-line sets the reference values, so an empty list fails at First() with
            /// InvalidOperationException before any validation runs.
            /// </summary>
            public static CylaLia.WebAPI.Model.TransactionWMSResponse CreateTransactionWmsResponse(List<CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer> subLines)

            {
                var result = new CylaLia.WebAPI.Model.TransactionWMSResponse();

                decimal quantity = 0, targetWeight = 0, weight = 0;
                string itemCode = null, itemDescription = null, itemUoM = null, sourceWhsCode = null, targetWhsCode = null, transType = null, batchNumber = null, expDate = null, mfgDate = null, refDate = null;
                int wmsLineNum = 0, trNum = 0;
                string sourceCode = null, sourceLine = null, targetCode = null, targetLine = null;

                itemCode = subLines.First().Properties["ItemCode"];
                string whsCode = subLines.First().Properties["WhsCode"];
                string itemUom = subLines.First().Properties["UoM"];

                // Comparison ignores case, so "abc" and "ABC" count as the same item; one mismatch
                // in any of the three keys rejects the whole group.
                if (!subLines.All(pp => pp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)
                    && pp.Properties["WhsCode"].Equals(whsCode, StringComparison.InvariantCultureIgnoreCase)
                    && pp.Properties["UoM"].Equals(itemUom, StringComparison.InvariantCultureIgnoreCase)))
                {
                    throw new Exception($"Error {1}: Inventory transfer create failed - different ItemCode, WhsCode or UoM.");
                }

                // Line numbers must be unique within the group: values 1, 2, 2 give a count of 3
                // against 2 distinct values and throw.
                var wmsLineNums = subLines.Select(p => p.GetValue<int>("WMSLineNum")).ToList();
                if (wmsLineNums.Count != wmsLineNums.Distinct().Count())
                {
                    throw new Exception($"Error {3}: Inventory transfer create failed - duplicate WMSLineNum.");
                }

                // Only quantity accumulates; every other variable is overwritten on each pass, so
                // the header carries the weights, codes and dates of the last sub-line.
                foreach (var subLine in subLines)
                {
                    // Parsing uses decimal.Parse, so a missing or non-numeric value throws
                    // FormatException and stops the whole build; sub-lines of 2 and 3.5 give a
                    // header quantity of 5.5.
                    quantity += decimal.Parse((string)subLine.Properties["Quantity"]);
                    targetWeight = decimal.Parse((string)subLine.Properties["TargetWeight"]);
                    weight = decimal.Parse((string)subLine.Properties["Weight"]);

                    itemCode = subLine.GetValue<string>("ItemCode");
                    itemDescription = subLine.GetValue<string>("ItemDescription");
                    itemUoM = subLine.GetValue<string>("UoM");
                    // A null line number or transport number becomes 0 rather than failing.
                    wmsLineNum = subLine.GetValue<int?>("WMSLineNum") ?? 0;
                    transType = subLine.GetValue<string>("TransType");
                    batchNumber = subLine.GetValue<string>("BatchNumber");
                    // Null or empty batch numbers become "DEFAULT", both here and for each
                    // sub-line below.
                    if (string.IsNullOrEmpty(batchNumber))
                        batchNumber = "DEFAULT";
                    expDate = subLine.GetValue<string>("ExpiryDate");
                    mfgDate = subLine.GetValue<string>("ExpiryDate");
                    refDate = subLine.GetValue<string>("ExpiryDate");
                    sourceWhsCode = subLine.GetValue<string>("SourceWhsCode");
                    targetWhsCode = subLine.GetValue<string>("TargetWhsCode");
                    trNum = subLine.GetValue<int?>("TransportNum") ?? 0;
                    sourceCode = subLine.GetValue<string>("SourceCode");
                    sourceLine = subLine.GetValue<string>("SourceLine");
                    targetCode = subLine.GetValue<string>("TargetCode");
                    targetLine = subLine.GetValue<string>("TargetLine");
                }

                // The header is built from the summed quantity and the last sub-line's values,
                // before any sub-lines are attached.
                CylaLia.Tools.Documents.TransactionWMS transactionWMS = new CylaLia.Tools.Documents.TransactionWMS(itemCode, itemDescription, quantity, targetWeight, itemUoM,
                           wmsLineNum, transType, batchNumber, expDate, mfgDate, refDate, sourceWhsCode, targetWhsCode, trNum, weight, sourceCode, sourceLine, targetCode, targetLine);

                // Each input line maps to one sub-document in input order, keeping its own
                // quantity and line number instead of the totals.
                var transactionWMSSub = subLines.Select(x =>
                {
                    decimal quantity1;
                    // TryParse leaves quantity1 at 0 when the text does not parse, so a bad value
                    // yields a zero-quantity sub-line rather than an exception.
                    decimal.TryParse(x.GetValue<string>("Quantity"), out quantity1);
                    int wmsLineNum1 = x.GetValue<int?>("WMSLineNum") ?? 0;
                    string itemCode1 = x.GetValue<string>("ItemCode");
                    string itemDescription1 = x.GetValue<string>("ItemDescription");
                    string itemUoM1 = x.GetValue<string>("UoM");
                    string sourceWhsCode1 = x.GetValue<string>("SourceWhsCode");
                    string targetWhsCode1 = x.GetValue<string>("TargetWhsCode");
                    string transType1 = x.GetValue<string>("TransType");
                    string batchNumber1 = x.GetValue<string>("BatchNumber");
                    if (string.IsNullOrEmpty(batchNumber1))
                        batchNumber1 = "DEFAULT";
                    string expDate1 = x.GetValue<string>("ExpiryDate");
                    string mfgDate1 = x.GetValue<string>("ExpiryDate");
                    string refDate1 = x.GetValue<string>("ExpiryDate");
                    return new CylaLia.Tools.Documents.TransactionWMSSub(quantity1, wmsLineNum1,
                    itemCode1, itemDescription1, itemUoM1, sourceWhsCode1, targetWhsCode1, transType1, batchNumber1, expDate1, mfgDate1, refDate1);

                }).ToList<CylaLia.Tools.Documents.TransactionWMSSub>();

                // The sub-lines are appended before conversion, so the document holds them when
                // ToModel runs.
                transactionWMS.SubLines.AddRange(transactionWMSSub);

                result = transactionWMS.ToModel();

                return result;
            }

            /// <summary>
            /// Returns whatever DataTable the document's own cancellation check produces; this
            /// method adds no logic of its own.
            /// </summary>
            public static System.Data.DataTable VerifyCancellationPossibility(CylaLia.Tools.Documents.TransactionWMS transactionWMS)
            {
                return transactionWMS.VerifyCancellationPossibility();
            }
        }
    }
}
