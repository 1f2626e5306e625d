/*
 * Prepares SAP Business One documents for WMS handling and keeps per-session copies of them in a
 * shared cache. ConvertToWMSDocument copies source fields such as series, unit, quantity and
 * shipping type into the WMS-side fields of every child and subline, resolving base units from an
 * item-unit query. ConvertLineQuantitiesToDocumentUoM rescales a line's base-unit quantities to
 * the unit of the matching document line. The cache methods key entries first by document number
 * joined with the numeric document type, then by the user's session id. They store and return
 * clones, and reads strip top-level properties whose names start with "u_ct_".
 */
using SAPbobsCOM;
using System;
using System.Linq;
using System.Collections.Concurrent;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Collections.Generic;
using Environment = CylaLia.Base.System.Environment;
using CylaLia.WMS.API.Tools;
using Enumerable = CylaLia.Base.Extensions.Enumerable;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Tools.WMSConfiguration;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        public BusinessItem ConvertToWMSDocument(BusinessItem value, Connection conn, BPLDocumentType documentType)
        {
            // On HANA the unit query is narrowed to units of type "B"; other servers use the
            // unfiltered query.
            var itemInUoMQuery = new ItemInUoMFromLinesQuery();
            if (conn.BaseConnection.ServerType == BoDataServerTypes.dst_HANADB)
                itemInUoMQuery = new ItemInUoMFromLinesQuery() { OptionalWhereClause = "Up.\"UomType\" = 'B'" };
            // Both queries run once, before the loops; the result may be null, which the lookups
            // below allow for.
            var itemInUoM = ServicesManager.ProcessorService.Query(itemInUoMQuery);
            var uomConversion = ServicesManager.ProcessorService.Query(new UoMConvertionsQuery());
            value.Childs.ForEach(delegate (SubBusinessItem k)
            {
                k.Properties["SelectedSeries"] = k.Properties["Series"];

                k.Properties["UoM"] = k.Properties["UoMEntry"];
                k.Properties["BaseQty"] = k.Properties["Qty"];
                k.Properties["SelectedQty"] = k.Properties["Qty"];
                // Inventory counting lines start with nothing selected or counted, overriding the
                // copy of Qty made just above.
                if (k.Name == "InventoryCountings")
                {
                    k.Properties["SelectedQty"] = 0;
                    k.Properties["CountedQty"] = 0;
                }

                k.Properties["U_CT_WMS_SHTL"] = k.Properties["USShippingType"];
                k.SubLines.ForEach(delegate (SubBusinessItemContainer subline)
                {

                    subline.Properties["SelectedSeries"] = subline.Properties["Series"];

                    subline["UoM"] = subline["UoMEntry"];
                    subline["BaseQty"] = subline["Qty"];
                    subline["SelectedQty"] = subline["Qty"];
                    if (k.Name == "InventoryCountings")
                    {
                        // Counting sublines always use a unit factor of 1, so their quantities are
                        // not rescaled.
                        subline["NumPerMsr"] = 1.0;
                        subline["SelectedQty"] = 0;
                        subline["CountedQty"] = 0;
                    }

                    subline["U_CT_WMS_SHTL"] = subline["USShippingType"];

                    // A base-unit subline takes the item's unit of type "B" from the query result.
                    if (subline.GetValue<string>("UoM").EqualsIC("baseUnit"))
                    {
                        // "I" marks a unit resolved from the item's base unit, and "A" marks the
                        // other cases.
                        subline["UoMType"] = "I";
                        subline["UoM"] = itemInUoM?.Where(u =>
                            u.ItemCode.EqualsIC(subline.GetValue<string>("ItemCode")) &&
                            u.UoMType == "B").Select(u => u.UoMId).FirstOrDefault();
                    }
                    else
                    {
                        subline["UoMType"] = "A";
                    }

                    // Runs when UoMEntry was empty or the base-unit lookup found no match, for
                    // example an item with no type "B" row; it retries the same lookup but marks
                    // the unit as "A".
                    if (subline["UoM"] == null || subline["UoM"] == DBNull.Value)
                    {
                        if (itemInUoM != null)
                        {
                            subline["UoM"] = itemInUoM.Where(u =>
                                u.ItemCode.EqualsIC(subline.GetValue<string>("ItemCode")) &&
                                u.UoMType == "B").Select(u => u.UoMId).FirstOrDefault();
                            subline["UoMType"] = "A";
                        }
                    }

                    // For inventory transfers, a "WMSC" subline loses its BaseDocEntry property
                    // when that property exists and is not null.
                    if (value.Name.EqualsIC("InventoryTransfers") && subline.GetValue<string>("DocLineType") == "WMSC" &&
                        subline.Properties.Exists((BusinessProperty p) => p.Name.EqualsIC("BaseDocEntry") && subline["BaseDocEntry"] != null))
                        subline.Properties.Remove(subline.Properties.Where(p => p.Name.EqualsIC("BaseDocEntry")).First());

                });
            });
            return value;
        }
        /// <summary>
        /// Delegates with BPLDocumentType.Unknown and returns the same instance, which was changed
        /// in place.
        /// </summary>
        BusinessItem ConvertToWMSDocument(BusinessItem value, Connection conn)
        {
            ConvertToWMSDocument(value, conn, BPLDocumentType.Unknown);
            return value;
        }

        private static void SynchronizeLineWithDocument(BusinessItem value, SubBusinessItemContainer k)
        {
            // Passes the line's WMSLineNum and ItemCode on to the synchronisation routine.
            SynchronizeSUExistingItemWithNewAdded(value, k["WMSLineNum"], k["ItemCode"]);
        }

        /// <summary>
        /// InvUoM is set before any early return, so it is present even when no document line
        /// matches.
        /// </summary>
        private static void ConvertLineQuantitiesToDocumentUoM(BusinessItem value, Connection conn, SubBusinessItemContainer line)
        {
            string itemCode = line.GetValue<string>("ItemCode");
            string uom = line.GetValue<string>("UoM");
            int WMSLineNum = line.GetValue<int>("WMSLineNum");
            line["InvUoM"] = ItemsExtensions.GetInventoryUoM(conn, itemCode);

            // Only the first child's lines are searched, so the document must have at least one
            // child.
            var documentLines = value.Childs[0].Properties;
            // Matching falls back in order: WMSLineNum and ItemCode, then ItemCode and UoM, then
            // ItemCode alone.
            SubBusinessItemContainer documentLine = documentLines.FirstOrDefault(k =>
                k["WMSLineNum"] == WMSLineNum && k.GetValue<string>("ItemCode").EqualsICIC(itemCode));
            if (documentLine == null)
                documentLine = documentLines.FirstOrDefault(k =>
                    k.GetValue<string>("ItemCode").EqualsICIC(itemCode) && k.GetValue<string>("UoM").EqualsICIC(uom));
            if (documentLine == null)
                documentLine = documentLines.FirstOrDefault(k => k.GetValue<string>("ItemCode").EqualsICIC(itemCode));
            if (documentLine == null)
                return;

            double numPerMsr = documentLine.GetValue<double>("NumPerMsr", 1d);
            // A zero factor would divide by zero, so the line keeps its base-unit quantities.
            if (numPerMsr == 0d)
                return;

            int precision = FormattingSapSettings.Manager.QtyPrecision;
            line["UoM"] = documentLine["UoM"];
            line["QuantityBaseUnits"] = line["Quantity"];
            // Example: Quantity 24 with NumPerMsr 12 and precision 2 gives QuantityBaseUnits 24
            // and Quantity 2.00.
            line["Quantity"] = Math.Round(line["Quantity"] / numPerMsr, precision);
            // A missing SelectedQty is seeded from the base quantity first, so it is divided by
            // the same factor.
            if (!line.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")))
                line["SelectedQty"] = line["QuantityBaseUnits"];
            line["SelectedQty"] = Math.Round(line["SelectedQty"] / numPerMsr, precision);
            line["NumPerMsr"] = numPerMsr;

            line.SubLines.ForEach(delegate (SubBusinessItemContainer sub)
            {
                sub["QuantityBaseUnits"] = sub["Quantity"];
                sub["Quantity"] = Math.Round(sub["Quantity"] / numPerMsr, precision);
                if (!sub.Properties.Exists(k => k.Name.EqualsICIC("SelectedQty")))
                    sub["SelectedQty"] = sub["QuantityBaseUnits"];
                sub["SelectedQty"] = Math.Round(sub["SelectedQty"] / numPerMsr, precision);

                // The bin allocation with the same LineId as the subline is scaled by the same
                // factor.
                SubBusinessItemContainer binAllocation = line.BinAllocations.FirstOrDefault(k => k.GetValue<int>("LineId") == sub.GetValue<int>("LineId"));
                if (binAllocation != null)
                    binAllocation["Quantity"] = Math.Round(binAllocation["Quantity"] / numPerMsr, precision);
            });
        }

        public void SetBusinessDocumentInCache(string DocumentNumber, BPLDocumentType DocumentType,
            BusinessItem document, Base.Host.User user)
        {
            // Example: document "1005" with type value 3 gives the key "10053". GetOrAdd creates
            // the per-session map on first use.
            var documentData = DocumentsDataStorage.DocumentsData.GetOrAdd($"{DocumentNumber}{(int)DocumentType}", s => new ConcurrentDictionary<string, BusinessItem>());

            // Stores the result of Clone and replaces any earlier entry for the same session.
            documentData[user.SessionId.ToString()] = (BusinessItem)document.Clone();
        }
        public BusinessItem GetBusinessDocumentFromCache(string DocumentNumber, BPLDocumentType DocumentType, Base.Host.User user)
        {
            if (DocumentsDataStorage.DocumentsData.TryGetValue($"{DocumentNumber}{(int)DocumentType}", out var result)
                && result.TryGetValue(user.SessionId.ToString(), out BusinessItem document))
            {
                // Properties are removed from a clone, not from the cached entry.
                document = (BusinessItem)document.Clone();
                // Names are gathered first and removed in a second loop, so the collection is not
                // changed while it is being enumerated.
                List<string> tmpKeysToRemove = new List<string>();
                foreach (var prop in document.Properties)
                {
                    // Lower-casing makes the prefix test case-insensitive, so "U_CT_WMS_SHTL" from
                    // the conversion is removed.
                    if (prop.Name.ToLower().StartsWith("u_ct_"))
                    {
                        tmpKeysToRemove.Add(prop.Name);
                    }
                }
                foreach (var key in tmpKeysToRemove)
                    document.Properties.Remove(key);
                return document;
            }

            // Returned when there is no entry for the document or for this session.
            return null;
        }

        public void RemoveBusinessDocumentFromCache(string DocumentNumber, BPLDocumentType DocumentType, Base.Host.User user)
        {
            // Only this session's entry is removed; the per-document map stays even when empty,
            // and missing keys do nothing.
            if (DocumentsDataStorage.DocumentsData.TryGetValue($"{DocumentNumber}{(int)DocumentType}", out var result)
                && result.TryRemove(user.SessionId.ToString(), out _))
            {
            }
        }
    }
}
