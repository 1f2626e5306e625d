/*
 * Accumulates picked quantities on a receipt line. AddItemToLine records each batch pick as a
 * subline keyed by DistNumber, with optional bin allocations tied to it by LineId.
 * UpdateLineQuantity adds to the line's running total and marks the line complete.
 * UndoLastAddedBatch removes the newest subline together with its allocations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.Base.Extensions.ConnectionExtensions;
using static CylaLia.Base.Extensions.Warehouse.WarehouseExtensions;
using CylaLia.Tools.WMSConfiguration;
using NLog;
using System.Collections.Concurrent;
using System.Net.Http;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Model.BO;
using static CylaLia.Base.Extensions.StringExtensions;
using CylaLia.Base.CustomQuery;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class PFPickReceipt
        {
            public void AddItemToLine(WMSConnection connection, BusinessItem value, SubBusinessItemContainer line, double pickedQuantity, out int subLineId)
            {
                string distNumber = value.GetValue<string>("DistNumber");
                // Batches are matched case-insensitively, so picking the same DistNumber again
                // adds to its existing subline instead of creating a new one.
                var sl = line.SubLines.FirstOrDefault(p => p.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));
                if (sl == null)
                {
                    //new line
                    subLineId = line.SubLines.Count;
                    sl = new SubBusinessItemContainer();
                    sl["Quantity"] = pickedQuantity;
                    sl["DistNumber"] = distNumber;
                    sl["LineId"] = subLineId;

                    // UserFields come from the item of the first pick only; later picks of the
                    // same batch keep them.
                    sl.UserFields = value.UserFields;

                    line.SubLines.Add(sl);
                }
                else
                {
                    subLineId = sl.GetValue<int>("LineId");

                    sl["Quantity"] += pickedQuantity;
                }

                if (value.GetValue<bool>("ShowBinSelection", false))
                {
                    int binRef = subLineId;
                    var binAbsEntry = connection.BinAbsEntry(value.GetValue<string>("BinCode"));
                    // An allocation is keyed by both bin and subline id. For example, batch B1
                    // picked 3 and then 2 from one bin yields a single allocation of 5, while
                    // batch B2 from that same bin adds a second allocation.
                    var bin = line.BinAllocations.FirstOrDefault(b => b.GetValue<int>("BinAbsEntry") == binAbsEntry && b.GetValue<int>("LineId") == binRef);
                    if (bin == null)
                    {
                        bin = new SubBusinessItemContainer();
                        bin["BinAbsEntry"] = binAbsEntry;
                        bin["Quantity"] = pickedQuantity;
                        bin["LineId"] = subLineId;

                        line.BinAllocations.Add(bin);
                    }
                    else
                    {
                        bin["Quantity"] += pickedQuantity;
                    }
                }
            }

            public void UpdateLineQuantity(SubBusinessItemContainer line, double pickedQuantity)
            {
                var newQuantity = line.GetValue<double>("Quantity");
                newQuantity += pickedQuantity;

                line["Quantity"] = newQuantity;
                // Completed is set once the running total reaches OpenQuantity and is never
                // cleared here. DisplayQty reads picked/open, e.g. 4 of 10 gives "4/10" in the SAP
                // quantity format.
                if (newQuantity >= line.GetValue<double>("OpenQuantity"))
                    line["Completed"] = "1";
                line["DisplayQty"] = $"{newQuantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/" +
                    $"{line.GetValue<double>("OpenQuantity").ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";

            }
            /// <summary>
            /// Removes the most recently added subline and its bin allocations, and returns
            /// that subline's whole quantity. If the batch was picked several times, all of those
            /// picks are undone together.
            /// </summary>
            public void UndoLastAddedBatch(WMSConnection connection, BusinessItem value, SubBusinessItemContainer line, out double lastPickedQuantity)
            {
                // This reads "BinEnabled" as well as the "ShowBinSelection" key that AddItemToLine
                // checks.
                bool showBinSelectionEnabled = value.GetValue<bool>("BinEnabled", false) || value.GetValue<bool>("ShowBinSelection", false);
                // A translated error is thrown when there is no subline to remove, or when bins
                // are in use but no allocation exists.
                if (line.SubLines.Count == 0 || (showBinSelectionEnabled && line.BinAllocations.Count == 0)) throw new Exception(connection.Translator().Translate("Can not undo pick"));
                var lastLine = line.SubLines.Last();
                // This is the subline's total, not only its latest pick, and the line's own
                // Quantity is not changed here.
                lastPickedQuantity = lastLine.GetValue<double>("Quantity");

                if (showBinSelectionEnabled)
                {
                    int lineId = lastLine["LineId"];
                    // ToList collects the matches first, so they can be removed from
                    // BinAllocations without changing the collection while it is being enumerated.
                    var bins = line.BinAllocations.Where(prp => prp.Properties["LineId"] == lineId).ToList();
                    foreach (var bin in bins)
                        line.BinAllocations.Remove(bin);
                }

                line.SubLines.Remove(lastLine);
            }

        }

    }
}
