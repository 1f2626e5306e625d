/*
 * Supplies the per-item hooks of a partial controller that keeps a document's header quantity in
 * step with its lines and checks and commits bin, serial and batch data. PreAddItem, Validate,
 * PostAdd, PostAddGroup and PostDeleteGroup all call UpdateQty, which rewrites the header Quantity
 * and OcrCode properties from the lines. SetBatchNumbers checks the BinData quantities and, when
 * they pass, hands over to CommitEvents. CommitEvents reads a database parameter and, for its P
 * and PW settings, walks goods-receipt business objects from the SAP Business One company. It
 * matches each qualifying line to a loaded container by WMSLineNum and turns matching serial rows
 * into ReturnItems sub-items that are passed to the batch and serial controllers and committed.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using static CylaLia.Base.VALBETORLogger;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Marks every line container in every sub-item with Highlighted = true unless it already
        /// has that property. It then adds a Quantity property holding 0, and UpdateQty overwrites
        /// every property named Quantity with the real line sum, so the 0 is replaced before the
        /// method returns.
        /// </summary>
        public override List<BusinessProperty> PreAddItem(BusinessItem item)
        {
            double totalQuantity = 0;
            item.SubBusinesItems.ForEach(i => i.Items.ForEach(c =>
             {
                 if (!c.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                     c.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });
             }));
            item.BusinessProperties.Add(new BusinessProperty { Name = "Quantity", Value = totalQuantity });
            UpdateQty(item);
            return new List<BusinessProperty>();
        }

        /// <summary>
        /// Returns false as soon as the item carries a ShowListBaseDocRequest property, whatever
        /// its value; CommitEvents looks for the same name in CommitItem results to stop early.
        /// </summary>
        public override bool CanWorkOnItemBasic(BusinessItem item)

        {
            return !item.Properties.Exists(p => p.Name.Equals("ShowListBaseDocRequest"));
            }

        /// <summary>
        /// Basic-level validation and post-add report nothing; an empty list means no properties to
        /// return.
        /// </summary>
        public override List<BusinessProperty> ValidateBasic(BusinessItem item)
        {
            return new List<BusinessProperty>();
        }

        public override List<BusinessProperty> PostAddBasic(BusinessItem item)
        {
            return new List<BusinessProperty>();
        }

        /// <summary>
        /// A line may be worked on only when its open quantity is at most its entered quantity and
        /// its DisplayQty is not STU. For example, OpenQuantity 4 with Quantity 6 in any other unit
        /// passes, while OpenQuantity 7 does not. Unlike UpdateQty, AutoLoadSU does not lift the
        /// STU rule here.
        /// </summary>
        public override bool CanWorkOnItem(IProperties prp)
        {
            return (double)prp["OpenQuantity"] <= (double)prp["Quantity"] && (prp["DisplayQty"].ToString() != "STU");
        }

        /// <summary>
        /// Recomputes the header totals before validation; no validation message is ever produced.
        /// </summary>
        public override List<BusinessProperty> Validate(BusinessItem item)
        {
            UpdateQty(item);
            return new List<BusinessProperty>();
        }

        /// <summary>
        /// After a line is added the totals are recomputed so the header includes it.
        /// </summary>
        public override List<BusinessProperty> PostAdd(BusinessItem item)
        {
            UpdateQty(item);
            return new List<BusinessProperty>();
        }

        public override List<BusinessProperty> ValidateGroup(BusinessItem branch, BusinessItemContainer group)
        {
            return new List<BusinessProperty>();
        }

        /// <summary>
        /// Adding or deleting a group changes which lines exist, so in both cases the branch item's
        /// totals are recomputed.
        /// </summary>
        public override List<BusinessProperty> PostAddGroup(BusinessItem branch, BusinessItemContainer group)
        {
            UpdateQty(branch);
            return new List<BusinessProperty>();
        }
        public override List<BusinessProperty> PostDeleteGroup(BusinessItem branch, BusinessItemContainer group)
        {
            UpdateQty(branch);
            return new List<BusinessProperty>();
        }
        public override List<BusinessProperty> CommitPreview(BusinessItem item)
        {

            // A preview is refused when BaseDocEntry is non-zero: a WarnException is raised whose
            // localized text has the entry number formatted in, e.g. BaseDocEntry 152 puts 152
            // into the DocumentPreviewMessage text.
            if (item.GetValue<int>("BaseDocEntry") != 0)
                throw new CylaLia.WebAPI.Model.Exceptions.WarnException(String.Format(Localizers.GetResource("DocumentPreviewMessage"), item.GetValue<int>("BaseDocEntry")), null);

            return new List<BusinessProperty>();

        }
        /// <summary>
        /// A line passes commit validation only when it holds an integer BaseLinUnq greater than
        /// zero. Otherwise a single Reason property carries the localized BatchCannotLoadedSingleBU
        /// text, e.g. for BaseLinUnq 0 or no integer value.
        /// </summary>
        public override List<BusinessProperty> ValidateCommitItem(IProperties prp) => prp.Properties.ContainsValue<int>("BaseLinUnq") && prp.GetValue<int>("BaseLinUnq") > 0 ? new List<BusinessProperty>() : new List<BusinessProperty> { new BusinessProperty { Name = "Reason", Value = Localizers.GetResource("BatchCannotLoadedSingleBU") } };

        /// <summary>
        /// Keeps the header Quantity equal to the sum of the qualifying line quantities and
        /// refreshes the OcrCode properties; it writes only into properties that already exist and
        /// adds none.
        /// </summary>
        private void UpdateQty(BusinessItem item)
        {
            double totalQuantity = 0;
            string autoloadSU = "";
            // AutoLoadSU is read as text from the first matching header property; when it is
            // absent, autoloadSU never equals "2" and STU lines stay excluded.
            if (item.BusinessProperties.Exists(prp => prp.Name.Equals("AutoLoadSU")))
                autoloadSU = item.BusinessProperties.Where(prp => prp.Name.Equals("AutoLoadSU")).First().Value.ToString();
            // A line counts only when its open quantity does not exceed its entered quantity and,
            // unless AutoLoadSU is "2", it is not shown in "STU". The sum is written to the
            // item's Quantity property.
            totalQuantity = item.SubBusinesItems.SelectMany(i => i.Items).Where(prp => prp.GetValue<double>("OpenQuantity") <= prp.Properties["Quantity"] && ( autoloadSU == "2" || prp.GetValue<string>("DisplayQty","") != "STU") ) .Select(pr => (double)pr.Properties["Quantity"]).Sum();
            // Example: lines (Open 5, Qty 5), (Open 8, Qty 6) and an STU line (Open 2, Qty 3) give
            // 5 normally and 8 when AutoLoadSU is "2". Every header property named Quantity
            // receives that sum.
            item.BusinessProperties.Where(pr => pr.Name.Equals("Quantity")).ToList().ForEach(p => p.Value = totalQuantity);
            // Each header property whose name begins with OcrCode is refilled through
            // item.GetValue for OcrCode, with that property's own name passed as the second
            // argument.
            item.BusinessProperties.Where(pr => pr.Name.StartsWith("OcrCode")).ToList().ForEach(p => p.Value = item.GetValue<string>("OcrCode", p.Name));

        }
        public override List<BusinessProperty> SetBatchNumbers(BusinessItem item)
        {
            // Only BinData sub-items, matched by Id regardless of case, take part; without any
            // there is nothing to assign, and a CylaLiaException is thrown.
            List<SubBusinessItem> MMSubItems = item.SubBusinesItems.Where(c => c.Id.Equals("BinData", StringComparison.InvariantCultureIgnoreCase)).ToList();
            if (MMSubItems.Count == 0)
                throw new Model.Exceptions.CylaLiaException(Localizers.GetResource("BatchNoLinesLeft"), null);
            // The localized failure texts are stored in Name, and that Name is what is returned as
            // PostOperationReason.
            List<BusinessProperty> reason = new List<BusinessProperty>();
            List<BusinessProperty> reason1 = new List<BusinessProperty>();
            reason.Add(new BusinessProperty { Name = Localizers.GetResource("BatchCannotLoadedSingleBU"), Value = "" });
            reason1.Add(new BusinessProperty { Name = Localizers.GetResource("BatchGridExceedOpenQty"), Value = "" });
            // SUTotalQty sums Quantity over every BinData container; AbsQuantity acts as a cap,
            // and 0 means no cap because of the second check below.
            double SUTotalQty = MMSubItems.SelectMany(prp => prp.Items).Sum(prp => ((double)prp.Properties["Quantity"] ) );
            double SUTotalMaxQty = item.GetValue<double>("AbsQuantity", 0);
            VALBETORLogger.WriteInfo("AbsQuantity " + SUTotalMaxQty);
            VALBETORLogger.WriteInfo("SUTotalQty " + SUTotalQty);
            VALBETORLogger.WriteInfo("SelectedQty " + MMSubItems.SelectMany(prp => prp.Items).Sum(prp => ((double)prp.Properties["SelectedQty"])));
            VALBETORLogger.WriteInfo("reason " + reason[0].Name);
            VALBETORLogger.WriteInfo("reason " + reason[0].Value);
            VALBETORLogger.WriteInfo("reason1 " + reason1[0].Name);
            VALBETORLogger.WriteInfo("reason1 " + reason1[0].Value);
            VALBETORLogger.WriteInfo("MMSubItems.SelectMany(prp => prp.Items).Sum(prp => ((double)prp.Properties[SelectedQty]) != 0) " + (MMSubItems.SelectMany(prp => prp.Items).Sum(prp => ((double)prp.Properties["SelectedQty"])) != 0));
            // The first check fails when the entered bin quantities exceed the selected ones; the
            // conditional adds SelectedQty or 0, which amounts to the plain SelectedQty sum.
            // Example: Quantities 3 and 2 (5) against SelectedQty 4 and 0 (4) fail with the
            // BatchCannotLoadedSingleBU text.
            if (SUTotalQty > MMSubItems.SelectMany(prp => prp.Items).Sum(prp => ((double)prp.Properties["SelectedQty"]) != 0 ? (double)prp.Properties["SelectedQty"] : 0))
                return new List<BusinessProperty>() { new BusinessProperty { Name = "PostOperationResult", Value = "False" }, new BusinessProperty { Name = "PostOperationReason", Value = reason[0].Name } };
            // With AbsQuantity 4 and SUTotalQty 5 the second check fails with the
            // BatchGridExceedOpenQty text; AbsQuantity 0 skips this check.
            if (SUTotalMaxQty != 0 && SUTotalMaxQty < SUTotalQty)
                return new List<BusinessProperty>() { new BusinessProperty { Name = "PostOperationResult", Value = "False" }, new BusinessProperty { Name = "PostOperationReason", Value = reason1[0].Name } };
            // The commit runs only when both checks pass, and CommitEvents returns an empty list,
            // so success carries no PostOperationResult property.
            return CommitEvents(item);
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted SQL literal in the
        /// query strings built below; null stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Turns the selected serial rows of each loaded line into ReturnItems sub-items, updates
        /// the line's bin sub-item and commits. Every exit returns an empty list.
        /// </summary>
        private List<BusinessProperty> CommitEvents(BusinessItem item)
        {
            /* W: Warehouse, P:Manufacturing, PW: Warehouse and Manufacturing */
            string addSNBN = this.Company.GetDBMSConnection().DBQuery("[CPTWMWT].[dbo].[VALBETORGetParValue]('Goods Receipt PO/WO - Allow adding new SN/BN for return items', '18820', 'N')", x => (string)x[0]);

            // The parameter value read above decides the path: only P and PW run the goods-receipt
            // scan, and W or any other value returns an empty list at once.
            if (addSNBN == "P" || addSNBN == "PW")
            {
                VALBETORLogger.WriteInfo($"Processing CommitEvents");
                VALBETORLogger.WriteInfo($"addSNBN = {addSNBN}");
                // Each goods-receipt document from the company's enumerator is scanned line by
                // line; SetCurrentLine must run first because the Lines properties describe only
                // the current line.
                foreach (SAPbobsCOM.Documents inventoryGenEntry in this.Company.GetBusinessObjectEnumerator(BoObjectTypes.oInventoryGenEntry))
                {
                    for (int i = 0; i < inventoryGenEntry.Lines.Count; i++)
                    {
                        inventoryGenEntry.Lines.SetCurrentLine(i);
                        if (inventoryGenEntry.Lines.BaseType == 202 || inventoryGenEntry.Lines.BaseType == 20)
                        {
                            int wmsLineNum = inventoryGenEntry.Lines.LineNum;

                            // The document line is matched to a loaded container by comparing its
                            // LineNum with WMSLineNum across all controller items. First throws
                            // InvalidOperationException when no container matches, which aborts
                            // the whole commit.
                            SubBusinessItemContainer pr =  this.Items.Cast<BusinessItem>().SelectMany(c => c.SubBusinesItems).SelectMany(sb => sb.Items).Where(prp => prp.Properties["WMSLineNum"] == wmsLineNum).First();
                            // gg is the first BinData sub-item of that container and supplies the
                            // base-document keys used below; a line without BinData is skipped.
                            var gg = pr.SubBusinesItems.Where(c => c.Id.Equals("BinData", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                            if (gg == null)
                            {
                                continue;
                            }
                            VALBETORLogger.WriteInfo($"wmsLineNum = {wmsLineNum}");
                            int objType = gg.GetValue<Int32>("ObjType");                            
                            VALBETORLogger.WriteInfo($"objType = {objType}");
                            string cardCode = gg.GetValue<string>("CardCode");
                            VALBETORLogger.WriteInfo($"cardCode = {cardCode}");
                            int lineNum = gg.GetValue<Int32>("LineNum");
                            VALBETORLogger.WriteInfo($"lineNum = {lineNum}");
                            int docEntry = gg.GetValue<Int32>("DocEntry");
                            VALBETORLogger.WriteInfo($"docEntry = {docEntry}");
                            string itemCode = gg.GetValue<string>("ItemCode");
                            VALBETORLogger.WriteInfo($"itemCode = {itemCode}");
                            string whsCode = gg.GetValue<string>("BaseWhsCode");
                            VALBETORLogger.WriteInfo($"whsCode = {whsCode}");

                            // Every BinData sub-item of the container is walked, including gg,
                            // together with each bin row inside it.
                            List<SubBusinessItem> BinDataSubItems = pr.SubBusinesItems.Where(c => c.Id.Equals("BinData", StringComparison.InvariantCultureIgnoreCase)).ToList();

                            foreach (SubBusinessItem bdata in BinDataSubItems)
                            {
                                foreach (SubBusinessItemContainer bic in bdata.Items)
                                {
                                    string bin = bic.GetValue<string>("BinCode");
                                    VALBETORLogger.WriteInfo($"bin = {bin}");
                                    VALBETORLogger.WriteInfo($"bic.Properties Count > 0? = {bic.Properties.Count > 0}");
                                    foreach (BusinessProperty oBusinessProperty in bic.Properties)
                                    {
                                        VALBETORLogger.WriteInfo($"prop {oBusinessProperty.Name} = {oBusinessProperty.Value}");
                                    }

                                    // A bin row without a positive SelectedQty contributes
                                    // nothing.
                                    int selectedQty = bic.GetValue<int>("SelectedQty");
                                    VALBETORLogger.WriteInfo($"selectedQty = {selectedQty}");
                                    if (selectedQty > 0)
                                    {
                                        // Every serial row of the container is tried against the
                                        // current bin row.
                                        List<SubBusinessItem> SerialsSubItems = pr.SubBusinesItems.Where(c => c.Id.Equals("Serials", StringComparison.InvariantCultureIgnoreCase)).ToList();

                                        foreach (SubBusinessItem serial in SerialsSubItems)
                                        {
                                            foreach (SubBusinessItemContainer serialItem in serial.Items)
                                            {
                                                string distNumber = serialItem.GetValue<string>("DistNumber");
                                                VALBETORLogger.WriteInfo($"distNumber = {distNumber}");
                                                // BinAbs is held as text and converted here; a
                                                // non-numeric value throws FormatException.
                                                int binAbs = Convert.ToInt32(serialItem.GetValue<string>("BinAbs"));
                                                VALBETORLogger.WriteInfo($"binAbs = {binAbs}");
                                                // The quantity already allocated to this serial
                                                // comes from a database function that receives gg's
                                                // keys and the escaped distribution number; the
                                                // remaining quantity used below is the serial's
                                                // Quantity minus this value.
                                                double snAllocatedQty = Convert.ToDouble(this.Company.GetDBMSConnection().DBQuery($"[VALBETORSelectQuantity]({objType}, '{EscapeSql(gg.GetValue<string>("CardCode"))}', {gg.GetValue<Int32>("LineNum")}, {gg.GetValue<Int32>("DocEntry")}, '{EscapeSql(gg.GetValue<string>("ItemCode"))}', 0,'{EscapeSql(distNumber)}', 'B', 2)", x => (double)x[0]));
                                                VALBETORLogger.WriteInfo($"snAllocatedQty = {snAllocatedQty}");
                                                
                                                // An empty bin code is replaced with the entry of
                                                // the warehouse's Generic bin, as text; bin keeps
                                                // that value for the later serial rows of the same
                                                // bin row.
                                                if (bin == "")
                                                    bin = Convert.ToString(this.Company.GetDBMSConnection().DBQuery($"select Absentry from  OBIN where WhsCode = '{EscapeSql(whsCode)}' and SubCounter = 'Generic'", x => (Int32)x[0]));

                                                // A serial row is kept only when some property of
                                                // gg, read as a number, equals its BinAbs; string
                                                // values that do not parse never match.
                                                if (!gg.Properties.Exists(prp => prp.Value is string s ? (int.TryParse(s, out int v) && v == binAbs) : Convert.ToInt32(prp.Value) == binAbs))
                                                    continue;

                                                double addQty = 0;

                                                if (!serialItem.Properties.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase) || serialItem.Properties.GetValue<Int32>("BinAbs") != binAbs)
                                                    continue;

                                                // The bin row is the line's bin when its bin code is the
                                                // line's; a row without one, when the generic bin's entry
                                                // is the line's entry.
                                                if (bic.GetValue<string>("BinCode") == "" ? gg.Properties.GetValue<int>("AbsEntry") == Convert.ToInt32(bin) : gg.GetValue<string>("BinCode") == bin)
                                                {
                                                    // Example: serial Quantity 10 with 4 allocated
                                                    // leaves 6; if gg's SelectedQty is -2 the result is
                                                    // 4. A zero result means nothing is left to return
                                                    // for this serial.
                                                    addQty = gg.GetValue<Int32>("SelectedQty") < 0 ? (serialItem.GetValue<double>("Quantity") - snAllocatedQty) + gg.GetValue<Int32>("SelectedQty") : serialItem.GetValue<double>("Quantity") - snAllocatedQty;

                                                    if (addQty == 0)
                                                        continue;

                                                    // The new ReturnItems sub-item carries one container
                                                    // describing the serial, bin, quantity (the same
                                                    // formula as addQty), warehouse and WMSLineNum.
                                                    SubBusinessItem updateSubItem = new SubBusinessItem()
                                                    {
                                                        Id = "ReturnItems",
                                                        Items = new List<SubBusinessItemContainer>
                                                {
                                                    new SubBusinessItemContainer()
                                                    {
                                                        Properties =
                                                        {
                                                            new BusinessProperty { Name = "DistNumber", Value = distNumber },
                                                            new BusinessProperty { Name = "BinAbs", Value = binAbs },
                                                            new BusinessProperty { Name = "BinCode", Value = bin },
                                                            new BusinessProperty { Name = "Quantity", Value = gg.GetValue<Int32>("SelectedQty") < 0 ? (serialItem.GetValue<double>("Quantity") - snAllocatedQty) + gg.GetValue<Int32>("SelectedQty") : serialItem.GetValue<double>("Quantity") - snAllocatedQty },
                                                            new BusinessProperty { Name = "BaseWhsCode", Value = gg.GetValue<string>("BaseWhsCode") },
                                                            new BusinessProperty { Name = "WMSLineNum", Value = gg.GetValue<Int32>("WMSLineNum") },
                                                        }
                                                    }
                                                }

                                                    };

                                                    // The sub-item is appended to the item itself, so
                                                    // each Add call below passes the whole item with
                                                    // every ReturnItems sub-item appended so far.
                                                    item.SubBusinesItems.Add(updateSubItem);

                                                    this.BatchController.Add(item);
                                                    this.SerialController.Add(item);

                                                    // gg's Quantity becomes the full serial quantity,
                                                    // lowered by a negative SelectedQty: Quantity 10
                                                    // with SelectedQty -2 gives 8.
                                                    gg.Properties["Quantity"] = gg.GetValue<double>("SelectedQty") < 0 ? serialItem.GetValue<double>("Quantity") + gg.GetValue<Int32>("SelectedQty") : serialItem.GetValue<double>("Quantity");

                                                    if (bic.GetValue<double>("SelectedQty") == bic.GetValue<double>("Quantity"))
                                                        continue;
                                                }
                                                else
                                                {
                                                    // For a serial row outside the line's bin, the
                                                    // amount is the serial's integer Quantity minus
                                                    // AddedQty, e.g. 7 minus 5 gives 2, and no database
                                                    // allocation is used.
                                                    addQty = serialItem.GetValue<Int32>("Quantity") - serialItem.GetValue<double>("AddedQty");

                                                    if (addQty == 0)
                                                        continue;

                                                    SubBusinessItem updateSubItem = new SubBusinessItem()
                                                    {
                                                        Id = "ReturnItems",
                                                        Items = new List<SubBusinessItemContainer>
                                                {
                                                    new SubBusinessItemContainer()
                                                    {
                                                        Properties =
                                                        {
                                                            new BusinessProperty { Name = "DistNumber", Value = distNumber },
                                                            new BusinessProperty { Name = "BinAbs", Value = serialItem.GetValue<string>("BinAbs") },
                                                            new BusinessProperty { Name = "BinCode", Value = gg.GetValue<string>("BinCode") },
                                                            new BusinessProperty { Name = "Quantity", Value = serialItem.GetValue<Int32>("Quantity") - serialItem.GetValue<double>("AddedQty") },
                                                            new BusinessProperty { Name = "BaseWhsCode", Value = gg.GetValue<string>("BaseWhsCode") },
                                                            new BusinessProperty { Name = "WMSLineNum", Value = gg.GetValue<Int32>("WMSLineNum") },
                                                        }
                                                    }
                                                }

                                                    };

                                                    item.SubBusinesItems.Add(updateSubItem);

                                                    this.BatchController.Add(item);
                                                    this.SerialController.Add(item);

                                                    gg.Properties["Quantity"] = gg.GetValue<double>("SelectedQty") < 0 ? serialItem.GetValue<double>("Quantity") + gg.GetValue<Int32>("SelectedQty") : serialItem.GetValue<double>("Quantity");

                                                    // When the bin row is fully selected (SelectedQty
                                                    // equals Quantity), gg is not committed here.
                                                    // Otherwise CommitItem(gg) runs, and a
                                                    // ShowListBaseDocRequest in its result ends the
                                                    // whole method.
                                                    if (bic.GetValue<double>("SelectedQty") == bic.GetValue<double>("Quantity"))
                                                        continue;

                                                    var binRes = this.CommitItem(gg);

                                                    if (binRes.Exists(p => p.Name.Equals("ShowListBaseDocRequest")))
                                                        return new List<BusinessProperty>();
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                    // After every line of one goods-receipt document has been handled, the whole
                    // item is committed, so this happens once per document from the enumerator.
                    List<BusinessProperty> res = new List<CylaLia.WebAPI.Model.BusinessItem.BusinessProperty>();
	
                    res = this.CommitItem(item);

                    // A ShowListBaseDocRequest result stops further documents from being
                    // processed.
                    if (res.Exists(p => p.Name.Equals("ShowListBaseDocRequest")))
                        return new List<BusinessProperty>();
                }
            }
            // Reached when the parameter excludes the scan or every document has been processed
            // without an early stop.
            return new List<BusinessProperty>();

        }
    }
}
