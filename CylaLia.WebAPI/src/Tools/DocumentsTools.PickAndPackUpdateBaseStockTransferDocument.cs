/*
 * Writes picked batch and serial allocations back onto stock transfer documents. Items are grouped
 * by base document entry, and each document is loaded through the company connection. Its lines
 * are matched to items by base line number, and batch or serial entries are added through the
 * AddOrUpdate helpers before the document is updated. A failed update throws with the connection's
 * last error text, and documents handled before it stay updated.
 */
using CylaLia.BaseLayer;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WMS.API.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class PickAndPack
        {
            public void UpdateBaseStockTransferDocument(
                WMSConnection conn,
                Model.BusinessItem.SubBusinessItemContainers listItemBatchAndSerial
               )
            {
                // One business object is loaded and updated for each distinct BaseDocEntry value.
                var groupedItemsByDocument = listItemBatchAndSerial.GroupBy(pr1 => pr1.GetValue<int>("BaseDocEntry"));
                foreach (var itemsInDocument in groupedItemsByDocument)
                {
                    var documentEntry = itemsInDocument.Key;
                    // The object type is read from the group's first item only, so all items
                    // sharing an entry are treated as sharing its type.
                    var baseDocumentType = (BoObjectTypes)itemsInDocument.First().Properties["BaseDocumentType"];
                    using (var stockTransferDocument = (StockTransfer)conn.Company.GetBusinessObject(baseDocumentType))
                    {
                        stockTransferDocument.GetByKey(documentEntry);
                        var lines = stockTransferDocument.Lines;
                        var itemSubGrupsMap = new Model.BusinessItem.SubBusinessItemContainers();

                        // Items whose Type is exactly "None" are dropped; this check is
                        // case-sensitive, unlike the batch and serial checks below.
                        itemSubGrupsMap.AddRange(listItemBatchAndSerial.Where(prp => prp.Properties.GetValue<int>("BaseDocEntry") == documentEntry && !prp.Properties.GetValue<string>("Type").Equals("None")).ToList());

                        // Walks the lines from last to first; with three lines the cursor visits
                        // indices 2, 1, then 0.
                        for (var countLine = lines.Count; 0 < countLine; countLine--)
                        {
                            lines.SetCurrentLine(countLine - 1);
                            var salesOrderLineNum = lines.LineNum;
                            // Only the first item with a matching line number is used; a line with
                            // no item keeps its existing allocations.
                            var lineItems = itemSubGrupsMap.FirstOrDefault(prp => prp.Properties["BaseDocLineNum"] == salesOrderLineNum);
                            if (lineItems == null)
                            {
                                continue;
                            }
                            string type = lineItems["Type"];
                            double NumPerMsr = lineItems["NumPerMsr"];
                            // "B", "BN", "S" and "SN" are matched ignoring case; any other type
                            // leaves the line unchanged.
                            if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase) ||
                               type.Equals("B", StringComparison.InvariantCultureIgnoreCase)
                                )
                            {
                                var batchNumbers = lines.BatchNumbers;
                                foreach (var undeliveredItemQuantity in lineItems.SubLines)
                                    this.AddOrUpdateBatchToLine(batchNumbers, undeliveredItemQuantity, NumPerMsr, preAllocated: lineItems["PreAllocated"]);
                            }
                            else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase) || type.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var sns = lines.SerialNumbers;
                                foreach (var item in lineItems.SubLines)
                                    this.AddOrUpdateSerialToLine(conn, (string)lineItems["ItemCode"], sns, item, preAllocated: lineItems["PreAllocated"]);
                            }
                        }

                        // Update returns zero on success; any other code becomes an exception
                        // carrying the connection's last error description, and the using block
                        // still disposes the object.
                        var result = stockTransferDocument.Update();
                        if (result != 0)
                        {
                            string errMsg = conn.Company.GetLastErrorDescription();
                            throw new Exception(errMsg);
                        }
                    }
                }
            }

        }
    }
}
