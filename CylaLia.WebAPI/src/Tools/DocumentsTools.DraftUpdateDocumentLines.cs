/*
 * Writes the items of a WMS business item into the lines of a draft document, and sets the draft's
 * project and header user-defined fields. UpdateDocumentLines prunes unused lines first. It then
 * walks the items of the first child: for each it finds or appends a document line and deletes
 * that line when nothing is to be saved. Otherwise it sets the line's quantity, converting by the
 * line's unit factor or by catch weight where the transaction calls for it, and then copies
 * batches, serials, revision, UDFs, dimensions and project. The line collection works as a cursor,
 * so every setter acts on whichever line SetCurrentLine or Add last selected, and the order of
 * steps matters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;
using TransactionWMS = CylaLia.Tools.Documents.TransactionWMS;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.Base;
using CylaLia.WebAPI.Model.Helper;
using System.Net.Http;
using CylaLia.Base.UDF;
using CylaLia.WMS.API.Tools;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class Draft
        {
            /// <summary>
            /// Only the items of value.Childs[0] are processed. The three flags choose between
            /// picked-only and at-least-ordered quantities, unit-factor conversion, and the
            /// invoice/catch-weight quantity path.
            /// </summary>
            public void UpdateDocumentLines(TransactionWMS transactionWMS, BusinessItem value, WMSConnection conn, Document_Lines lines, bool saveQtyOnlyPickedItems, bool GRPOUsePurchaseUoMFromBaseDocument = false, bool beforePostDocuemnt = false)
            {
                IEnumerable<SubBusinessItemContainer> sublines = Enumerable.Empty<SubBusinessItemContainer>();
                sublines = value.Childs[0].Properties;

                // Runs before any line is matched or appended, so the loop works against the
                // pruned collection.
                RemoveNotUseLine(lines, value);
                foreach (SubBusinessItemContainer itm in sublines)
                {
                    string itemCode = itm["ItemCode"];
                    // Items whose UoM is STU, in any letter case, are skipped before the
                    // active-item check, so they neither touch a line nor raise an error.
                    if (itm["UoM"].ToString().Equals("STU", StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }
                    else if (!conn.IsItemActive(itemCode))
                    {
                        // The message template is translated first and the item code is inserted
                        // afterwards.
                        throw new Exception(string.Format(conn.Translator().Translate("Item {0} is inactive"), itemCode));
                    }
                    // -1 marks an item without a DocLineNum property; such an item gets a newly
                    // appended line instead of an existing one.
                    int docLine = -1;
                    if (itm.Properties.Count(pr => pr.Name.Equals("DocLineNum", StringComparison.InvariantCultureIgnoreCase)) > 0)
                        docLine = itm.GetValue<int>("DocLineNum");
                    double totalQuantity = 0, ordered = 0;

                    // Unit conversion is only considered when the flag is set and the item's
                    // ManageType is not "S".
                    bool sortUnits = GRPOUsePurchaseUoMFromBaseDocument && !itm["ManageType"].ToString().Equals("S");

                    // Ordered takes precedence, and OpenQuantity is the fallback when the item
                    // carries no Ordered property.
                    if (itm.Properties.Count(pr => pr.Name.Equals("Ordered", StringComparison.InvariantCultureIgnoreCase)) > 0)
                        ordered = itm.GetValue<double>("Ordered");
                    else
                        ordered = itm.GetValue<double>("OpenQuantity");
                    HelperQty helperQty = new HelperQty(value, itm.Properties, conn, itemCode, itm.Properties.GetValue<int>("WMSLineNum"), checkForItemConfiguration: true);
                    totalQuantity = helperQty.GetTotalItemQutantity(value, itemCode);
                    if (docLine > -1)
                    {
                        // If no line has the requested LineNum, the loop ends with the cursor on
                        // the last line, and that line receives the updates.
                        for (int i = 0; i < lines.Count; i++)
                        {
                            lines.SetCurrentLine(i);
                            if (lines.LineNum == docLine)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // check if last row is empty
                        lines.SetCurrentLine(lines.Count - 1);
                        // The collection keeps an empty trailing line (see the Add at the end of
                        // each item). That line is reused, and a new one is added only when the
                        // last line already holds an item.
                        if (!string.IsNullOrEmpty(lines.ItemCode))
                            lines.Add();

                        lines.ItemCode = itemCode;
                        lines.WarehouseCode = itm["WhsCode"];
                    }

                    // & binds tighter than ||, so the line is deleted when nothing was picked and
                    // either only picked quantities are saved or nothing was ordered. For a
                    // freshly appended line, this removes the line just created.
                    if (totalQuantity == 0 & saveQtyOnlyPickedItems || (totalQuantity == 0 && ordered == 0))
                    {
                        lines.Delete();
                    }
                    else
                    {
                        // Converts both totals by the line's unit factor, rounded to the
                        // configured precision, e.g. 3 picked and 5 ordered at 12 per unit become
                        // 36 and 60.
                        if ((transactionWMS == TransactionWMS.GRPO || transactionWMS == TransactionWMS.InvoiceAR) & sortUnits && lines.UseBaseUnits == CylaLia.BaseLayer.DI.BoYesNoEnum.tNO)
                        {
                            decimal recalculatedQty = (decimal)totalQuantity * (decimal)lines.UnitsOfMeasurment;
                            totalQuantity = Math.Round((double)recalculatedQty, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                            double qtyPerUnit = lines.UnitsOfMeasurment;
                            ordered = Math.Round(ordered * qtyPerUnit, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                            // For A/R invoices, only the line totals are converted; sublines, bin
                            // allocations and license plates keep their original quantities.
                            if (transactionWMS != TransactionWMS.InvoiceAR)
                            {
                                itm.SubLines.ForEach(subLine => subLine["Quantity"] = Math.Round((decimal)subLine["Quantity"] * (decimal)qtyPerUnit, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero));
                                itm.BinAllocations.ForEach(subLine => subLine["Quantity"] = Math.Round((decimal)subLine["Quantity"] * (decimal)qtyPerUnit, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero));
                                foreach (var lp in value.LicensePlates)
                                    RecalculationUoMForItemInSU(lp, itm, lines.UnitsOfMeasurment);
                            }
                        }
                        // This path is taken only for an A/R invoice before posting, a
                        // catch-weight item and a non-zero catch-weight sum across the item's
                        // sublines.
                        if (transactionWMS == TransactionWMS.InvoiceAR & beforePostDocuemnt && conn.IsCatchWeightItem(itemCode) && itm.SubLines.Sum(k => k.GetValue<double>("QuantityCatchWeight")) != 0)
                        {
                            var openQty = itm.SubLines.Sum(k => k.GetValue<double>("Quantity"));
                            totalQuantity = itm.SubLines.Sum(k => k.GetValue<double>("QuantityCatchWeight"));
                            lines.Quantity = totalQuantity;
                            lines.InventoryQuantity = openQty;
                            // The unit factor is derived from the two totals, e.g. 50 inventory
                            // units over 20 catch-weight units gives 2.5. A zero catch-weight sum
                            // takes the picked-total path instead, so Quantity is never zero here.
                            lines.UnitsOfMeasurment = (double)((decimal)lines.InventoryQuantity / (decimal)lines.Quantity);
                            var unitPrice = lines.UnitPrice / lines.UnitsOfMeasurment;
                            lines.UnitPrice = unitPrice * lines.UnitsOfMeasurment;
                            // The line is switched off base units so that Quantity and the derived
                            // factor above are used as entered.
                            lines.UseBaseUnits = BoYesNoEnum.tNO;
                        }
                        else
                        {
                            if (transactionWMS == TransactionWMS.InvoiceAR & beforePostDocuemnt)
                            {
                                // Unless only picked amounts are saved, the line gets at least the
                                // ordered amount, e.g. ordered 10 with 7 picked gives 10 and with
                                // 12 picked gives 12. Invoices before posting set Quantity; all
                                // other cases set InventoryQuantity.
                                if (saveQtyOnlyPickedItems) lines.Quantity = totalQuantity;
                                else lines.Quantity = (totalQuantity < ordered) ? ordered : totalQuantity;
                            }
                            else
                            {
                                if (saveQtyOnlyPickedItems) lines.InventoryQuantity = totalQuantity;
                                else lines.InventoryQuantity = (totalQuantity < ordered) ? ordered : totalQuantity;
                            }
                        }

                        // Records on the item which document line it ended up on, read from the
                        // cursor after the quantity was set.
                        itm["DocLineId"] = lines.LineNum;
                        UpdateBatchesSerialsToDocumentLine(conn, lines, itm, itemCode, itm["WhsCode"]);
                        // Runs after the batches and serials were written to the line, so the
                        // sublines it drops only affect the item from here on.
                        PrepareCatchWeightData(itm);
                        DocumentsTools.FillDefaultRevision(conn, lines, itemCode);
                        DocumentsTools.SetLineUdfs(itm.UserFields, lines);
                        // Every item is stamped with the header's Series.
                        itm["Series"] = value.GetValue<int>("Series");

                        SetDimensions(lines, conn, itm, transactionWMS);

                        // Check whether the PrjCode property is present in the Header collection of the BusinessItem entity.
                        if (value.Header.Exists(prp => prp.Name.Equals("PrjCode", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            // Set the project for the document line based on the PrjCode value from the BusinessItem entity.
                            DocumentsTools.SetLineProject(lines, value["PrjCode"]);
                        }
                        // Appends the empty trailing line that the next item without DocLineNum
                        // will reuse. Lines matched by DocLineNum add nothing.
                        if (docLine == -1) lines.Add();
                    }

                }
            }

            /// <summary>
            /// For catch-weight items only, sublines carrying an OnDocument property are removed
            /// together with the bin allocations that share their LineId, and what remains is
            /// regrouped by distribution number. Items without IsCatchItem default to false and are
            /// left untouched.
            /// </summary>
            private void PrepareCatchWeightData(SubBusinessItemContainer itm)
            {
                if (itm.GetValue<bool>("IsCatchItem", false))
                {
                    // Only the presence of OnDocument is tested, not its value.
                    List<int> sublinesOnDocument = itm.SubLines.Where(k => k.Properties.Exists(w => w.Name.EqualsICIC("OnDocument"))).Select(k => k.GetValue<int>("LineId")).ToList();
                    itm.BinAllocations.RemoveAll(k => sublinesOnDocument.Contains(k.GetValue<int>("LineId")));
                    itm.SubLines.RemoveAll(k => sublinesOnDocument.Contains(k.GetValue<int>("LineId")));
                    UpdateBatchesAndBinLocationsByGroupDistNumber(itm);
                }
            }



            /// <summary>
            /// Sets a project only when the header has PrjCode, and only for delivery notes and
            /// purchase delivery notes, each with its own default-project setting name. Other
            /// document types are left unchanged.
            /// </summary>
            public void SetDocProject(WMSConnection conn, BusinessItem value, int docType, Documents draft)
            {
                // Check whether the PrjCode property is present in the Header collection of the BusinessItem entity.
                if (value.Header.Exists(prp => prp.Name.Equals("PrjCode", StringComparison.InvariantCultureIgnoreCase)))
                {
                    // Get the default project associated with the target document based on its document type.
                    switch (docType)
                    {
                        case (int)BoObjectTypes.oDeliveryNotes:
                            DocumentsTools.SetDocumentProject(conn, draft, value, "DeliveryDefaultProject");
                            break;
                        case (int)BoObjectTypes.oPurchaseDeliveryNotes:
                            DocumentsTools.SetDocumentProject(conn, draft, value, "GRPODefaultProject");
                            break;
                    }
                }
            }

            /// <summary>
            /// The document type selects the UDF configuration that drives both the auto-selection
            /// and the required-field check.
            /// </summary>
            public void SetDraftUDF(HttpRequestMessage request, WMSConnection conn, BusinessItem value, int docType, Documents draft)
            {

                CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType udfDocumentConfigTransaction = GetUDFDocumentConfigTransaction(docType);
                // Runs before the required check, so whatever auto-selection places on value is
                // already present when the check reads value.UserFields.
                UDFAutoSelectManager.Manager.Execute(request, conn, value, udfDocumentConfigTransaction);
                HelperUDF.Manager.CheckRequiredUDF(conn, udfDocumentConfigTransaction, null, value.UserFields);

                // Header user fields are copied to the draft only after the required check has
                // returned.
                DocumentsTools.SetDocumentUdfs(value.UserFields, draft);
            }

        }

    }
}
