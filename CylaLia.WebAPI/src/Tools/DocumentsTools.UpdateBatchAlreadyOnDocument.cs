/*
 * Takes one batch entry from an incoming business item and either refreshes the quantity on a
 * matching batch line already in a document's batch collection, or fills the collection's current
 * line as a new batch and calls Add. The scan moves the collection's current-line cursor, and the
 * writes that follow land on whatever line the cursor is left on. A zero available quantity
 * returns -1 before the collection is touched.
 */
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using System;
using System.Linq;


namespace CylaLia.WebAPI.Tools
{
    using CylaLia.WebAPI.Model;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.WMS.API.Tools;
    using System.Dynamic;

    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Update existing batches
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="batches"></param>
        /// <param name="batchEntry"></param>
        /// <returns>Index of the Batch Row on Document, or -1 when no quantity is available</returns>
        private static int UpdateBatchAlreadyOnDocument(WMSConnection conn, BatchNumbers batches, SubBusinessItemContainer batchEntry)
        {
            // The available quantity is parsed from "Quantity" with NumberParser, separately from
            // "DocQuantity".
            double currentBatchAvQty = NumberParser.ParseToDouble(batchEntry["Quantity"].ToString());
            // This is an exact comparison, so an entry of "0" returns -1 without any lookup.
            if (currentBatchAvQty == 0)
            {
                return -1;
            }

            var currentBatchNumber = batchEntry.GetValue<string>("DistNumber");
            var currentQuantity = batchEntry.GetValue<double>("DocQuantity");
            var batchExists = false;
            var indexBatchExists = -1;
            // SetCurrentLine has to run before BatchNumber is read. The scan ends at the first
            // line with an empty batch number or at the first match.
            for (int i = 0; i < batches.Count; i++)
            {
                batches.SetCurrentLine(i);
                if (string.IsNullOrEmpty(batches.BatchNumber))
                {
                    break;
                }

                // string.Compare with no options is case-sensitive and culture-aware.
                if (string.Compare(batches.BatchNumber, currentBatchNumber) == 0)
                {
                    batchExists = true;
                    indexBatchExists = i;
                    break;
                }
            }

            // The cursor is still on the matched line, so only that line's Quantity is
            // overwritten.
            if (batchExists)
            {
                //set back batch quantity available if batch exists
                batches.Quantity = currentBatchAvQty;
            }
            else
            {
                // The new batch goes onto the current line: the empty line where the scan stopped,
                // or the last line scanned.
                batches.BatchNumber = currentBatchNumber;
                batches.Quantity = currentBatchAvQty;
                var supplierBatchNumber = "";
                // SupplierBatch is optional. When it is absent, an empty string is written to
                // U_SupNumber.
                if (batchEntry.Properties.Where(p => p.Name.Equals("SupplierBatch", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                {
                    supplierBatchNumber = batchEntry.Properties["SupplierBatch"].ToString();
                }
                batches.UserFields.Fields.Item("U_SupNumber").Value = supplierBatchNumber;
                DateTime manufacturingDate = DateTime.MinValue;
                if (batchEntry.Properties.Where(p => p.Name.Equals("VendorMnfDate", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                {
                    var supplierBatchDate = batchEntry.Properties["VendorMnfDate"].ToString();
                    // If parsing fails, TryParse leaves DateTime.MinValue.
                    DateTime.TryParse(supplierBatchDate, out manufacturingDate);
                }
                batches.ManufacturingDate = manufacturingDate;
                DateTime expiryDate = DateTime.MinValue;
                if (batchEntry.Properties.Where(p => p.Name.Equals("ExpiryDate", StringComparison.InvariantCultureIgnoreCase)).Count() > 0)
                {
                    var batchExpDate = batchEntry.Properties["ExpiryDate"].ToString();
                    DateTime.TryParse(batchExpDate, out expiryDate);
                }
                batches.ExpiryDate = expiryDate;

                // check if user fields exists
                var isUserFieldMissing = false;

                // Each user field with a value is copied to its "U_"-prefixed field. A null
                // SupNumber takes the supplier batch number, and other null fields are skipped.
                foreach (var uf in batchEntry.UserFields)
                {
                    if (ReferenceEquals(uf.Value, null))
                    {
                        if (uf.Name == "SupNumber" && !string.IsNullOrEmpty(supplierBatchNumber))
                            uf.Value = supplierBatchNumber;
                        else
                            continue;
                    }
                    batches.UserFields.Fields.Item("U_" + uf.Name).Value = uf.Value;
                    isUserFieldMissing = true;
                }

                // If no user field was copied, U_SupNumber is set again from a non-empty supplier
                // batch number.
                if (!isUserFieldMissing)
                    if (!string.IsNullOrEmpty(supplierBatchNumber))
                        batches.UserFields.Fields.Item("U_SupNumber").Value = supplierBatchNumber;

                // The index is taken before Add. For example, a Count of 3 returns 2.
                indexBatchExists = batches.Count - 1;
                batches.Add();
            }

            return indexBatchExists;
        }
    }
}
