/*
 * Turns one production-order pick line into a detail container for the pick order result. It works
 * out the open quantity and the display fields from the line header. When earlier pick records
 * exist, it overlays the picked quantity and builds batch, serial or plain sub-lines, plus bin
 * allocations that point at those sub-lines by LineId. It relies on state held by the enclosing
 * loader: the shared WMSLineNum counter, the pre-loaded item and bin detail lists with their
 * record counts, the result value and the container c that receives each line. Stock status,
 * first-location and extra-field properties are attached after the container is added to c.
 */
using System;
using System.Linq;
using CylaLia.Base;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickOrdersController : BaseController
    {
        private sealed partial class PickOrderLinesLoader
        {
            /// <summary>
            /// Each call appends one container to c and advances WMSLineNum by one, so the order of
            /// calls sets the WMS line numbers.
            /// </summary>
            internal void LoadLine(SimpleBusinessItem item)
            {
                // The flag is reset here and set only when at least one earlier pick record
                // matches this line, so after the call it reflects this line alone.
                itemWithPickedQty = false;
                value["MorDocEntry"] = item.Header["MorDocEntry"];
                double qty = item.Header.GetValue<double>("PlannedQty");
                double issued = item.Header.GetValue<double>("Issued");
                qty -= issued;
                // The open quantity is what is left to issue and is never negative. For example,
                // planned 10 and issued 12 gives -2, which is clamped to 0 and later makes
                // Completed "1" although nothing was picked.
                if (qty < 0) qty = 0;
                // Quantity starts at 0 and is overwritten below only when earlier pick records
                // match. OpenQuantity is formatted and parsed back with the same quantity format
                // info, so it stays a double.
                BusinessProperties doc = new BusinessProperties
                {
                    new BusinessProperty { Name = "ItemCode", Value = item.Header["ItemCode"] },
                        new BusinessProperty { Name = "ItemName", Value = item.Header["ItemName"] },
                        new BusinessProperty { Name = "Revision", Value = item.Header["U_Revision"] },
                        new BusinessProperty { Name = "Quantity", Value = 0 },
                    new BusinessProperty
                    {
                        Name = "OpenQuantity",
                        Value = double.Parse(qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),FormattingSapSettings.Manager.QtyNumberFormatInfo)
                    }
                }
                ;
                // Completed is "1" when the quantity reaches the open quantity; while Quantity is
                // 0 that happens only when nothing remains open.
                doc.Add(new BusinessProperty { Name = "Completed", Value = (doc["Quantity"] >= doc["OpenQuantity"] ? "1" : "0") });
                // DisplayQty shows picked over open, each rounded to QtyPrecision and written in
                // the configured number format, e.g. 0 and 8 give "0/8".
                doc.Add(new BusinessProperty { Name = "DisplayQty", Value = $"{Math.Round((double)doc["Quantity"], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{Math.Round((double)doc["OpenQuantity"], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}" });

                doc.Add(new BusinessProperty { Name = "WhsCode", Value = item.Header["WhsCode"] });
                doc.Add(new BusinessProperty { Name = "MorDocEntry", Value = item.Header["MorDocEntry"] });
                doc.Add(new BusinessProperty { Name = "MorDocNum", Value = item.Header["MorDocNum"] });
                doc.Add(new BusinessProperty { Name = "MorDocLineNum", Value = item.Header["MorDocLineNum"] });
                doc.Add(new BusinessProperty { Name = "LineNum", Value = item.Header["LineNum"] });
                doc.Add(new BusinessProperty { Name = "PickOrderDocEntry", Value = id });
                doc.Add(new BusinessProperty { Name = "PickedQty", Value = item.Header["Picked"] });
                doc.Add(new BusinessProperty { Name = "IssueQty", Value = item.Header["Issued"] });
                doc.Add(new BusinessProperty { Name = "Substitutes", Value = false });
                doc.Add(new BusinessProperty { Name = "SubstituteSourceWMSLineNum", Value = -1 });

                // Post-increment: this line takes the current counter value and the next line gets
                // one more.
                doc.Add(new BusinessProperty { Name = "WMSLineNum", Value = WMSLineNum++ });
                // Single quotes in the item code are doubled before it goes into the SQL literal,
                // so a quote in the code does not end the string.
                string uom = conn.ExecuteScalar<string>(string.Format("SELECT \"InvntryUom\" FROM OITM WHERE \"ItemCode\" = N'{0}'", Convert.ToString((object)item.Header["ItemCode"]).Replace("'", "''")));
                doc.Add(new BusinessProperty { Name = "UoM", Value = uom });
                // Issued and Picked are display labels built from a translated caption and the raw
                // header value; the numeric values are kept apart in IssueQty and PickedQty.
                object issued2 = $"{controller.Translator.Translate("Issued:")} {item.Header["Issued"]}";
                doc.Add(new BusinessProperty { Name = "Issued", Value = issued2 });
                object picked = string.Format("{0} {1}", controller.Translator.Translate("Picked:"), item.Header["Picked"]);
                doc.Add(new BusinessProperty { Name = "Picked", Value = picked });

                SubBusinessItemContainer ctrlDetails = new SubBusinessItemContainer { Properties = doc };


                // Earlier pick records belong to this line when their U_LineNum equals the
                // header's LineNum.
                if (existingItemRecords > 0)
                {
                    var relatedLines = existingItemsDetails.Where(x => x.Header["U_LineNum"] == item.Header["LineNum"]);
                    var packageType = String.Empty;
                    foreach (SimpleBusinessItem srcOrderDetailsLine in relatedLines)
                    {
                        itemWithPickedQty = true;
                        // packageType keeps the management type of the last matching record and
                        // stays empty when none match; the bin step below reads it.
                        packageType = srcOrderDetailsLine.Header["ManBy"];
                        double o_qty = srcOrderDetailsLine.Header["U_PickedQty"];
                        int snSysNumber = srcOrderDetailsLine.Header["U_SnSysNumber"];
                        string snDistNumber = srcOrderDetailsLine.Header["U_SnDistNumber"];
                        string bnDistNumber = srcOrderDetailsLine.Header["U_BnDistNumber"];
                        double availableQuantity = srcOrderDetailsLine.Header["U_Quantity"];
                        int lineIdentifier = srcOrderDetailsLine.Header["LineIdentifier"];

                        // Quantity is overwritten for every matching record, so with several
                        // records the last one's picked quantity is shown, and Completed and
                        // DisplayQty are recomputed from it.
                        ctrlDetails.Properties["Quantity"] = o_qty;
                        ctrlDetails.Properties["Completed"] = (ctrlDetails.Properties["Quantity"] >= ctrlDetails.Properties["OpenQuantity"] ? "1" : "0");
                        ctrlDetails.Properties["DisplayQty"] = $"{Math.Round((double)ctrlDetails.Properties["Quantity"], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{Math.Round((double)ctrlDetails.Properties["OpenQuantity"], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                        // Each record adds one sub-line whose LineId is the current sub-line
                        // count, giving 0, 1, 2 and so on; types other than None, BN and SN add no
                        // sub-line.
                        if (packageType.Equals("None", StringComparison.InvariantCultureIgnoreCase))
                        {
                            SubBusinessItemContainer sl = new SubBusinessItemContainer();
                            sl["DistNumber"] = String.Empty;
                            sl["Quantity"] = availableQuantity;
                            sl["LineId"] = ctrlDetails.SubLines.Count;
                            sl["LineIdentifier"] = lineIdentifier;
                            ctrlDetails.SubLines.Add(sl);
                        }
                        else if (packageType.Equals("BN", StringComparison.InvariantCultureIgnoreCase))
                        {
                            SubBusinessItemContainer sl = new SubBusinessItemContainer();
                            sl["DistNumber"] = bnDistNumber;
                            sl["Quantity"] = availableQuantity;
                            sl["LineId"] = ctrlDetails.SubLines.Count;
                            sl["LineIdentifier"] = lineIdentifier;
                            ctrlDetails.SubLines.Add(sl);
                        }
                        else if (packageType.Equals("SN", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // A serial sub-line always has quantity 1, and it looks up the
                            // serial's AbsEntry in OSRN by distribution number, system number and
                            // item code.
                            SubBusinessItemContainer sl = new SubBusinessItemContainer
                            {
                                ["SerialNumber"] = snDistNumber, 
                                ["DistNumber"] = snDistNumber, 
                                ["SnAbs"] = conn.ExecuteScalar<int>(string.Format("SELECT \"AbsEntry\" FROM \"OSRN\" WHERE \"DistNumber\" = '{0}' AND \"SysNumber\" = '{1}' AND \"ItemCode\" = @p0", (snDistNumber ?? string.Empty).Replace("'", "''"), snSysNumber), CylaLia.Connection.WMSConnection.Args((string)item.Header["ItemCode"])),
                                ["Quantity"] = 1d
                                , ["SnSysNum"] = snSysNumber
                                , ["LineId"] = ctrlDetails.SubLines.Count
                                , ["LineIdentifier"] = lineIdentifier
                            };
                            ctrlDetails.SubLines.Add(sl);
                        }
                    }

                    // Bin allocations point at sub-lines through LineId, and each bin record is
                    // linked to the sub-line that has the same LineIdentifier.
                    if (existingBinsRecords > 0)
                    {
                        var relatedBinLines = existingBinsDetails.Where(x => x.Header["U_LineNum"] == item.Header["LineNum"]);
                        var splitted = false;
                        foreach (SimpleBusinessItem srcOrderDetailsLine in relatedBinLines)
                        {
                            int srcBin = srcOrderDetailsLine.Header["U_BinAbsEntry"];
                            double binQuantity = srcOrderDetailsLine.Header["U_Quantity"];
                            int _lineIdentifier = srcOrderDetailsLine.Header["LineIdentifier"];
                            SubBusinessItemContainer binLine = new SubBusinessItemContainer();
                            binLine["BinAbsEntry"] = srcBin;
                            binLine["Quantity"] = binQuantity;
                            var oldBinLine = ctrlDetails.SubLines.FirstOrDefault(sl => sl.Properties.Select(t => t.Name).ToArray().Contains("LineIdentifier") && sl.GetValue<int>("LineIdentifier") == _lineIdentifier);
                            // When no sub-line has that LineIdentifier, the allocation is added
                            // without a LineId.
                            if (oldBinLine != null)
                            {
                                int lineId = oldBinLine.Properties["LineId"];
                                var checkIfExists = ctrlDetails.BinAllocations.Where(prp => prp["LineId"] == lineId).FirstOrDefault();
                                if (checkIfExists == null)
                                    binLine["LineId"] = lineId;
                                else
                                {
                                    splitted = true;
                                    SubBusinessItemContainer newLine = (SubBusinessItemContainer)oldBinLine.Clone();
                                    newLine["LineId"] = ctrlDetails.SubLines.Count;
                                    binLine["LineId"] = newLine["LineId"];
                                    ctrlDetails.SubLines.Add(newLine);
                                }
                            }

                            ctrlDetails.BinAllocations.Add(binLine);
                        }
                        // adjust the quantities of the split lines to their bin allocations
                        if (splitted)
                        {
                            foreach (var bin in ctrlDetails.BinAllocations)
                            {
                                int lineId = bin["LineId"];
                                var sublineToQty = ctrlDetails.SubLines.FirstOrDefault(sl => sl.GetValue<int>("LineId") == lineId);
                                if (sublineToQty != null)
                                    sublineToQty["Quantity"] = bin["Quantity"];
                            }
                        }
                        // For items with no batch or serial management that have more than one
                        // allocation and a different number of sub-lines, the sub-lines are
                        // rebuilt as one per allocation. They are renumbered from 0, and each gets
                        // the same LineId as its allocation and the first sub-line's
                        // LineIdentifier.
                        if (packageType.Equals("None", StringComparison.InvariantCultureIgnoreCase) && ctrlDetails.BinAllocations.Count > 1 && !(ctrlDetails.SubLines.Count == ctrlDetails.BinAllocations.Count))
                        {
                            object lineIdentifier = ctrlDetails.SubLines.FirstOrDefault()["LineIdentifier"];
                            ctrlDetails.SubLines.Clear();
                            int maxLineIndex = 0;
                            foreach (var bin in ctrlDetails.BinAllocations)
                            {
                                bin["LineId"] = maxLineIndex++;
                                SubBusinessItemContainer sl = new SubBusinessItemContainer();
                                sl["DistNumber"] = String.Empty;
                                sl["Quantity"] = bin["Quantity"];
                                sl["LineId"] = bin["LineId"];
                                sl["LineIdentifier"] = lineIdentifier;
                                ctrlDetails.SubLines.Add(sl);
                            }
                        }
                    }
                }

                // The container is added before the stock status, first location and extra fields
                // are set, so those calls fill the same object that c already holds.
                c.Properties.Add(ctrlDetails);

                // Stock status is checked against the full planned quantity, not the open
                // quantity.
                BusinessItemTools.SetStockStatusProperty(ctrlDetails, controller.Connection, TransactionWMS.PickOrder, item.Header["ItemCode"], item.Header["WhsCode"], item.Header["PlannedQty"], includeAlsoSUQty: true);
                // binEnabledCached decides for each warehouse whether bin locations apply when the
                // first location is chosen.
                BusinessItemTools.AddFirstLocationProperty(transactionWMS, ctrlDetails, controller.Connection, item.Header["ItemCode"], item.Header["WhsCode"], binEnabledCached.BinEnabled(conn, item.Header["WhsCode"]));
                ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.PickOrder, value, ctrlDetails, conn);
            }
        }
    }

}
