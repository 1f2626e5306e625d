/*
 * Rebuilds and totals storage-unit contents inside business items, and writes storage units as
 * packages onto SAP Business One documents. The static helpers walk license plates through
 * IterateActionOverItemsLicencePlates with a callback that returns false. Depending on the helper,
 * the callback rewrites bin allocations, sums sub-line quantities or runs a caller-supplied
 * action. The pick-and-pack update methods pass straight through to PickAndPack.Manager.
 * AddPackagingSlipSU works in two passes over the plates: the first adds one package per storage
 * unit, and the second finds each package again by number and type to fill in its items.
 */
using System;
using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Linq;
using CylaLia.WMS.API.Tools;
using CylaLia.Connection;
using SAPbobsCOM;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.SU;
using CylaLia.BaseLayer;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public static Dictionary<string, int> RebuildSUBins(BusinessItem parent, BusinessItem bi, List<LicensePlate> lpls)
        {
            var result = new Dictionary<string, int>();

            // Every allocation built below takes this single bin, whatever bin the sub-line came
            // from.
            var binAbs = bi["BinAbs"];

            IterateActionOverItemsLicencePlates(bi, lpls,
                stu =>
                {
                    stu.Childs[0].Properties.ToList().ForEach(item =>
                    {
                        // Existing allocations are dropped first, so the lookup below only finds
                        // entries added earlier in this same loop. If two sub-lines share a
                        // LineId, the first one wins. For example, LineId 0 with quantity 5 and
                        // then LineId 0 with quantity 3 gives one allocation of 5.
                        item.BinAllocations.Clear();
                        item.SubLines.ForEach(k =>
                        {
                            var binAllocation = item.BinAllocations.FirstOrDefault(b => b["LineId"] == k["LineId"]);
                            // BinAlloction is not exists in PPDocument childrens
                            if (binAllocation == null)
                            {
                                binAllocation = new SubBusinessItemContainer();
                                binAllocation["LineId"] = k["LineId"];
                                binAllocation["BinAbsEntry"] = binAbs;
                                binAllocation["Quantity"] = k["Quantity"];
                                // The base-unit quantity is copied from the same sub-line
                                // quantity, with no unit conversion.
                                binAllocation["QuantityBaseUnits"] = k["Quantity"];
                                item.BinAllocations.Add(binAllocation);
                                // BinAlloction item has the same LineId like SubBin LineId 
                            }
                        });
                    });
                    return false;
                }).ToList();

            return result;
        }

        public static Dictionary<string, int> SumSublistSU(BusinessItem parent, BusinessItem bi, List<LicensePlate> lpls)
        {
            var result = new Dictionary<string, int>();

            var binAbs = bi["BinAbs"];

            IterateActionOverItemsLicencePlates(bi, lpls,
                stu =>
                {
                    // Lines without an ItemType count as empty, so they are summed too; only lines
                    // typed SU (in any case) keep their own quantity.
                    stu.Childs[0].Properties.ToList().Where(k => !k.GetValue<string>("ItemType", string.Empty).EqualsICIC("SU")).ToList().ForEach(item =>
                    {
                        // A line's quantity becomes the total of its sub-lines, for example 2 and
                        // 3.5 give 5.5.
                        item["Quantity"] = item.SubLines.Sum(k => (double)k["Quantity"]);
                    });
                    return false;
                }).ToList();

            return result;
        }

        public static Dictionary<string, int> ExecuteFunctionOverSUs(BusinessItem parent, BusinessItem bi, List<LicensePlate> lpls,Action<LicensePlate> sumFunction)
        {
            var result = new Dictionary<string, int>();

            var binAbs = bi["BinAbs"];

            IterateActionOverItemsLicencePlates(bi, lpls,
                stu =>
                {
                    // The action runs once for each plate the iterator visits.
                    sumFunction(stu);
                    return false;
                }).ToList();

            return result;
        }

        public void PickAndpackUpdateBaseDocument(WMSConnection conn, SubBusinessItemContainers listItemBatchAndSerial)
        {
            PickAndPack.Manager.UpdateBaseDocument(conn, listItemBatchAndSerial);
        }


        public void PickAndpackUpdateBaseStockTransferDocument(WMSConnection conn, SubBusinessItemContainers listItemBatchAndSerial)
        {
            PickAndPack.Manager.UpdateBaseStockTransferDocument(conn, listItemBatchAndSerial);
        }

        public void PickAndpackUpdateBaseProductionOrder(WMSConnection conn, SubBusinessItemContainers listItemBatchAndSerial)
        {
            PickAndPack.Manager.UpdateBaseProductionOrder(conn, listItemBatchAndSerial);
        }

        public static void EditSUDisplayQtyInDocumentLines(BusinessItem value, string suCode, string displayQty)
        {

            // The match is case-sensitive after trimming, and only the first matching line is
            // changed; if nothing matches, the call does nothing.
            var doclineTojoin = value.Childs[0].Properties.FirstOrDefault(p => p.Properties["ItemCode"].ToString().Trim() == suCode);
            if (doclineTojoin != null) doclineTojoin["DIsplayQty"] = displayQty;
        }

        public void AddPackagingSlipSUS(WMSConnection conn, Documents doc, List<LicensePlate> lpls)
        {
            if (!lpls.Any()) return;
            lpls.ForEach(su =>
            {
                AddPackagingSlipSU(conn, doc, su);
            });

        }

        /// <summary>
        /// The plate is wrapped in a fresh business item so the iterator walks just this storage
        /// unit and its nested plates.
        /// </summary>
        private void AddPackagingSlipSU(WMSConnection conn, Documents doc, LicensePlate su)
        {
            var bi = new BusinessItem();
            bi.LicensePlates.Add(su);
            List<LicensePlate> lpls = null;
            var packageType = "SU";
            IterateActionOverItemsLicencePlates(bi, lpls,
                stu =>
                {
                    var suCode = stu.GetValue<string>("SUCode");
                    var suEntry = conn.GetSUDocEntry(suCode);

                    // If the current package line already holds a number, a new line is opened so
                    // that package is not overwritten.
                    if (doc.Packages.Number > 0)
                    {
                        doc.Packages.Add();
                    }

                    doc.Packages.Number = suEntry;
                    doc.Packages.Type = packageType;

                    // After the number is assigned, an empty line is appended, leaving the line
                    // ready for the next storage unit.
                    if (doc.Packages.Number > 0)
                    {
                        doc.Packages.Add();
                    }

                    return false;
                }).ToList();

            IterateActionOverItemsLicencePlates(bi, lpls,
               stu =>
               {
                   var suCode = stu.GetValue<string>("SUCode");
                   var suEntry = conn.GetSUDocEntry(suCode);
                   bool found = false;
                   int i = -1;
                   do
                   {
                       doc.Packages.SetCurrentLine(++i);
                       found = doc.Packages.Number == suEntry && doc.Packages.Type.EqualsICIC(packageType);
                   }
                   while (!found);

                   // Only lines typed IT are packed. Lines with the same item code are merged, so
                   // item A with quantities 2 and 3 becomes one package item of 5.
                   var bis = stu.Childs[0].Properties.Where(k => k["ItemType"] == "IT").ToList().GroupBy(gr => gr.GetValue<String>("ItemCode")).ToList();
                   bis.ForEach(item =>
                   {
                       doc.Packages.Items.ItemCode = item.FirstOrDefault().GetValue<string>("ItemCode");
                       doc.Packages.Items.Quantity = item.Sum(gsbi => (double)gsbi["Quantity"]);
                       // A package item is committed only when it has an item code.
                       if (!string.IsNullOrEmpty(doc.Packages.Items.ItemCode)) doc.Packages.Items.Add();
                   });



                   return false;
               }).ToList();

            // Once the items are filled in, a new package line is appended if the current line
            // holds a number.
            if (doc.Packages.Number > 0) doc.Packages.Add();
        }
    }
}
