/*
 * Builds picked sub lines and bin allocations for delivery lines, clears selected quantities on
 * license plates, checks picked quantities against the ordered quantity, and rebuilds a document's
 * packages from the license plates. Each AddSubLine overload appends one sub line to a line and
 * uses the line's current sub line count as the new index. The second overload also appends a bin
 * allocation with that same index. AddPackagingSlipSUS empties the document's packages and gathers
 * header data for every license plate before any item data into one PackingSlip. It then writes
 * that slip to the document, creating all packages first and then filling each package's items.
 */
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.BaseLayer;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Core2.DI;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.PackingSlip;
using CylaLia.WMS.API.Tools;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools: CylaLia.WMS.API.Tools.IPickAndPackDocumentsTools 
    {
        internal partial class Delivery
        {
            /// <summary>
            /// Appends a batch or serial sub line built only from the given values. In DisplayQty,
            /// quantities are multiplied by numPerMsr when IsSalesUoMFromBaseDoc(line) holds;
            /// otherwise they are shown as passed.
            /// </summary>
            private void AddSubLine(SubBusinessItemContainer line, string whsCode, int wmsLineNum, string distNumber, double picked, double openQty, double relQty, double numPerMsr, int SystemSerialNumber = -1, int absEntry = -1)
            {
                var batchSubLine = new SubBusinessItemContainer();
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "DistNumber", Value = distNumber });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = picked });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "QuantityCatchWeight", Value = picked * numPerMsr });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "OpenQuantity", Value = openQty });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "PickQtty", Value = picked });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "RelQtty", Value = relQty });
                // With picked 3, relQty 5 and numPerMsr 12 under sales UoM, DisplayQty reads
                // "36/60", or "3/5" otherwise. When relQty is 0 or less, only the picked figure is
                // shown.
                if (relQty > 0) batchSubLine.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = string.Format("{0}/{1}", 
                        (picked * (IsSalesUoMFromBaseDoc(line) ? numPerMsr : 1))
                        .ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
                        (relQty * (IsSalesUoMFromBaseDoc(line) ? numPerMsr : 1))
                        .ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)) });
                else
                    batchSubLine.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = string.Format("{0}", 
                        (picked * (IsSalesUoMFromBaseDoc(line) ? numPerMsr : 1))
                            .ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)) });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "BinAbs", Value = -1 });

                batchSubLine.Properties.Add(new BusinessProperty() { Name = "Highlighted", Value = true });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "Location", Value = whsCode });
                // Count is read before the Add at the end, so the new sub line's zero-based
                // position becomes both WMSLineNum and LineId. For example, with two existing sub
                // lines, the value is 2.
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = line.SubLines.Count });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "InDb", Value = true });
                // Preselected is added only when the picked quantity differs from relQty; it is
                // absent when the two match.
                if (picked != relQty) batchSubLine.Properties.Add(new BusinessProperty() { Name = "Preselected", Value = true });
                // The default of -1, and any value of 0 or less, skips both SysNumber and
                // AbsEntry.
                if (SystemSerialNumber > 0)
                {
                    batchSubLine.Properties.Add(new BusinessProperty() { Name = "SysNumber", Value = SystemSerialNumber });
                    batchSubLine.Properties.Add(new BusinessProperty() { Name = "AbsEntry", Value = absEntry});
                }
                line.SubLines.Add(batchSubLine);
            }

            /// <summary>
            /// Appends a sub line that starts as a copy of the item's header properties, plus a
            /// matching bin allocation. Serial-managed lines get their SysNumber from the
            /// connection, looked up by ItemCode and DistNumber.
            /// </summary>
            private void AddSubLine(CylaLia.Connection.WMSConnection conn, SubBusinessItemContainer line, SimpleBusinessItem itm, double picked, double openQty, double relQtty, double numPerMsr)
            {
                var batchSubLine = new SubBusinessItemContainer();
                // The header properties come first, so the quantity properties below are added
                // after them.
                batchSubLine.Properties.AddRange(itm.Header);
                
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = picked });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "QuantityCatchWeight", Value = picked * numPerMsr});
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "OpenQuantity", Value = openQty});
                if (relQtty > 0) batchSubLine.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = string.Format("{0}/{1}", 
                        (picked * (IsSalesUoMFromBaseDoc(line) ? numPerMsr : 1))
                        .ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
                        (Math.Round((relQtty * (IsSalesUoMFromBaseDoc(line) ? numPerMsr : 1)), FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero))
                        .ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)) });
                else batchSubLine.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = string.Format("{0}", 
                        (picked * (IsSalesUoMFromBaseDoc(line) ? numPerMsr : 1))
                        .ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)) });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count });
                batchSubLine.Properties.Add(new BusinessProperty() { Name = "InDb", Value = true });

                // AbsEntry is copied only when the header has it, matched case-insensitively.
                if (itm.Header.Exists(k => k.Name.EqualsICIC("AbsEntry")))
                    batchSubLine.Properties.Add(new BusinessProperty() { Name = "AbsEntry", Value = itm.Header["AbsEntry"] });

                if (line["ManageType"].Equals("SN")) batchSubLine.Properties.Add(new BusinessProperty() { Name = "SysNumber", Value = conn.SysNumberForSerialNumber(line.Properties.GetValue<string>("ItemCode"), itm.Header.GetValue<string>("DistNumber"))});
                // Lines with ManageType "None" get a translated "Quantity" label instead of a
                // serial number.
                if (line["ManageType"].Equals("None")) batchSubLine.Properties.Add(new BusinessProperty() { Name = "Text", Value = conn.Translator().Translate("Quantity") });
                batchSubLine["PickQtty"] = picked;
                batchSubLine["RelQtty"] = relQtty;
                // The bin allocation takes its bin from the header's BinAbs and reads the same
                // Count as the sub line, because both Adds happen after it. This ties the
                // allocation to its sub line by LineId.
                var binAllocation = new SubBusinessItemContainer();
                binAllocation.Properties.Add(new BusinessProperty() { Name = "BinAbsEntry", Value = itm.Header["BinAbs"] });
                binAllocation.Properties.Add(new BusinessProperty() { Name = "Quantity", Value = picked });
                binAllocation.Properties.Add(new BusinessProperty() { Name = "LineId", Value = line.SubLines.Count });
                line.SubLines.Add(batchSubLine);
                line.BinAllocations.Add(binAllocation);
            }

            /// <summary>
            /// Wraps the license plate in a temporary BusinessItem so the shared iterator can visit
            /// it. Every SelectedQty property is removed from all sub lines of the first child's
            /// items.
            /// </summary>
            public void SURemoveSelected(LicensePlate lpl)
            {
                var bi = new BusinessItem();
                bi.LicensePlates.Add(lpl);
                List<LicensePlate> results = null;
                IterateActionOverItemsLicencePlates(bi, results, (stu) =>
                {
                    stu.Childs[0].Properties.ForEach(item =>
                    {
                        item.SubLines.ForEach(subl => subl.Properties.RemoveAll(h => h.Name.EqualsICIC("SelectedQty")));
                    });
                    return false;
                }).ToList();
            }

            /// <summary>
            /// Checks picked license plate quantities against what is still open on the base order
            /// line. It does nothing unless the DeliveryBlockIssueMoreThanOnOrder setting is on.
            /// </summary>
            public void ValidateSUWithOrdered(CylaLia.Connection.WMSConnection conn, CylaLia.WebAPI.Model.BusinessItem.BusinessItem value)
            {
                bool deliveryBlockIssueMoreThanOnOrder = CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliveryBlockIssueMoreThanOnOrder");
                if (!deliveryBlockIssueMoreThanOnOrder)
                    return;
                // Only lines whose ItemType is "IT" are checked; a missing ItemType counts as
                // empty and is skipped.
                var baseLine = value.Childs[0].Properties.Where(it => it.GetValue("ItemType", string.Empty).EqualsICIC("IT")).ToList();
                baseLine.ForEach(lne =>
                {
                    var baseDocEntry = lne.GetValue<int>("BaseDocEntry");
                    var baseDocLineNum = lne.GetValue<int>("BaseDocLineNum");
                    var itemCode = lne.GetValue<string>("ItemCode");
                    var whsCode = lne.GetValue<string>("WhsCode");

                    // Lines without a base document entry above 0 and a base line number of 0 or
                    // more are not checked.
                    if ((baseDocEntry > 0) && (baseDocLineNum > -1) && deliveryBlockIssueMoreThanOnOrder)
                    {
                        // Open quantity is Ordered minus Quantity. For example, Ordered 10 and
                        // Quantity 4 leave 6. NumPerMsr 2 with 4 base units across license plates
                        // gives 8, which exceeds 6 and throws.
                        var openQty = lne.GetValue<double>("Ordered") - lne.GetValue<double>("Quantity");
                        var unitsToday = Math.Round(lne.GetValue<double>("NumPerMsr") * BatchQtyBaseUnitsExistInSULines(value, itemCode, whsCode, "", 0, false), FormattingSapSettings.Manager.QtyPrecision);
                        // Comparing as decimal keeps double rounding noise from raising a false
                        // error; the message reports the full ordered amount.
                        if ((decimal)unitsToday > (decimal)openQty)
                            throw new Exception(string.Format(conn.Translator().Translate("Cannot pick more than {0}"), lne.GetValue<double>("Ordered")));
                    }
                });
            }

            /// <summary>
            /// Does nothing when there are no license plates, so existing packages stay as they
            /// are.
            /// </summary>
            public void AddPackagingSlipSUS(CylaLia.Connection.WMSConnection conn, Documents doc, BusinessItem value)
            {
                if (!value.LicensePlates.Any())
                    return;
                while (doc.Packages.Count > 0)
                {
                    doc.Packages.SetCurrentLine(0);
                    doc.Packages.Delete();
                }
                PackingSlip packingSlipData = new PackingSlip();

                // Headers for all license plates are gathered in a first pass, before any item
                // data is gathered in the second pass.
                value.LicensePlates.ForEach(su =>
                {
                    GatherPackingSlipHeadersData(conn, doc, su, packingSlipData);
                });
                value.LicensePlates.ForEach(su =>
                {
                    GatherPackingSlipItemsData(conn, doc, su, value, packingSlipData);
                });
                AddPackingSlipDataToDocument(doc, packingSlipData);
            }

            /// <summary>
            /// The first pass creates one package per header. The second pass finds each package
            /// again by number and type and writes its items.
            /// </summary>
            private void AddPackingSlipDataToDocument(Documents doc, PackingSlip packingSlipData)
            {
                foreach (var header in packingSlipData.Headers)
                {
                    // A new package line is appended only when the current one already has a
                    // Number above 0; otherwise the current line is reused.
                    if (doc.Packages.Number > 0) doc.Packages.Add();
                    doc.Packages.Number = header.Number;
                    doc.Packages.Type = header.Type;
                    doc.Packages.UserFields.Fields.Item("U_CTSUCode").Value = header.U_CTSUCode;
                    doc.Packages.UserFields.Fields.Item("U_CTSUParent").Value = header.U_CTSUParent;
                }
                foreach (var header in packingSlipData.Headers)
                {
                    int doc_packNbr = header.Number;
                    string doc_packType = header.Type;
                    bool packageFound = false;
                    int x = -1;

                    do
                    {
                        doc.Packages.SetCurrentLine(++x);
                        packageFound = doc.Packages.Number == doc_packNbr && doc.Packages.Type.EqualsICIC(doc_packType);
                    } while (!packageFound);

                    for (int i = 0; i < header.Items.Count; i++)
                    {
                        var item = header.Items[i];
                        doc.Packages.Items.ItemCode = item.ItemCode;
                        doc.Packages.Items.Quantity = item.Quantity;
                        doc.Packages.Items.UoMEntry = item.UoMEntry;
                        doc.Packages.Items.UnitsOfMeasurement = item.UnitsOfMeasurement;
                        // Add is called between items but not after the last one, so no empty item
                        // line is left behind. The first item fills the package's existing item
                        // line.
                        if(i < header.Items.Count-1) doc.Packages.Items.Add();
                    }
                }
            }
        }
    }
}
