/*
 * Writes one batch entry from a business item onto a document's batch-number lines, reusing a line
 * with the same batch number or an empty line and appending one only when needed. It then copies
 * quantity, serials, dates and user fields onto whichever line the batch collection currently
 * points at. The integer it returns is the chosen line index minus the number of empty lines seen,
 * floored at zero, or -1 when the entry's quantity is zero.
 */
using System;
using System.Linq;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Documents._Other_;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        internal partial class Draft
        {
        
		/// <summary>
		/// The scan below decides the current line of batches; every later setter writes to that
		/// line, so the scan must run before any assignment.
		/// </summary>
		private int UpdateOrAddBatchNumberOnDocument(WMSConnection conn, BatchNumbers batches, SubBusinessItemContainer batchEntry)
        {
            double batchQuantity = NumberParser.ParseToDouble(batchEntry["Quantity"].ToString());
            if (batchQuantity == 0)
                return -1;
            string batchNumber = batchEntry.GetValue<string>("DistNumber");
            double docQuantity = 0;
            // DocQuantity is optional; when absent it stays 0.
            if (batchEntry.Properties.Exists(prp => prp.Name.Equals("DocQuantity", StringComparison.InvariantCultureIgnoreCase)))
                docQuantity = batchEntry.GetValue<double>("DocQuantity");
            bool batchFound = false;
            int emptyLineToSet = -1;
            int emptyLinesCount = 0;
            // Empty lines are counted only when there is more than one line, so a single empty
            // line gives an offset of 0.
            int batchesCount = batches.Count;
            for (int batchIndex = 0; batchIndex < batchesCount; batchIndex++)
            {
                batches.SetCurrentLine(batchIndex);
                if (String.IsNullOrEmpty(batches.BatchNumber))
                {
                    emptyLineToSet = batchIndex;
                    if (batchesCount > 1)
                        emptyLinesCount++;
                }
                // If no line matches, the loop ends with the last line current. For lines [A, B]
                // and entry B, index 1 matches with no empty lines, so the method returns 1.
                if (String.Compare(batches.BatchNumber, batchNumber) == 0)
                {
                    batchFound = true;
                    emptyLineToSet = batchIndex; // Do not use empty line
                    break;
                }
            }
            double batchQuantityDiff;
            if (batchFound)
            {
                batchQuantityDiff = batchQuantity - docQuantity;
                batches.Quantity = batchQuantity;
            }
            else
            {
                // The last line is current here. If it is empty, the batch is written into it.
                // Otherwise a line is appended and its index is recorded.
                if (!String.IsNullOrEmpty(batches.BatchNumber))
                {
                    batches.Add();
                    emptyLineToSet = batches.Count - 1;
                }
                batches.BatchNumber = batchNumber;
                batches.Quantity = batchQuantity;
            }
            if (batchEntry.Properties.Count(p => p.Name.Equals("MnfSerial", StringComparison.InvariantCultureIgnoreCase)) > 0)
                batches.ManufacturerSerialNumber = (string)batchEntry.Properties["MnfSerial"].ToString();

            if (batchEntry.Properties.Count(p => p.Name.Equals("LotNumber", StringComparison.InvariantCultureIgnoreCase)) > 0)
                batches.InternalSerialNumber = (string)batchEntry.Properties["LotNumber"].ToString();

            DateTime vMnfDate = DateTime.MinValue;
            DateTime expDate = DateTime.MinValue;
            DateTime inDate = DateTime.MinValue;

            // Where both names are present, the later check wins: MnfDate overrides VendorMnfDate
            // and ExpDate overrides ExpiryDate. A failed or missing parse leaves
            // DateTime.MinValue, which is still written below.
            if (batchEntry.Properties.Count(p => p.Name.Equals("VendorMnfDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                DateTime.TryParse(batchEntry.Properties["VendorMnfDate"].ToString(), out vMnfDate);
            if (batchEntry.Properties.Count(p => p.Name.Equals("MnfDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                DateTime.TryParse(batchEntry.Properties["MnfDate"].ToString(), out vMnfDate);

            if (batchEntry.Properties.Count(p => p.Name.Equals("ExpiryDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                DateTime.TryParse(batchEntry.Properties["ExpiryDate"].ToString(), out expDate);
            if (batchEntry.Properties.Count(p => p.Name.Equals("ExpDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                DateTime.TryParse(batchEntry.Properties["ExpDate"].ToString(), out expDate);

            if (batchEntry.Properties.Count(p => p.Name.Equals("InDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                DateTime.TryParse(batchEntry.Properties["InDate"].ToString(), out inDate);

            batches.ManufacturingDate = vMnfDate;
            batches.ExpiryDate = expDate;
            batches.AddmisionDate = inDate;

            // Each user field is written to the batch field named with a "U_" prefix, except
            // Status, which maps to U_WMSStatus.
            foreach (BusinessProperty prp in batchEntry.UserFields)
            {
                if (ReferenceEquals(prp.Value, null))
                    continue;
                if (prp.Name.Equals("ExpiryTime", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (String.IsNullOrEmpty(prp.Value))
                        continue;
                    DateTime time = new DateTime();
                    // Only four-character HHMM values are used; "1430" becomes 14 hours and 30
                    // minutes added to the default DateTime. A part that fails to parse counts as
                    // 0.
                    if (prp.Value.ToString().Length != 4)
                        continue;

                    double hour = 0;
                    double minute = 0;
                    Double.TryParse(prp.Value.ToString().Substring(0, 2), out hour);
                    Double.TryParse(prp.Value.ToString().Substring(2, 2), out minute);
                    time = time.AddHours(hour);
                    time = time.AddMinutes(minute);

                    batches.UserFields.Fields.Item("U_" + prp.Name).Value = time;
                }
                else if (prp.Name.Equals("QCStatus", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (String.IsNullOrEmpty(prp.Value.ToString()))
                        continue;
                    CylaLia.BaseLayer.DI.Field field = batches.UserFields.Fields.Item("U_" + prp.Name);
                    // The value is cast to the QCStatus enum and stored as the string that
                    // GetQCStatusString returns.
                    field.Value = DocumentsTools.GetQCStatusString((CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails.QCStatus)prp.Value);
                }
                else if (prp.Name.Equals("Status", StringComparison.InvariantCultureIgnoreCase))
                {
                    CylaLia.BaseLayer.DI.Field field = batches.UserFields.Fields.Item("U_" + "WMSStatus");
                    field.Value = prp.Value.ToString();
                }
                else
                {
                    if (prp.DataType == PropertyDataType.Int)
                    {
                        CylaLia.BaseLayer.DI.Field field = batches.UserFields.Fields.Item("U_" + prp.Name);
                        field.Value = (int)prp.Value;
                    }
                    else
                        batches.UserFields.Fields.Item("U_" + prp.Name).Value = prp.Value;
                }
            }
            // For lines [A, "", ""] and an unmatched entry, emptyLineToSet is 2 and
            // emptyLinesCount is 2, so the result is 0. A negative difference is clamped to 0.
            int returnValue = emptyLineToSet - emptyLinesCount;
            return returnValue < 0 ? 0 : returnValue;
        }
    }
}
}
