/*
 * Merges one incoming batch entry into a document line's batch collection and reports which batch
 * row received it. AddBatchToLine ignores an entry whose quantity parses to zero. Otherwise it
 * looks for an existing row with the same batch number and adds to that row's quantity. Failing
 * that, it fills a row with the batch number, quantity, serial numbers, dates and user-defined
 * fields from the entry: the blank first row is reused, and any other case gets a newly added row.
 * The batches object works through a current-row cursor, so the order of SetCurrentLine, Add and
 * the property setters decides which row gets written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Returns the zero-based index of the row that received the quantity, or -1 when the
        /// quantity parses to zero; a negative quantity is still merged.
        /// </summary>
        protected static int AddBatchToLine(CylaLia.Connection.WMSConnection conn, CylaLia.BaseLayer.DI.BatchNumbers batches, CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer batchEntry)
        {
            int targetBatchIndex = -1;
            // The quantity is read as text and parsed here and again wherever it is written, so
            // all three parses see the same value.
            if (CylaLia.WebAPI.Model.NumberParser.ParseToDouble((object)batchEntry["Quantity"].ToString()) != 0)
            {
                string currentBatchLink = batchEntry.GetValue<string>("DistNumber");
                bool found = false;
                bool shouldAddNewLine = false;
                int maxIndex = -1;
                int batchCountEnd = batches.Count;
                // Rows are scanned in order until a match or the first row with an empty batch
                // number, so rows after an empty one are never examined.
                for (int i = 0; i < batchCountEnd; ++i)
                {
                    batches.SetCurrentLine(i);
                    string sReceivedBatchNumber = batches.BatchNumber;
                    if (string.IsNullOrEmpty(sReceivedBatchNumber))
                    {
                        // An empty batch number on row 0 is treated as a blank placeholder to
                        // reuse instead of adding a row; an empty row further down still leads to
                        // Add.
                        shouldAddNewLine = (i == 0);
                        break;
                    }
                    // The comparison is case-sensitive, so "b1" and "B1" count as different
                    // batches and would produce two rows.
                    if (string.Compare(sReceivedBatchNumber, currentBatchLink) == 0)
                    {
                        found = true;
                        maxIndex = i;
                        break;
                    }
                }
                // The loop broke right after SetCurrentLine(i), so the cursor is still on the
                // matched row; for example 5 already booked plus 3 incoming gives 8.
                if (found)
                    batches.Quantity = (batches.Quantity + CylaLia.WebAPI.Model.NumberParser.ParseToDouble((object)batchEntry["Quantity"].ToString()));
                else
                {
                    if (!shouldAddNewLine)
                    {
                        // The setters below write to the current row; when Add is skipped, that is
                        // row 0, where the loop stopped on the placeholder.
                        batches.Add();
                        ++batchCountEnd;
                    }
                    batches.BatchNumber = currentBatchLink;
                    batches.Quantity = CylaLia.WebAPI.Model.NumberParser.ParseToDouble((object)batchEntry["Quantity"].ToString());
                    // Each optional property is first checked for existence, ignoring case, so
                    // that absent keys are skipped rather than read.
                    if (
                        (from p in batchEntry.Properties
                        where p.Name.Equals("MnfSerial", StringComparison.InvariantCultureIgnoreCase)
                        select p).Count<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>() > 0
                        )
                        batches.ManufacturerSerialNumber = (string)batchEntry.Properties["MnfSerial"].ToString();
                    if (
                        (from p in batchEntry.Properties
                        where p.Name.Equals("LotNumber", StringComparison.InvariantCultureIgnoreCase)
                        select p).Count<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>() > 0
                        )
                        batches.InternalSerialNumber = (string)batchEntry.Properties["LotNumber"].ToString();
                    // Dates that are absent from the entry stay at DateTime.MinValue and are
                    // written that way below.
                    DateTime manufacturingDate = DateTime.MinValue;
                    DateTime expiryDate = DateTime.MinValue;
                    DateTime addmissionDate = DateTime.MinValue;
                    if (
                        (from p in batchEntry.Properties
                        where p.Name.Equals("VendorMnfDate", StringComparison.InvariantCultureIgnoreCase)
                        select p).Count<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>() > 0
                        )
                    {
                        string dateText = batchEntry.Properties["VendorMnfDate"].ToString();
                        DateTime.TryParse(dateText, out manufacturingDate);
                    }
                    // MnfDate is checked after VendorMnfDate, so it wins when both are present;
                    // because TryParse writes DateTime.MinValue on failure, an unparseable MnfDate
                    // also clears a parsed VendorMnfDate.
                    if (
                        (from p in batchEntry.Properties
                        where p.Name.Equals("MnfDate", StringComparison.InvariantCultureIgnoreCase)
                        select p).Count<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>() > 0
                        )
                    {
                        string dateText = batchEntry.Properties["MnfDate"].ToString();
                        DateTime.TryParse(dateText, out manufacturingDate);
                    }
                    if (
                        (from p in batchEntry.Properties
                        where p.Name.Equals("ExpiryDate", StringComparison.InvariantCultureIgnoreCase)
                        select p).Count<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>() > 0
                        )
                    {
                        string dateText = batchEntry.Properties["ExpiryDate"].ToString();
                        DateTime.TryParse(dateText, out expiryDate);
                    }
                    // The same precedence applies here: ExpDate overrides ExpiryDate, and a failed
                    // parse resets the expiry date to DateTime.MinValue.
                    if (
                        (from p in batchEntry.Properties
                        where p.Name.Equals("ExpDate", StringComparison.InvariantCultureIgnoreCase)
                        select p).Count<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>() > 0
                        )
                    {
                        string dateText = batchEntry.Properties["ExpDate"].ToString();
                        DateTime.TryParse(dateText, out expiryDate);
                    }
                    if (
                        (from p in batchEntry.Properties
                        where p.Name.Equals("InDateSAP", StringComparison.InvariantCultureIgnoreCase)
                        select p).Count<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>() > 0
                        )
                    {
                        string dateText = batchEntry.Properties["InDateSAP"].ToString();
                        DateTime.TryParse(dateText, out addmissionDate);
                    }
                    // All three dates are assigned every time, so a new row always gets either a
                    // parsed date or DateTime.MinValue.
                    batches.ManufacturingDate = manufacturingDate;
                    batches.ExpiryDate = expiryDate;
                    batches.AddmisionDate = addmissionDate;
                    if (((List<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>)batchEntry.UserFields).Count > 0)
                    {
                        foreach (CylaLia.WebAPI.Model.BusinessItem.BusinessProperty userField in (List<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>)batchEntry.UserFields)
                        {
                            // Fields with a null value or reported as not filled are skipped,
                            // leaving the matching U_ field on the row untouched.
                            if (!object.ReferenceEquals(userField.Value, null))
                            {
                                try
                                {
                                    if (!CylaLia.Base.Tools.BusinessPropertyTools.FieldIsFilled(userField))
                                        continue;
                                    if (userField.DataType == PropertyDataType.pdtDate)
                                        userField.Value = (object)Convert.ToDateTime(userField.Value);
                                    if (userField.Name.Equals("ExpiryTime", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // Only values of exactly four characters are read, as
                                        // HHMM: "0930" becomes 0001-01-01 09:30, the default
                                        // DateTime plus 9 hours and 30 minutes. Non-numeric digit
                                        // pairs parse to 0 without error.
                                        if (!(string.IsNullOrEmpty(userField.Value) || userField.Value.ToString().Length != 4))
                                        {
                                            string strHour = ((object)userField.Value).ToString().Substring(0, 2);
                                            string strMinute = ((object)userField.Value).ToString().Substring(2, 2);
                                            double hours;
                                            double.TryParse(strHour, out hours);
                                            double minutes;
                                            double.TryParse(strMinute, out minutes);
                                            DateTime ExpDate = new DateTime();
                                            ExpDate = ExpDate.AddHours(hours);
                                            ExpDate = ExpDate.AddMinutes(minutes);
                                            batches.UserFields.Fields.Item("U_" + userField.Name).Value = (object)ExpDate;
                                        }
                                    }
                                    else if (userField.Name.Equals("QCStatus", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        // The value is cast to the QCStatus enum and turned into
                                        // its stored text by GetQCStatusString before it is
                                        // written.
                                        if (!string.IsNullOrEmpty(userField.Value.ToString()))
                                            batches.UserFields.Fields.Item("U_" + userField.Name).Value = (object)DocumentsTools.GetQCStatusString((CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails.QCStatus)userField.Value);
                                    }
                                    else if (userField.Name.Equals("Status", StringComparison.InvariantCultureIgnoreCase))
                                        batches.UserFields.Fields.Item("U_" + "WMSStatus").Value = (object)userField.Value.ToString();
                                    else
                                        batches.UserFields.Fields.Item("U_" + userField.Name).Value = (object)userField.Value;
                                }
                                catch (Exception ex)
                                {
                                    // A failure on one field is logged with its name and value,
                                    // and the loop goes on, so the remaining user fields are still
                                    // copied.
                                    NLog.Logger logger = NLog.LogManager.GetLogger("CylaLia WMS Server");
                                    logger.Error(ex.Message + string.Format("FieldName={0},Value={1}", userField.Name, userField.Value), ex, ex.InnerException);
                                }
                            }
                        }
                    }
                    // A filled row is reported as the last index of the collection.
                    maxIndex = batches.Count - 1;
                }
                // When a match was found, this carries that row's index from the loop.
                targetBatchIndex = maxIndex;
            }
            return targetBatchIndex;
        }
    }
}
