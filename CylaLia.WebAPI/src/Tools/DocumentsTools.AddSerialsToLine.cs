/*
 * Fills a serial-number collection with one row per sub-item container, one serial each. It may
 * first start a fresh row, batch-resolves system numbers for every DistNumber through the
 * connection, then walks the containers. For each it writes identifiers, dates and user fields
 * into the current row, and appends a new row only between items. It returns the index of the
 * first row it wrote, so the caller can locate this line's serials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WMS.API.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using NLog;
using StringExtensions = CylaLia.Base.Extensions.StringExtensions;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Example: serials holds 3 rows and the last has an InternalSerialNumber, so Add makes 4
        /// and retCode is 3; two containers then fill rows 3 and 4.
        /// </summary>
        private static int AddSerialsToLine(WMSConnection conn, string itemCode, SerialNumbers serials, IEnumerable<SubBusinessItemContainer> srns, bool manageMethodOnReleaseOnly)
        {
            int retCode;

            // With no containers nothing is added and the index of the current last row is
            // returned.
            if (!srns.Any())
                return serials.Count - 1;

            // The current row counts as used when it already carries an internal serial, or, with
            // manageMethodOnReleaseOnly, a nonzero quantity; otherwise that blank row is reused
            // for the first container.
            if (!string.IsNullOrEmpty(serials.InternalSerialNumber) || (manageMethodOnReleaseOnly && serials.Quantity != 0))
                serials.Add();

            // Called before the DistNumber values are read for the lookup below.
            UpdateEmptySerialNamesIfNeeded(conn, itemCode, srns, manageMethodOnReleaseOnly);
            retCode = serials.Count - 1;

            var fields = serials.UserFields.Fields;

            // One batched query for all DistNumbers; grouping by DistNumber keeps the first
            // SysNumber per value, so duplicate numbers cannot make ToDictionary throw.
            Dictionary<string, int> distSerials = conn.SysNumberForSerialNumber(itemCode, srns.Select(ser => ser.GetValue<string>("DistNumber")).ToList())
                .Select(z => new
                {
                    AbsEntry = z.Header["SysNumber"],
                    DistNumber = z.Header["DistNumber"]
                }).ToArray()
                .GroupBy(x => x.DistNumber)
                .ToDictionary(x => (string)x.Key, x => (int)x.Select(w => w.AbsEntry).FirstOrDefault());

            // A manual enumerator lets Add run only between items, so no empty row is left after
            // the last one.
            var enumerator = srns.GetEnumerator();
            if (!enumerator.MoveNext())
                return retCode;

            bool done;
            do
            {
                var srn = enumerator.Current;
                string ds = srn["DistNumber"];
                if (string.IsNullOrEmpty(ds))
                {
                    // Without a DistNumber, the system number comes from AbsEntry only when that
                    // property exists and is positive; otherwise the row keeps whatever
                    // identifiers it already had.
                    bool absEnrtyExists = srn.Properties.Exists(k => StringExtensions.EqualsICIC(k.Name, "AbsEntry")) && srn["AbsEntry"] > 0;
                    if (absEnrtyExists)
                    {
                        serials.SystemSerialNumber = conn.SysNumberForSerialAbsEntry(itemCode, (int)srn["AbsEntry"]);
                        serials.InternalSerialNumber = null;
                    }
                }
                else
                {
                    // A DistNumber missing from the lookup leaves the system number at 0.
                    distSerials.TryGetValue(ds, out var _sysNumber);
                    serials.InternalSerialNumber = ds;
                    serials.SystemSerialNumber = _sysNumber;
                }

                serials.Quantity = 1;

                if (srn.Properties.Count(p => p.Name.Equals("MnfSerial", StringComparison.InvariantCultureIgnoreCase)) > 0)
                    serials.ManufacturerSerialNumber = srn.Properties["MnfSerial"].ToString();

                if (srn.Properties.Count(p => p.Name.Equals("LotNumber", StringComparison.InvariantCultureIgnoreCase)) > 0)
                    serials.BatchID = srn.Properties["LotNumber"].ToString();

                DateTime manufactureDate = DateTime.MinValue;
                DateTime expDate = DateTime.MinValue;
                DateTime receptionDate = DateTime.MinValue;

                if (srn.Properties.Count(p => p.Name.Equals("VendorMnfDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    var val = srn.Properties["VendorMnfDate"].ToString();
                    DateTime.TryParse(val, out manufactureDate);
                }

                // Read after VendorMnfDate, so MnfDate wins when present, even if it fails to
                // parse, because TryParse then sets the date to DateTime.MinValue.
                if (srn.Properties.Count(p => p.Name.Equals("MnfDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    var val = srn.Properties["MnfDate"].ToString();
                    DateTime.TryParse(val, out manufactureDate);
                }

                if (srn.Properties.Count(p => p.Name.Equals("ExpiryDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    var val = srn.Properties["ExpiryDate"].ToString();
                    DateTime.TryParse(val, out expDate);
                }

                // ExpDate overrides ExpiryDate the same way.
                if (srn.Properties.Count(p => p.Name.Equals("ExpDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    var val = srn.Properties["ExpDate"].ToString();
                    DateTime.TryParse(val, out expDate);
                }


                if (srn.Properties.Count(p => p.Name.Equals("InDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    var val = srn.Properties["InDate"].ToString();
                    DateTime.TryParse(val, out receptionDate);
                }

                // DateTime.MinValue is written for any date that was absent or unparseable.
                serials.ManufactureDate = manufactureDate;
                serials.ExpiryDate = expDate;
                serials.ReceptionDate = receptionDate;

                // Each non-null user field is copied to the matching U_ field; a failure is logged
                // and skipped so the remaining fields are still set.
                foreach (var prop in srn.UserFields)
                {
                    if (ReferenceEquals(prop.Value, null))
                        continue;

                    try
                    {
                        fields.Item("U_" + prop.Name).Value = prop.Value;
                    }
                    catch (Exception e)
                    {
                        LogManager.GetLogger("WMS").Error(e, e.Message);
                    }
                }

                // A new row is added only when another container follows.
                done = !enumerator.MoveNext();
                if (!done)
                    serials.Add();
            } while (!done);

            return retCode;
        }
    }
}
