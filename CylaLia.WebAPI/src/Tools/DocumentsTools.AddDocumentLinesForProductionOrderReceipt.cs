/*
 * Turns the first child collection of a business item into receipt lines linked to a production
 * order, filling one shared lines object row by row. Each source line with a positive quantity and
 * a UoM other than STU is checked for an active item and totalled from its sub-lines. It is then
 * written into the current row, given batches or serials, revision, user fields, price and unit of
 * measure, and committed with Add. The row number is written back onto the source line as
 * DocLineId.
 */
#region

using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System;
using System.Linq;

#endregion

namespace CylaLia.WebAPI.Tools
{
    using System.Runtime.ConstrainedExecution;
    using System.Runtime.ExceptionServices;
    using System.Security.Cryptography.X509Certificates;

    using CylaLia.Base;
    using CylaLia.Base.Extensions;
    using CylaLia.BaseLayer.DI;
    using CylaLia.Connection;
    using CylaLia.Tools.Documents;
    using CylaLia.WebAPI.Tools.Extensions;
    using CylaLia.WMS.API.Tools;

    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        #region Methods

        public void AddDocumentLinesForProductionOrderReceipt(
            Model.BusinessItem.BusinessItem value,
            WMSConnection conn,
            Document_Lines lines,
            int propductionOrderEntry)
        {
            // Only properties whose Quantity, parsed from text, is above zero are considered.
            foreach (var line in value.Childs[0].Properties.Where(p => Model.NumberParser.ParseToDouble(p["Quantity"].ToString()) > 0))
            {
                var itemCode = (string)line["ItemCode"];
                if (line["UoM"].ToString().Equals("STU", StringComparison.InvariantCultureIgnoreCase))
                    continue;
                // An inactive item aborts the whole build with a translated message instead of
                // skipping the line.
                if (!conn.IsItemActive(itemCode))
                    throw new Exception(
                        string.Format(conn.Translator().Translate("Item {0} is inactive"), itemCode));
                double quantity = 0;
                // The line quantity is the sum of the sub-line quantities. A line with no
                // sub-lines uses its own quantity.
                quantity = line.SubLines.Sum(ln => ln.GetValue<double>("Quantity"));
                if (!line.SubLines.Any())
                    quantity = Model.NumberParser.ParseToDouble(line["Quantity"].ToString());
                // A line whose sub-lines add up to zero, say 2 and -2, is skipped even though its
                // own Quantity passed the filter.
                if (quantity == 0)
                    continue;
                // If the current row already holds an item, a new row is started first so this
                // item does not overwrite it.
                if (!string.IsNullOrEmpty(lines.ItemCode))
                    lines.Add();
                // Recorded before the row is filled, so it names the row that receives this item.
                line["DocLineId"] = lines.LineNum;
                var whsCode = (string)line["WhsCode"];

                lines.BaseType = 202;
                lines.BaseEntry = propductionOrderEntry;
                lines.InventoryQuantity = quantity;
                lines.WarehouseCode = whsCode;
                AddBatchesSerialsToDocumentLine(TransactionWMS.Receipt,
                                    conn,
                                    lines,
                                    line,
                                    itemCode,
                                    whsCode,
                                    false);
                FillDefaultRevision(conn, lines, itemCode);
                SetLineUdfs(line.UserFields, lines);
                var tmp = lines.LastBuyInmPrice;
                tmp = lines.LastBuyDistributeSum;
                tmp = lines.LastBuyDistributeSumFc;
                tmp = lines.LastBuyDistributeSumSc;
                tmp = lines.UnitPrice; 
                // The Count check keeps the indexer from reading a missing UseDrafts property. The
                // source price is copied only when the flag exists and is true.
                if (value.Header.Count(pr => pr.Name.Equals("UseDrafts", StringComparison.InvariantCultureIgnoreCase)) > 0
                    && value.Header["UseDrafts"])
                {
                    if (line.Properties.Exists(prp => prp.Name.Equals("UnitPrice")))
                        lines.UnitPrice = line.Properties["UnitPrice"];
                }
                if (line.Properties.Exists(prp => prp.Name.Equals("UoM")))
                    lines.UoMEntry = conn.GetUomEntryByUomCode(line.Properties.GetValue<string>("UoM"));
                // Commits the filled row before the next source line is handled.
                lines.Add();
            }
        }
        #endregion
    }
}
