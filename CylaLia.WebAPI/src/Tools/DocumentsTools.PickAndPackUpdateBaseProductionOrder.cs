/*
 * Writes picked batch and serial allocations back onto the production orders they came from. Input
 * lines are grouped by base document entry, and one production order is loaded for each group. Its
 * lines are walked and matched to input lines by line number, and batch or serial sub-lines are
 * applied through AddOrUpdateBatchToLine or AddOrUpdateSerialToLine. Each order gets one Update
 * call. A failed update throws with the connection's last error description, and orders updated
 * before it stay updated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.BaseLayer;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class PickAndPack
        {
            public void UpdateBaseProductionOrder(WMSConnection conn, SubBusinessItemContainers listItemBatchAndSerial)
            {
                var linesByBaseDocEntry = listItemBatchAndSerial.GroupBy(pr1 => pr1.GetValue<Int32>("BaseDocEntry"));

                foreach (var v in linesByBaseDocEntry)
                {
                    Int32 BaseDocEntry = v.Key;
                    BoObjectTypes objType = (BoObjectTypes)v.First().Properties["BaseDocumentType"];
                    using (ProductionOrders prodOrders = conn.Company.GetBusinessObject(BoObjectTypes.oProductionOrders))
                    {
                        prodOrders.GetByKey(BaseDocEntry);
                        ProductionOrders_Lines prodOrderLines = prodOrders.Lines;
                        SubBusinessItemContainers uniqueListItemBatchAndSerial = new SubBusinessItemContainers();
                        // Rebuilds the group's lines from the full input, leaving out any line
                        // whose Type is "None", so such lines never match a production order line
                        // below.
                        uniqueListItemBatchAndSerial.AddRange(listItemBatchAndSerial.Where(prp => prp.Properties.GetValue<Int32>("BaseDocEntry") == BaseDocEntry && !prp.Properties.GetValue<String>("Type").Equals("None")).ToList());
                        int SAPLineCount = prodOrderLines.Count;
                        for (int i = 0; i < SAPLineCount; i++)
                        {
                            prodOrderLines.SetCurrentLine(i);
                            int lineNum = prodOrderLines.LineNumber;

                            // Only the first input line with this line number is used; later
                            // duplicates are ignored, and order lines with no match are left
                            // unchanged.
                            SubBusinessItemContainer prp = uniqueListItemBatchAndSerial.FirstOrDefault(prps => prps.Properties["BaseDocLineNum"] == lineNum);
                            if (prp == null)
                                continue;
                            string ItemType = prp["Type"];
                            // Type codes are compared case-insensitively: "BN" or "B" selects
                            // batches, and "SN" or "S" selects serials. Any other type leaves the
                            // line untouched.
                            if (ItemType.Equals("BN", StringComparison.InvariantCultureIgnoreCase) || ItemType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                            {
                                BatchNumbers batch = prodOrderLines.BatchNumbers;
                                foreach (SubBusinessItemContainer subitem in prp.SubLines)
                                {
                                    // Every sub-line inherits the parent line's PreAllocated flag.
                                    this.AddOrUpdateBatchToLine(batch, subitem, preAllocated: prp["PreAllocated"]);
                                }

                            }
                            else if (ItemType.Equals("SN", StringComparison.InvariantCultureIgnoreCase) || ItemType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                SerialNumbers serial = prodOrderLines.SerialNumbers;
                                foreach (SubBusinessItemContainer subitem in prp.SubLines)
                                {
                                    this.AddOrUpdateSerialToLine(conn, (String)prp["ItemCode"], serial, subitem, preAllocated: prp["PreAllocated"]);
                                }
                            }
                        }
                        // All line changes are committed in this single call, and a nonzero return
                        // means the update failed.
                        int retval = prodOrders.Update();
                        if (retval != 0)
                        {
                            String errorInfo = conn.Company.GetLastErrorDescription();
                            throw new Exception(errorInfo);
                        }
                    }

                }

            }

        }
    }
}
