/*
 * Reads and writes a document's storage-unit area and its default warehouse and bin.
 * GetCurrentSU_To_Info and GetCurrentSU_From_Info read the area code from the header, can swap it
 * for the master licence plate through DocumentsTools, and return that plate's destination or
 * source location. SelectOrAddEmptyItemFromSU returns the plate line for an item, adding an empty
 * one if there is none. The default warehouse and bin are kept in the user fields CTSPWhsCode,
 * CTSPBinAbsEntry and CTSPBinCode, which the GetDefault methods read back. The Set methods fill
 * those fields from a loaded list, a scan or a source item, resolving bins and warehouses through
 * the WMSConnection, and copy the display text into AreaInfoWhs and AreaInfo.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CylaLia.WebAPI.Tools
{
    public class SUAreaTools
    {
        /// <summary>The root unit of suCode among the document's licence plates (the caller names its tools type).</summary>
        public static LicensePlate FindLicencePlateRoot(Type tools, BusinessItem value, string suCode) => DocumentsTools.FindLicencePlateRoot(value, suCode);


        /// <summary>
        /// Returns the destination location (ToBinAbs, ToWhsCode) of the active area plate. The
        /// result stays empty when the area flags are off or no plate matches, and BinAbs is -1 and
        /// WhsCode empty when the plate lacks those fields.
        /// </summary>
        public static SUAreaInfo GetCurrentSU_To_Info(BusinessItem value, bool useParent = true)
        {
            SUAreaInfo result = new SUAreaInfo();
            // Each flag counts as false when its header field is absent, so a header missing
            // either field skips the lookup entirely.
            var UseArea = value.Header.Exists(k => k.Name.EqualsICIC("EnableArea")) ? value["EnableArea"] : false;
            var EnableAreaCode = value.Header.Exists(k => k.Name.EqualsICIC("UseArea")) ? value["UseArea"] : false;
            if (UseArea && EnableAreaCode)
            {
                result.SUCode = value.Header.GetValue<string>("EnableAreaCode");
                if (useParent)
                {
                    // With useParent the header code is replaced by the master plate's SUCode, so
                    // the location comes from the top plate; this assumes a master plate is
                    // returned.
                    var masterSU = DocumentsTools.GetMasterLicensePlate(value.LicensePlates, result.SUCode.Trim());
                    result.SUCode = masterSU["SUCode"].ToString().Trim();
                }
                var licensePlate = DocumentsTools.FindLicencePlate(value, result.SUCode);

                if (licensePlate != null)
                {
                    result.BinAbs = licensePlate.GetValue<int>("ToBinAbs", -1);
                    result.WhsCode = licensePlate.GetValue<string>("ToWhsCode", string.Empty);
                    // IsNewSU reflects only whether a NewSU field exists on the plate, not its
                    // value.
                    result.IsNewSU = licensePlate.Header.Exists(k => k.Name.EqualsICIC("NewSU"));

                }

            }
            return result;
        }

        /// <summary>
        /// Same steps as GetCurrentSU_To_Info, but returns the source location from the plate's
        /// BinAbs and WhsCode fields.
        /// </summary>
        public static SUAreaInfo GetCurrentSU_From_Info(BusinessItem value, bool useParent = true)
        {
            SUAreaInfo result = new SUAreaInfo();
            var UseArea = value.Header.Exists(k => k.Name.EqualsICIC("EnableArea")) ? value["EnableArea"] : false;
            var EnableAreaCode = value.Header.Exists(k => k.Name.EqualsICIC("UseArea")) ? value["UseArea"] : false;
            if (UseArea && EnableAreaCode)
            {
                result.SUCode = value.Header.GetValue<string>("EnableAreaCode");
                if (useParent)
                {
                    var masterSU = DocumentsTools.GetMasterLicensePlate(value.LicensePlates, result.SUCode.Trim());
                    result.SUCode = masterSU["SUCode"].ToString().Trim();
                }
                var licensePlate = DocumentsTools.FindLicencePlate(value, result.SUCode);

                if (licensePlate != null)
                {
                    result.BinAbs = licensePlate.GetValue<int>("BinAbs", -1);
                    result.WhsCode = licensePlate.GetValue<string>("WhsCode", string.Empty);
                    result.IsNewSU = licensePlate.Header.Exists(k => k.Name.EqualsICIC("NewSU"));

                }

            }
            return result;
        }

        /// <summary>
        /// Returns the line to work on for an item: the matching line inside the plate when one
        /// exists, a newly appended empty copy when the plate has no such line, or itm unchanged
        /// when no plate code or plate is found.
        /// </summary>
        public static SubBusinessItemContainer SelectOrAddEmptyItemFromSU(BusinessItem to, BusinessItem from, SubBusinessItemContainer itm, string SUCodeFromItem = "")
        {
            // An explicit code wins; otherwise the code comes from the header SUCode of from,
            // which must then be non-null.
            if (string.IsNullOrEmpty(SUCodeFromItem))
                if (from.Header.Exists(k => k.Name.EqualsICIC("SUCode")) && !string.IsNullOrEmpty(from.Header["SUCode"]))
                {
                    SUCodeFromItem = from.Header["SUCode"];
                }

            if (!string.IsNullOrEmpty(SUCodeFromItem))
            {
                var masterSU = DocumentsTools.FindLicencePlate(to, SUCodeFromItem);
                if (masterSU != null)
                {
                    // Values from from take precedence, falling back to itm when from is null or
                    // its field is null.
                    string itemCode = (from != null ? from["ItemCode"] : null) ?? itm["ItemCode"];
                    long wmslinenum = (from != null ? from["WMSLineNum"] : null) ?? itm["WMSLineNum"];
                    // Matches on WMSLineNum and on ItemCode ignoring case, looking only in the
                    // plate's first child collection, which must exist.
                    var lineInMasterSU = masterSU.Childs[0].Properties
                        .Where(k => k.GetValue<int>("WMSLineNum") == wmslinenum && k.GetValue<string>("ItemCode").EqualsICIC(itemCode)).FirstOrDefault();

                    if (lineInMasterSU != null)
                    {
                        // The returned line is the plate's own entry, so the caller's later edits
                        // change the plate directly.
                        itm = lineInMasterSU;
                        itm["ItemFromSU"] = true;



                        // Add if not existis
                        if (!itm.Properties.Exists(k => k.Name.EqualsICIC("WhsCode")))
                            itm["WhsCode"] = masterSU.GetValue<string>("WhsCode", string.Empty);
                        // A line with no OpenQuantity gets both OpenQuantity and QuantityBaseUnits
                        // reset to 0.
                        if (!itm.Properties.Exists(k => k.Name.EqualsICIC("OpenQuantity")))
                        {
                            itm["OpenQuantity"] = 0;
                            itm["QuantityBaseUnits"] = 0;
                        }

                    }
                    else
                    {
                        // Cloning keeps the caller's line unchanged; the copy gets zero quantities
                        // and no allocations, sub lines or batches, so the plate gains an empty
                        // line for this item.
                        itm = (SubBusinessItemContainer)itm.Clone();
                        itm["ItemType"] = "IT";
                        itm["Quantity"] = 0d;
                        itm["QuantityBaseUnits"] = 0d;
                        itm.BinAllocations.Clear();
                        itm.SubLines.Clear();
                        itm.BatchNumbers.Clear();



                        masterSU.Childs[0].Properties.Add(itm);
                        // Returns the appended entry as held in the plate's collection.
                        itm = masterSU.Childs[0].Properties.LastOrDefault();
                    }

                }
            }
            return itm;
        }

        #region get enguryDefaultInfo
        /// <summary>
        /// Returns -1 when the user field is absent; Convert.ToInt32 throws on a non-numeric value.
        /// </summary>
        public static int GetDefaultBinAbs(BusinessItem value)
        {
            var entry = value.UserFields.FirstOrDefault(k => k.Name.EqualsICIC("CTSPBinAbsEntry"));
            if (entry != null)
                return Convert.ToInt32(entry.Value);
            return -1;
        }
        public static string GetDefaultWhs(BusinessItem value)
        {
            var entry = value.UserFields.FirstOrDefault(k => k.Name.EqualsICIC("CTSPWhsCode"));
            if (entry != null)
                return entry.Value;
            return string.Empty;
        }
        /// <summary>
        /// Bundles GetDefaultWhs and GetDefaultBinAbs, so the defaults are empty string and -1 when
        /// unset.
        /// </summary>
        public static AreaInfo GetDefaultArea(BusinessItem value)
        {
            var area = new AreaInfo();
            area.WhsCode = GetDefaultWhs(value);
            area.BinAbs = GetDefaultBinAbs(value);
            return area;
        }
        #endregion
        /// <param name="setDefaultBin">true: when setting default whs</param>
        public static void SetDefaultWhsAndBinCodeAfterDocumentLoad(BusinessItem value, WMSConnection conn, List<SimpleBusinessItem> list, Translator translator, bool setDefaultBin = true)
        {
            // Only the first list entry supplies a warehouse and bin. When that gives no
            // warehouse, the document's own lines are used instead, and the display fields are set
            // last.
            SimpleBusinessItem first = list != null ? list.FirstOrDefault() : null;
            var whsCode = string.Empty;
            var binCode = string.Empty;
            if (first != null)
            {
                if (first.Header.Exists(k => k.Name.EqualsICIC("U_CTSPWhsCode")))
                {
                    value.UserFields["CTSPWhsCode"] = first.Header["U_CTSPWhsCode"];
                    whsCode = value.UserFields["CTSPWhsCode"];
                }
                if (first.Header.Exists(k => k.Name.EqualsICIC("U_CTSPWhsCode")))
                {
                    // Any exception while resolving the bin resets CTSPBinAbsEntry to 0 and
                    // CTSPBinCode to empty, while any warehouse already set is kept.
                    try
                    {
                        binCode = first.Header.GetValue<string>("U_CTSPBinCode");
                        if (!string.IsNullOrEmpty(binCode))
                        {
                            // A bin is stored only when its entry is positive, and a missing
                            // warehouse is then taken from the bin.
                            var binAbs = conn.BinAbsEntry(binCode, whsCode);
                            if (binAbs > 0)
                            {
                                value.UserFields["CTSPBinCode"] = binCode;
                                value.UserFields["CTSPBinAbsEntry"] = binAbs;
                                if (string.IsNullOrEmpty(whsCode))
                                {
                                    whsCode = conn.WhsCodeFromBin(binAbs);
                                    value.UserFields["CTSPWhsCode"] = whsCode;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        value.UserFields["CTSPBinAbsEntry"] = 0;
                        value.UserFields["CTSPBinCode"] = string.Empty;
                    }
                }
            }
            // Fallback: derive the warehouse from the first child collection when no warehouse is
            // known yet.
            if (string.IsNullOrEmpty(whsCode) && value.Childs.Any() && value.Childs[0].Properties.Any())
            {
                var firstRow = value.Childs[0].Properties.FirstOrDefault();
                var firstWhsCode = firstRow.GetValue<string>("WhsCode");
                // Rows whose ItemType is SU are left out, and every other row must share the first
                // row's WhsCode. For example "01", "01" plus an SU row in "02" gives "01", while
                // "01" and "03" gives no default.
                var otherRows = value.Childs[0].Properties.Where(z => !z.Properties.Exists(w => w.Name.EqualsICIC("ItemType") && z.GetValue<string>("ItemType").EqualsICIC("SU")));
                var allTheSame = otherRows.All(z => z.GetValue<string>("WhsCode").EqualsICIC(firstWhsCode) && !z.Properties.Exists(w => w.Name.EqualsICIC("ItemType") && z.GetValue<string>("ItemType").EqualsICIC("SU")));
                if (allTheSame)
                {
                    whsCode = firstWhsCode;
                    if (setDefaultBin)
                    {

                        // Takes the warehouse's default bin entry from the connection, then looks
                        // up its code from that entry.
                        value.UserFields["CTSPBinAbsEntry"] = conn.DefaultBinAbsForWarehouse(whsCode);
                        binCode = conn.BinCode((int)Convert.ToInt32(value.UserFields["CTSPBinAbsEntry"]));

                        value.UserFields["CTSPBinCode"] = binCode;
                    }
                    value.UserFields["CTSPWhsCode"] = whsCode;
                }
            }
            // Display priority is bin code, then warehouse code, then the translated "Warehouse
            // not selected" text in angle brackets.
            if (!string.IsNullOrEmpty(binCode))
                value["AreaInfoWhs"] = binCode ?? "";
            else if (!string.IsNullOrEmpty(whsCode))
                value["AreaInfoWhs"] = whsCode ?? "";
            else
                value["AreaInfoWhs"] = $"<{translator.Translate("Warehouse not selected")}>";

            value["AreaInfo"] = value["AreaInfoWhs"];
            // BinEnabled is true if any line in the first child collection has a warehouse that
            // the connection reports as bin enabled.
            if (value.Childs.Any())
                value.Header["BinEnabled"] = value.Childs[0].Properties.Any(k => conn.BinEnabled(k.GetValue<string>("WhsCode")));

        }

        /// <summary>
        /// Acts only when both the scanned value and the item code are non-empty and CTSPWhsCode
        /// exists but is empty, so only the first such scan sets defaults. Returns true when a
        /// warehouse or bin was resolved and stored.
        /// </summary>
        public static bool SetDefaultWhsBinAfterScan(WMSConnection conn, BusinessItem value, string itemCode, string binOrWhsCode)
        {
            bool retVal = false;
            if (!string.IsNullOrEmpty(binOrWhsCode))
                if (!string.IsNullOrEmpty(itemCode) && value.UserFields.Exists(k => k.Name.EqualsICIC("CTSPWhsCode")))
                    if (string.IsNullOrEmpty(value.UserFields.GetValue<string>("CTSPWhsCode")))
                    {
                        int binAbsEntry = 0;
                        string whsCode = string.Empty;
                        // A bin code yields its warehouse and then its entry. Any other value is
                        // resolved to a warehouse only, with the bin entry kept at 0.
                        if (conn.IsBin(binOrWhsCode))
                        {
                            whsCode = conn.WhsCodeFromBin(binOrWhsCode);
                            if (!string.IsNullOrEmpty(whsCode))
                            {
                                binAbsEntry = conn.BinAbsEntry(binOrWhsCode, whsCode);
                            }
                        }
                        else
                        {
                            whsCode = conn.WhsCodeFromBinOrBarOrWhsCode(binOrWhsCode);
                            // A product barcode cannot be used to determine the warehouse.
                            binAbsEntry = 0;
                        }

                        if (binAbsEntry > 0 || !string.IsNullOrEmpty(whsCode))
                        {
                            // The bin code is looked up only for a positive entry, and AreaInfoWhs
                            // shows it, falling back to the warehouse code.
                            var binCode = binAbsEntry > 0 ? conn.BinCode(Convert.ToInt32(binAbsEntry)) : string.Empty;

                            value.UserFields["CTSPWhsCode"] = whsCode;
                            value.UserFields["CTSPBinAbsEntry"] = binAbsEntry;
                            value.UserFields["CTSPBinCode"] = binCode;
                            value["WhsCode"] = whsCode;
                            value["AreaInfoWhs"] = !string.IsNullOrEmpty(binCode) ? binCode : $"{value.UserFields["CTSPWhsCode"]}";

                            value["AreaInfo"] = value["AreaInfoWhs"];

                            retVal = true;
                        }
                    }
            return retVal;
        }

        /// <summary>
        /// Does nothing once CTSPWhsCode exists or AreaInfoWhsAuto is set, and it sets
        /// AreaInfoWhsAuto itself, so a later call on the same document leaves it alone.
        /// </summary>
        public static void SetDefaultWhsAndLocationOnFirst(WMSConnection conn, BusinessItem to, BusinessItem from, string whsCode, int binAbsEntry)
        {
            if (!to.UserFields.Exists(k => k.Name.EqualsICIC("CTSPWhsCode")) && !to.Header.Exists(k => k.Name.EqualsICIC("AreaInfoWhsAuto")))
            {
                var entry = binAbsEntry;
                var binCode = string.Empty;
                if (string.IsNullOrEmpty(binCode) && entry > 0)
                    binCode = conn.BinCode(Convert.ToInt32(entry));

                // With the area flags on and a plate matching EnableAreaCode, that plate's BinAbs
                // and BinCode replace the bin passed in.
                if (to.Header.Exists(k => k.Name.EqualsICIC("UseArea")) && to.Header["UseArea"] && to.Header["EnableArea"] && !string.IsNullOrEmpty(to.Header.GetValue<string>("EnableAreaCode")))
                {
                    var areaSUCode = to.Header.GetValue<string>("EnableAreaCode");
                    var licensePlateAreaBin = to.LicensePlates.Where(k => k["SUCode"] == areaSUCode).FirstOrDefault();
                    if (licensePlateAreaBin != null)
                    {
                        entry = licensePlateAreaBin["BinAbs"];
                        binCode = licensePlateAreaBin["BinCode"];
                    }
                }

                var itemCode = from.GetValue<string>("ItemCode");
                // True when the lines in to carrying this item code span more than one warehouse.
                // For example lines in "01" and "02" form two groups, and then nothing is set.
                var oneBin = to.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode").EqualsICIC(itemCode)).GroupBy(w => w.GetValue<string>("WhsCode")).Count() > 1;
                if (!oneBin)
                {
                    // CTSPWhsCode is taken from the header WhsCode of from, while the document
                    // WhsCode and the display text use the whsCode argument.
                    to.UserFields["CTSPWhsCode"] = from.Header["WhsCode"];
                    to.UserFields["CTSPBinAbsEntry"] = entry;
                    to["WhsCode"] = whsCode;
                    // Joins warehouse and bin with a space, so with no bin the text is, for
                    // example, "01 ".
                    to["AreaInfoWhs"] = whsCode + " " + binCode;

                    // AreaInfo is copied only when the UseArea field exists and UseArea and
                    // EnableArea are not both true.
                    if (to.Header.Exists(k => k.Name.EqualsICIC("UseArea")) && !(to["UseArea"] && to["EnableArea"]))

                        to["AreaInfo"] = to["AreaInfoWhs"];
                    to["AreaInfoWhsAuto"] = true;
                }
            }
        }

    }
}
