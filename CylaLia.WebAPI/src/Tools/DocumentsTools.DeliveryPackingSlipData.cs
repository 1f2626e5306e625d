/*
 * Fills packing slip data for a delivery. The item method walks each document line and its sub
 * lines. It sets map URLs and valuation flags, adds preselected sub lines for released or picked
 * quantities and subtracts catch-weight box quantities. The header method appends header rows for
 * a license plate and its direct child license plates, then its user fields. Both read values from
 * business-item containers by property name. The item method changes the document lines in place,
 * and the header method appends to the packing slip's collections.
 */
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer.DI;
using CylaLia.Configuration;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.PackingSlip;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools
    {
        internal partial class Delivery
        {
            /// <summary>
            /// Runs per document line; the bin-location settings are read once before the loop
            /// because they depend only on the connection and the business item.
            /// </summary>
            public void GatherPackingSlipItemsData(WMSConnection conn, Documents doc, LicensePlate su, BusinessItem value, PackingSlip packingSlipData)
            {
                var isWarehouseBinLocation = ConnectionExtensions.IsWarehouseBinLocation(conn);
                var itemsSelectionBasedOnBinLocation = value.IsItemsSelectionBasedOn(conn, BusinessItem.ItemSelectionOption.BinLocation);
                foreach (SubBusinessItemContainer line in (List<SubBusinessItemContainer>)doc["DocumentLines"])
                {
                    // These are copied before the branches below rewrite the line, so
                    // SimpleTransactionData gets this line's values as they were on arrival.
                    value.SimpleTransactionData["IsValuationFromInventory"] = line["IsValuationFromInventory"];
                    value.SimpleTransactionData["MapURL"] = line["MapURL"];
                    string whsCode = line["WarehouseCode"];
                    IEnumerable<SubBusinessItemContainer> bins;
                    (isWarehouseBinLocation ? (IItemsCatchWeightManager)WarehouseCatchWeightManager.Manager : ItemsCatchWeightManager.Manager).GetItemBinQuantities(doc, line, out bins);
                    // Serial-managed lines skip URL, valuation and sub-line handling.
                    if (line["SerialManaged"] == "Y")
                        continue;
                    List<SubBusinessItemContainer> subLines = line.SubLines.ToList();
                    // Because the last clause demands no sub lines, the first clause always holds,
                    // so this branch takes lines without sub lines whose UseBaseUn is false or
                    // whose UoM property equals "STU".
                    if ((subLines.Count <= 0 || subLines[0]["ItemType"] != "STU") && (!line["UseBaseUn"] || !(line.Properties.GetValue<string>("UoM") != "STU")) && subLines.Count == 0)
                    {
                        line["MapURL"] = (!itemsSelectionBasedOnBinLocation ? ConnectionExtensions.GetMapURL(conn, (string)doc["CardCode"], (string)line["WarehouseCode"]) : string.Empty);
                        line["IsValuationFromInventory"] = true;
                        // IsValuationFromInventory is set before this call, and the value returned
                        // here replaces the MapURL assigned two lines above.
                        line["MapURL"] = DocUrlAndValuationFromInvetory(line, value.GetValue<String>("WarehouseToCommitFor"));
                    }
                    else if (subLines.Count > 0 && subLines[0]["ItemType"] != "STU")
                    {
                        // Lines with sub lines whose first sub line's ItemType is not "STU" get
                        // the same three steps.
                        line["MapURL"] = (!itemsSelectionBasedOnBinLocation ? ConnectionExtensions.GetMapURL(conn, (string)doc["CardCode"], (string)line["WarehouseCode"]) : string.Empty);
                        line["IsValuationFromInventory"] = true;
                        line["MapURL"] = DocUrlAndValuationFromInvetory(line, value.GetValue<String>("WarehouseToCommitFor"));
                    }
                    else if (line["UseBaseUn"] && (string)line["UoM"] != "STU")
                    {
                        // Reached only when sub lines exist, the first is "STU", and UseBaseUn
                        // with a non-"STU" UoM holds; lines matching no branch keep their MapURL
                        // and valuation flag.
                        line["MapURL"] = (!itemsSelectionBasedOnBinLocation ? ConnectionExtensions.GetMapURL(conn, (string)doc["CardCode"], (string)line["WarehouseCode"]) : string.Empty);
                        line["IsValuationFromInventory"] = true;
                        line["MapURL"] = DocUrlAndValuationFromInvetory(line, value.GetValue<String>("WarehouseToCommitFor"));
                    }
                    // nameof supplies the key "copyPickedItemsFromPickList", defaulting to false
                    // when absent.
                    bool copyPickedItemsFromPickList = value.GetValue(nameof(copyPickedItemsFromPickList), false);
                    bool catchWeight = value.GetValue<bool>("GetCatchWeightForCWitems") || value.GetValue<bool>("CatchWeight");
                    // First throws if the line has no NumPerMsr property; the value divides every
                    // quantity passed on below.
                    double numPerMsr = Convert.ToDouble(line.Properties.First<BusinessProperty>((Func<BusinessProperty, bool>)(k => k.Name.Equals("NumPerMsr"))).Value);
                    // ToList fixes the filtered set before the loop, since the body appends to
                    // line.SubLines. Sub lines qualify when they have their own sub lines or their
                    // UoM is "STU", ignoring case.
                    foreach (SubBusinessItemContainer suItem in line.SubLines.Where<SubBusinessItemContainer>((Func<SubBusinessItemContainer, bool>)(suItem => suItem.SubLines.Count > 0 || suItem["UoM"].ToString().Equals("STU", StringComparison.InvariantCultureIgnoreCase))).ToList())
                    {
                        // Each child adds SelectedQtyCW when that property exists, even if zero,
                        // else QuantityCatchWeight; children with SelectedQtyCW 2.5 and
                        // QuantityCatchWeight 1.5 give 4.0.
                        decimal selectedQtyCw = suItem.SubLines.Sum<SubBusinessItemContainer>((Func<SubBusinessItemContainer, decimal>)(gsbi => ((List<BusinessProperty>)gsbi.Properties).Exists(new Predicate<BusinessProperty>((K) => K.Name.EqualsICIC("SelectedQtyCW"))) ? BusinessItemExtensions.GetValue<Decimal>(gsbi, "SelectedQtyCW", new Decimal()) : gsbi.Properties.GetValue<Decimal>("QuantityCatchWeight")));
                        double QuantityCatchWeight = (double)selectedQtyCw;
                        // Same rule for pieces: SelectedQty when present, else Quantity.
                        decimal selectedQty = suItem.SubLines.Sum<SubBusinessItemContainer>((Func<SubBusinessItemContainer, decimal>)(gsbi => ((List<BusinessProperty>)gsbi.Properties).Exists(new Predicate<BusinessProperty>((K) => K.Name.EqualsICIC("SelectedQty"))) ? BusinessItemExtensions.GetValue<Decimal>(gsbi, "SelectedQty", new Decimal()) : gsbi.Properties.GetValue<Decimal>("Quantity")));
                        double QuantityPices = (double)selectedQty;
                        double quantittyPices = QuantityPices;
                        int CWboxes = 0;
                        string distNumber = suItem["DistNumber"];
                        // With the flag set, 12 pieces and NumPerMsr 6 give pickedQty 12 and add 2
                        // to the line Quantity; without it both stay 0.
                        double pickedQty = copyPickedItemsFromPickList ? QuantityPices : 0.0;
                        line["Quantity"] += copyPickedItemsFromPickList ? QuantityPices / numPerMsr : 0.0;
                        double releasedQty = BusinessItemExtensions.GetValue<Double>(suItem, "RelQtty", 0.0);
                        // A sub line is added only when something was released or picked.
                        if (releasedQty != 0.0 || pickedQty != 0.0)
                        {
                            // Released 10, picked 4, NumPerMsr 2 pass 2 picked, 3 remaining and 5
                            // released.
                            AddSubLine(conn, line, suItem, pickedQty / numPerMsr, Math.Abs(releasedQty - pickedQty) / numPerMsr, releasedQty / numPerMsr, numPerMsr);
                            // The last entry of line.SubLines is the one just appended by
                            // AddSubLine; it is marked preselected with zero catch weight.
                            SubBusinessItemContainer lastSubLine = line.SubLines.LastOrDefault<SubBusinessItemContainer>();
                            lastSubLine["Preselected"] = (object)true;
                            lastSubLine["QuantityCatchWeight"] = (object)0;
                        }
                        if (catchWeight)
                        {
                            dynamic baseEntry = line["BaseDocEntry"];
                            dynamic baseLineNum = line["BaseDocLineNum"];
                            dynamic baseDocType = line["BaseDocumentType"];
                            // The dynamic arguments bind at run time; the result must be a
                            // List<SimpleBusinessItem> for the cast below.
                            dynamic packedBoxes = CatchWeightManager.Manager.GetPickedBoxForSalesOrder(conn, baseEntry, baseLineNum, distNumber);
                            if (packedBoxes != null && packedBoxes.Count > 0)
                            {
                                double d = quantittyPices;
                                // Box quantities are summed, rounded to QtyPrecision away from
                                // zero, then subtracted; at precision 0, 12 pieces with boxes
                                // summing 4.5 become 12 − 5 = 7.
                                quantittyPices = d + Math.Round(((List<SimpleBusinessItem>)packedBoxes).Sum<SimpleBusinessItem>((Func<SimpleBusinessItem, double>)(k => k.Header.GetValue<double>("Quantity"))), CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero) * -1.0;
                                CWboxes = (int)(CWboxes + packedBoxes.Count);
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// Static and independent of the item method; it works only from the license plate and
            /// the packing slip collections.
            /// </summary>
            public static void GatherPackingSlipHeadersData(WMSConnection conn, Documents doc, LicensePlate su, PackingSlip packingSlipData)
            {
                int suDocEntry = su.GetValue<int>("DocEntry");
                string packageType = su.GetValue<string>("PackageType");
                // Returns when PackingSlipHeaders already holds this DocEntry with the same
                // package type, compared with EqualsICIC.
                if (packingSlipData.PackingSlipHeaders.FirstOrDefault<PackingSlipHeader>((Func<PackingSlipHeader, bool>)(h => h.Number == suDocEntry && h.Type.EqualsICIC(packageType))) != null)
                    return;
                IList<BusinessProperty> sdProperties = (IList<BusinessProperty>)null;
                IList<SubBusinessItemContainer> subLines = (IList<SubBusinessItemContainer>)null;
                // The loop stops at whichever of Tag or SDProperties comes first, so only one of
                // them is ever captured.
                foreach (BusinessProperty property in (IEnumerable<BusinessProperty>)su.Properties)
                {
                    if (property.Name.EqualsICIC("Tag") && property.Value != null && property.Value is IList<SubBusinessItemContainer>)
                    {
                        subLines = property.Value as IList<SubBusinessItemContainer>;
                        break;
                    }
                    if (property.Name.EqualsICIC("SDProperties") && property.Value != null)
                    {
                        // The as cast leaves sdProperties null when the value is not a property
                        // list, which skips the user fields.
                        sdProperties = property.Value as IList<BusinessProperty>;
                        break;
                    }
                }
                // The license plate's own header comes first, followed by one per direct child;
                // nested children are not walked here.
                packingSlipData.BaseTable.Add(new PackingSlipHeader()
                {
                    Number = su["DocEntry"],
                    SplDocEntry = packingSlipData.DocEntry,
                    Barcode = BarCodeManager.Manager.GetBarCodeFromString(su["BarCode"]),
                    ParentSubLPNs = su["ParentSubLPNs"],
                    Type = su["PackageType"],
                    Template = su["Template"],
                    StartDate = su["StartDate"],
                    EndDate = su["EndDate"]
                });
                // The cast fails on a null SubLPNs value; an empty sequence adds no child headers.
                LicensePlate[] array = ((IEnumerable<LicensePlate>)su["SubLPNs"]).ToArray<LicensePlate>();
                for (int index = 0; index < array.Length; ++index)
                    packingSlipData.BaseTable.Add(new PackingSlipHeader()
                    {
                        Number = array[index]["DocEntry"],
                        Barcode = BarCodeManager.Manager.GetBarCodeFromString(array[index]["BarCode"]),
                        SplDocEntry = packingSlipData.DocEntry,
                        ParentSubLPNs = array[index]["ParentSubLPNs"],
                        Type = array[index]["PackageType"],
                        Template = array[index]["Template"],
                        StartDate = array[index]["StartDate"],
                        EndDate = array[index]["EndDate"]
                    });
                if (sdProperties != null)
                {
                    // First throws if no SDUserFields property exists among the SD properties.
                    foreach (SubBusinessItemContainer subBusinessItemContainer in ((IEnumerable<BusinessProperty>)sdProperties).Where<BusinessProperty>((Func<BusinessProperty, bool>)(k => k.Name.EqualsICIC("SDUserFields"))).ToArray<BusinessProperty>().First<BusinessProperty>().Value)
                    {
                        SubBusinessItemContainer sditem = subBusinessItemContainer;
                        // The check keys on SUDocEntry alone, so once one entry is stored for this
                        // license plate, later items are not added.
                        if (packingSlipData.UserFields.FirstOrDefault<PackingSlipHeaderUserField>((Func<PackingSlipHeaderUserField, bool>)(k => k.SUDocEntry == suDocEntry)) == null)
                            packingSlipData.UserFields.Add(new PackingSlipHeaderUserField()
                            {
                                SUDocEntry = suDocEntry,
                                Template = sditem["Template"],
                                ParentSubLPNs = sditem["ParentSubLPNs"],
                                Value = sditem["Value"],
                                Label = sditem["Label"],
                                Name = sditem["Name"]
                            });
                    }
                }
            }
        }
    }
}
