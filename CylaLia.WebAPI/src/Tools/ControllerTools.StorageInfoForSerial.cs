/*
 * Turns the serial sub-lines of one inventory transfer line into a "StorageInfo" sub-item that
 * holds one property container per serial. The binEnabled flag chooses both the filter and the bin
 * handling. Without bins, sub-lines carrying SerialNumber are copied with no bin. With bins,
 * sub-lines carrying ManBtchNum are copied and each one is matched to the first fitting entry of
 * the line's BinAllocations. Both paths write the same property names, so callers read one shape
 * either way.
 */
using CylaLia.Connection;
using CylaLia.WMS;
using CylaLia.WMS.API;
using BusinessItem = CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class InventoryTransfer
        {
            /// <summary>
            /// The container is returned even when no sub-line passes the filter, and its
            /// Properties are then empty. Sub-lines with a null or empty DistNumber are skipped in
            /// both branches.
            /// </summary>
            public BusinessItem.SubBusinessItem AddStorageInfoForSerial(WMSConnection conn, BusinessItem.SubBusinessItemContainer line, bool binEnabled, bool includeOutFromSU = false)
            {
                BusinessItem.SubBusinessItem SerialInfo = new BusinessItem.SubBusinessItem { Id = "StorageInfo" };
                if (!binEnabled)
                {
                    var serials = line.SubLines.Where(x => !string.IsNullOrEmpty(x.DistNumber) && x.Exists("SerialNumber")).ToList();
                    foreach (var serial in serials)
                    {
                        var serialModel = new BusinessItem.SubBusinessItemContainer();
                        // When both values exist, SerialNumber wins over DistNumber, so the entry
                        // written as DistNumber may really hold the serial number.
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "DistNumber", Value = serial.Properties.Exists(x => x.Name == "SerialNumber") ? serial["SerialNumber"] : serial["DistNumber"] });
                        // A selected quantity overrides the full quantity. With SelectedQty 1 and
                        // Quantity 3, both DisplayQty and Quantity become 1.
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "DisplayQty", Value = serial.Properties.Exists(x => x.Name == "SelectedQty") ? serial["SelectedQty"] : serial["Quantity"] });
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "Quantity", Value = serial.Properties.Exists(x => x.Name == "SelectedQty") ? serial["SelectedQty"] : serial["Quantity"] });
                        // QuantityBaseUnits is added only when the source sub-line has it, so
                        // readers cannot assume this key is present.
                        if (serial.Properties.Exists(x => x.Name == "QuantityBaseUnits"))
                            serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "QuantityBaseUnits", Value = serial.Properties.Exists(x => x.Name == "QuantityBaseUnits") ? serial["QuantityBaseUnits"] : 0 });
                        // A BinAbsEntry of -1 together with an empty Location marks a serial that
                        // has no bin.
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "BinAbsEntry", Value = -1 });



                        // SerialAbsEntry falls back to -1 when the sub-line carries no AbsEntry.
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "SerialAbsEntry", Value = serial.Properties.Exists(x => x.Name == "AbsEntry") ? serial["AbsEntry"] : -1 });
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "Location", Value = string.Empty });
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "LineId", Value = serial["LineId"] });
                        serialModel.UserFields.AddRange(serial.UserFields);
                        SerialInfo.Properties.Add(serialModel);
                    }
                }
                else
                {
                    var serials = line.SubLines.Where(x => !string.IsNullOrEmpty(x.DistNumber) && x.Exists("ManBtchNum")).ToList();
                    foreach (var serial in serials)
                    {
                        var serialModel = new BusinessItem.SubBusinessItemContainer
                        {
                            Properties = { new BusinessItem.BusinessProperty { Name = "DistNumber", Value = serial.Exists("SerialNumber") ? serial["SerialNumber"] : serial["DistNumber"] },
                                new BusinessItem.BusinessProperty { Name = "DisplayQty", Value = serial.Exists("SelectedQty")? serial["SelectedQty"] :serial["Quantity"]},
                                new BusinessItem.BusinessProperty { Name = "Quantity", Value =serial.Exists("SelectedQty")? serial["SelectedQty"] : serial["Quantity"]} }
                        };
                        if (serial.Exists("QuantityBaseUnits"))
                            serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "QuantityBaseUnits", Value = serial.Exists("QuantityBaseUnits") ? serial["QuantityBaseUnits"] : 0 });
                        // These defaults are added before the bin lookup so the assignments below
                        // have named entries to overwrite. If no bin fits, the values stay -1 and
                        // empty.
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "BinAbsEntry", Value = -1 });
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "SerialAbsEntry", Value = serial.Exists("AbsEntry") ? serial["AbsEntry"] : -1 });
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "Location", Value = string.Empty });
                        // Takes the first allocation that has a bin, whose AllowNegativeQty is
                        // "tNO", and whose Quantity is at least the serial's Quantity (not
                        // SelectedQty). For example, with allocations of 0 in bin 5 and 2 in bin
                        // 7, a serial Quantity of 1 picks bin 7.
                        var storageLocation = line.BinAllocations.Where(x => (x["BinAbsEntry"] != null) && (string)x["AllowNegativeQty"] == "tNO").FirstOrDefault(x => (x["Quantity"] != null) && (decimal)x["Quantity"] >= serial["Quantity"]);
                        if (storageLocation != null)
                        {
                            serialModel.Properties["BinAbsEntry"] = storageLocation["BinAbsEntry"];
                            serialModel.Properties["Location"] = storageLocation["BinCode"];
                        }
                        // LineId ties the entry back to its source sub-line, and user fields are
                        // carried over as they are.
                        serialModel.Properties.Add(new BusinessItem.BusinessProperty { Name = "LineId", Value = serial["LineId"] });
                        serialModel.UserFields.AddRange(serial.UserFields);
                        SerialInfo.Properties.Add(serialModel);
                    }
                }
                return SerialInfo;
            }
        }
    }
}
