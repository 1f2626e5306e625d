/*
 * Loads one document through the business object of the token's connection and copies it into a
 * BaseDocumentData: first each line with its line expenses, then the document expenses, then the
 * text lines. The SDK collections work as cursors: SetCurrentLine moves the position, and property
 * reads then return that row, so every loop selects a row before reading it.
 */
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WMS.API.BusinessObjects.BaseDocuments;

namespace CylaLia.WMS.API.Queries.BaseDocuments
{
    /// Reads a base document (through the company of the token's connection) for copying it into a target document.
    public class BaseDocumentsQueries
    {
        private readonly bool isHana;

        public BaseDocumentsQueries(bool isHana)
        {
            this.isHana = isHana;
        }

        /// The document of that type and key with its lines, line and document expenses and text lines (empty when there is none).
        public BaseDocumentData GetBaseDocData(int docEntry, BoObjectTypes documentType, bool isPFInstalled, string token)
        {
            var conn = ConnectionManager.Manager.GetConnection(token);
            var data = new BaseDocumentData { DocEntry = docEntry };
            // documentType must name an object whose business object is a Documents; for any other
            // type the cast throws.
            var doc = (Documents)conn.Company.GetBusinessObject(documentType);
            // No document under that key: the result carries only DocEntry, with no lines,
            // expenses or text lines added.
            if (!doc.GetByKey(docEntry))
                return data;
            var lines = doc.Lines;
            for (int i = 0; i < lines.Count; i++)
            {
                // Selects row i; the property reads that follow return this row's values.
                lines.SetCurrentLine(i);
                var line = new GeneralBaseDocLineData
                {
                    LineNum = lines.LineNum, ItemCode = lines.ItemCode, WarehouseCode = lines.WarehouseCode, Quantity = lines.Quantity,
                    RemainingOpenQuantity = lines.RemainingOpenQuantity, RemainingOpenInventoryQuantity = lines.RemainingOpenInventoryQuantity,
                    UnitsOfMeasurment = lines.UnitsOfMeasurment, UnitPrice = lines.UnitPrice, Price = lines.Price, Currency = lines.Currency,
                    SlpCode = lines.SalesPersonCode, TreeType = lines.TreeType
                };
                // Expenses of the line selected above, so they are read inside that line's
                // iteration.
                var expenses = lines.Expenses;
                for (int j = 0; j < expenses.Count; j++)
                {
                    expenses.SetCurrentLine(j);
                    line.LineExpenses.Add(new BaseDocumentExpense { ExpenseCode = expenses.ExpenseCode, GroupCode = expenses.GroupCode, VatGroup = expenses.VatGroup,
                        LineTotal = expenses.LineTotal, DistributionRule = expenses.DistributionRule });
                }
                data.Lines.Add(line);
            }
            var docExpenses = doc.Expenses;
            for (int j = 0; j < docExpenses.Count; j++)
            {
                docExpenses.SetCurrentLine(j);
                data.DocExpenses.Add(new BaseDocumentExpense { LineNum = docExpenses.LineNum, ExpenseCode = docExpenses.ExpenseCode, Status = docExpenses.Status, LineTotal = docExpenses.LineTotal,
                    Project = docExpenses.Project, Remarks = docExpenses.Remarks, TaxCode = docExpenses.TaxCode, VatGroup = docExpenses.VatGroup, DistributionRule = docExpenses.DistributionRule });
            }
            // Text lines placed between document lines; AfterLineNumber tells where each one goes.
            var special = doc.SpecialLines;
            for (int j = 0; j < special.Count; j++)
            {
                special.SetCurrentLine(j);
                data.SpecialLines.Add(new BaseDocumentSpecialLines { AfterLineNumber = special.AfterLineNumber, LineText = special.LineText, LineType = special.LineType });
            }
            return data;
        }
    }
}
