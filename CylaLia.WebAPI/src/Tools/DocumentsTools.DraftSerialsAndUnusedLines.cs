/*
 * Copies serial-number, quantity and line-removal data from a posted business item onto the lines
 * of a WMS document held on the connection. UpdateOrAddSerialNumberOnDocument finds or fills a
 * serial line and returns an adjusted position for it. The other helpers write a line's UpQty user
 * field, delete document lines the request no longer lists, and zero out batches it no longer
 * lists. Each helper works on the current line of the lines collection it is given, so it moves
 * that cursor with SetCurrentLine as it goes.
 */
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Tools;
using System;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class Draft
        {
            /// <summary>
            /// Reuses the line that already holds the serial, or else fills a blank line or a newly
            /// added one, then writes its attributes onto whichever line is current; the system
            /// number is looked up through the connection by item code and serial.
            /// </summary>
            private int UpdateOrAddSerialNumberOnDocument(WMSConnection conn, string itemCode, SerialNumbers serials, SubBusinessItemContainer srn)
            {

                string newSerialNumber = srn["DistNumber"];

                int sysNumber = conn.SysNumberForSerialNumber(itemCode, newSerialNumber);

                #region existing serial in document
                // index ends on the matched line, or on the last blank line seen when nothing
                // matches; emptyLineCount counts blank lines passed before the match, but only
                // when the collection has more than one line.
                int index = -1;
                bool exists = false;
                int count = serials.Count;
                int emptyLineCount = 0;
                for (int i = 0; i < count; i++)
                {
                    serials.SetCurrentLine(i);
                    if (string.IsNullOrEmpty(serials.InternalSerialNumber))
                    {
                        index = i;
                        if (count > 1) emptyLineCount++;
                    }
                    if (string.Compare(serials.InternalSerialNumber, newSerialNumber) == 0)
                    {
                        exists = true;
                        index = i;
                        break;
                    }
                }
                #endregion

                // With no match the loop ran to the end, so the current line is the last one; a
                // new line is added only when that last line already holds a serial.
                if (!exists)
                {
                    if (!string.IsNullOrEmpty(serials.InternalSerialNumber))
                    {
                        serials.Add();
                        index = serials.Count - 1;
                    }
                    serials.InternalSerialNumber = newSerialNumber;
                    serials.SystemSerialNumber = sysNumber;
                    serials.Quantity = 1;
                }

                // These attributes are written on the current line, so a serial that was already
                // on the document gets them overwritten.
                if (srn.Properties.Count(p => p.Name.Equals("MnfSerial", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    serials.ManufacturerSerialNumber = srn.Properties["MnfSerial"].ToString();
                }


                if (srn.Properties.Count(p => p.Name.Equals("LotNumber", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    serials.BatchID = srn.Properties["LotNumber"].ToString();
                }


                // All three dates are always assigned, so a missing property writes MinValue. A
                // failed TryParse also yields MinValue and replaces any earlier parsed value.
                DateTime manufactureDate = DateTime.MinValue;
                DateTime expiryDate = DateTime.MinValue;
                DateTime receptionDate = DateTime.MinValue;
                // VendorMnfDate and MnfDate both feed manufactureDate, so MnfDate wins when both are
                // sent; ExpDate likewise overrides ExpiryDate.
                if (srn.Properties.Count(p => p.Name.Equals("VendorMnfDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                { DateTime.TryParse(srn.Properties["VendorMnfDate"].ToString(), out manufactureDate); }
                if (srn.Properties.Count(p => p.Name.Equals("MnfDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                { DateTime.TryParse(srn.Properties["MnfDate"].ToString(), out manufactureDate); }
                if (srn.Properties.Count(p => p.Name.Equals("ExpiryDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                { DateTime.TryParse(srn.Properties["ExpiryDate"].ToString(), out expiryDate); }
                if (srn.Properties.Count(p => p.Name.Equals("ExpDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                { DateTime.TryParse(srn.Properties["ExpDate"].ToString(), out expiryDate); }
                if (srn.Properties.Count(p => p.Name.Equals("InDate", StringComparison.InvariantCultureIgnoreCase)) > 0)
                { DateTime.TryParse(srn.Properties["InDate"].ToString(), out receptionDate); }

                serials.ManufactureDate = manufactureDate;
                serials.ExpiryDate = expiryDate;
                serials.ReceptionDate = receptionDate;


                // Each non-null user field is copied to the document's field of the same name
                // prefixed with U_.
                foreach (BusinessProperty bp in srn.UserFields)
                {
                    if (!ReferenceEquals(bp.Value, null))
                    {
                        serials.UserFields.Fields.Item($"U_{bp.Name}").Value = bp.Value;
                    }
                }

                // Example: lines [blank, "A", "B"] and serial "B" give index 2 with one blank line
                // counted, so 1 is returned; a negative result is clamped to 0.
                int result = index - emptyLineCount;
                return (result < 0 ? 0 : result);
            }

            /// <summary>
            /// Writes U_UpQty only when an UpQty property is present (matched ignoring case), so a
            /// missing property leaves the field as it was.
            /// </summary>
            private void SaveUpQtyForLine(Document_Lines lines, SubBusinessItemContainer itm)
            {
                if (itm.Properties.Exists(prp => prp.Name.Equals("UpQty", StringComparison.InvariantCultureIgnoreCase)))
                {
                    lines.UserFields.Fields.Item("U_UpQty").Value = itm.GetValue<Double>("UpQty");
                }
            }

            private void RemoveNotUseLine(Document_Lines lines, BusinessItem value)
            {
                int items = lines.Count;
                // Walks backwards so deleting a line does not shift the positions still to be
                // visited.
                for (int i = items - 1; i >= 0; i--)
                {
                    SubBusinessItemContainer foundItm = null;
                    lines.SetCurrentLine(i);
                    // A line is kept only if some entry under the first child carries a DocLineNum
                    // equal to its LineNum; entries without DocLineNum never match.
                    foundItm = value.Childs[0].Properties.FirstOrDefault(prp => prp.Properties.Count(pr => pr.Name.Equals("DocLineNum", StringComparison.InvariantCultureIgnoreCase)) > 0 && prp.GetValue<int>("DocLineNum") == lines.LineNum);
                    if (foundItm == null) lines.Delete();
                }

            }

            private void RemoveNotUseBatch(BatchNumbers batches, SubBusinessItemContainer itm)
            {
                int count = batches.Count;
                for (int i = 0; i < count; i++)
                {
                    batches.SetCurrentLine(i);
                    SubBusinessItemContainer foundItm = null;
                    foundItm = itm.SubLines.FirstOrDefault(prp => prp.Properties.Count(pr => pr.Name.Equals("DistNumber", StringComparison.InvariantCultureIgnoreCase)) > 0 && prp.GetValue<string>("DistNumber").Equals(batches.BatchNumber, StringComparison.InvariantCultureIgnoreCase));
                    // Unlisted batches are blanked in place (quantity 0, empty number) rather than
                    // deleted, so the count read before the loop stays valid.
                    if (foundItm == null && batches.Quantity != 0)
                    {
                        batches.Quantity = 0;
                        batches.BatchNumber = "";
                    }
                }

            }

        }
    }
}
