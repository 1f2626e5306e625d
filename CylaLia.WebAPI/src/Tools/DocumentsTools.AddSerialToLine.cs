/*
 * Fills one serial-number row of a document line from a container of serial properties, and adds a
 * new row first when the current one is already in use. The serial is identified by its
 * distribution number when there is one, and otherwise by its absolute entry. The manufacturer
 * serial, lot, dates and user fields are then copied across, and the index of the last row is
 * returned.
 */
using CylaLia.Base.Extensions;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Tools;
using System;
using System.Linq;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using NLog;
using CylaLia.Base.Extensions.Warehouse;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        private static int AddSerialToLine(WMSConnection conn, string itemCode, SerialNumbers serials, SubBusinessItemContainer srn, bool manageMethodOnReleaseOnly)
        {
            // A new row is added only when the current row already holds an internal serial or, in
            // release-only mode, already has a quantity; otherwise the current row is reused.
            if (!string.IsNullOrEmpty(serials.InternalSerialNumber) || (manageMethodOnReleaseOnly && serials.Quantity != 0))
                serials.Add();
            
            string distNumber = srn["DistNumber"];
            // In release-only mode, when there is both a distribution number and a positive
            // AbsEntry, the stored record is updated with that number before it is looked up
            // below.
            if (manageMethodOnReleaseOnly && !string.IsNullOrEmpty(distNumber) && srn.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")) && srn["AbsEntry"] > 0)
            {
                UpdateSerialDistNumberByAbsEntry(conn, itemCode, (int)srn["AbsEntry"], distNumber);
            }

            if (!string.IsNullOrEmpty(distNumber))
            {
                serials.InternalSerialNumber = distNumber;
                int sysSN = conn.SysNumberForSerialNumber(itemCode, distNumber);
                serials.SystemSerialNumber = sysSN;
            }
            else if(srn.Properties.Exists(k => k.Name.EqualsICIC("AbsEntry")) && srn["AbsEntry"] > 0)
            {
                serials.SystemSerialNumber = conn.SysNumberForSerialAbsEntry(itemCode, (int)srn["AbsEntry"]);
                serials.InternalSerialNumber = null;
            }

            serials.Quantity = 1;
            if (srn.Properties.Count(p => p.Name.Equals("MnfSerial", StringComparison.InvariantCultureIgnoreCase)) > 0)
                serials.ManufacturerSerialNumber = srn.Properties["MnfSerial"].ToString();

            if (srn.Properties.Count(p => p.Name.Equals("LotNumber", StringComparison.InvariantCultureIgnoreCase)) > 0)
                serials.BatchID = srn.Properties["LotNumber"].ToString();

            // A date stays at MinValue when its property is missing or fails to parse. MnfDate is
            // parsed after VendorMnfDate and overrides it, and a failed parse resets it to
            // MinValue. ExpDate overrides ExpiryDate in the same way.
            DateTime manufactureDate = DateTime.MinValue;
            DateTime expiryDate = DateTime.MinValue;
            DateTime receptionDate = DateTime.MinValue;
            if (srn.Properties.Count(p => p.Name.Equals("VendorMnfDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                DateTime.TryParse(srn.Properties["VendorMnfDate"].ToString(), out manufactureDate);

            if (srn.Properties.Count(p => p.Name.Equals("MnfDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                DateTime.TryParse(srn.Properties["MnfDate"].ToString(), out manufactureDate);

            if (srn.Properties.Count(p => p.Name.Equals("ExpiryDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                DateTime.TryParse(srn.Properties["ExpiryDate"].ToString(), out expiryDate);

            if (srn.Properties.Count(p => p.Name.Equals("ExpDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                DateTime.TryParse(srn.Properties["ExpDate"].ToString(), out expiryDate);

            if (srn.Properties.Count(p => p.Name.Equals("InDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                DateTime.TryParse(srn.Properties["InDate"].ToString(), out receptionDate);

            serials.ManufactureDate = manufactureDate;
            serials.ExpiryDate = expiryDate;
            serials.ReceptionDate = receptionDate;

            Fields fields = serials.UserFields.Fields;
            foreach (var p in srn.UserFields)
            {
                // Null values are skipped, and each value is written to the user field named with
                // a U_ prefix. A failed write is logged and the loop goes on with the next field.
                if (!ReferenceEquals(p.Value, null))
                    try{
                        fields.Item($"U_{p.Name}").Value = p.Value;
                    }
                    catch (Exception ex) {
                        LogManager.GetLogger("WMS").Error(ex, ex.Message);
                    }
            }

            // Count - 1 is the index of the last row, for example 1 after a second row was added.
            return serials.Count - 1;
        }
    }
}
