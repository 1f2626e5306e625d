/*
 * Writes picked batch and serial numbers back onto the base documents they were picked from.
 * UpdateBaseDocument groups the picked lines by BaseDocEntry and loads each base document once. It
 * walks that document's lines and matches each to a picked entry by base line number. Batches go
 * to AddOrUpdateBatchToLine and serials to AddOrUpdateSerialToLine, and then the document is saved
 * with Update; a nonzero result raises an exception with the company's last error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Tools.Documents;
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Core;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using System.Data.Common;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Tools;
using NLog;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools : IPickAndPackDocumentsTools
    {

        #region Pick and Pack

        internal partial class PickAndPack
        {
            const int DocumentPrecissionCorrect = 1000000;

            public void UpdateBaseDocument(WMSConnection conn, SubBusinessItemContainers listItemBatchAndSerial)
            {
                var linesByBaseDocEntry = listItemBatchAndSerial.GroupBy(pr1 => pr1.GetValue<int>("BaseDocEntry"));
                foreach (var subItemsPerEntryID in linesByBaseDocEntry)
                {
                    int baseDocEntry = subItemsPerEntryID.Key;
                    // The object type is read from the group's first entry only, so every line
                    // sharing a BaseDocEntry is treated as the same document type.
                    var baseDocumentType = (BoObjectTypes)subItemsPerEntryID.First().Properties["BaseDocumentType"];
                    using (Documents baseDoc = conn.Company.GetBusinessObject(baseDocumentType))
                    {
                        baseDoc.GetByKey(baseDocEntry);
                        var baseDocLines = baseDoc.Lines;

                        var temporaryLines = new SubBusinessItemContainers();
                        // Entries typed None carry no batch or serial data and are left out, so
                        // base lines that only they refer to are skipped below.
                        temporaryLines.AddRange(listItemBatchAndSerial.Where(prp => prp.Properties.GetValue<int>("BaseDocEntry") == baseDocEntry && !prp.Properties.GetValue<string>("Type").Equals("None")).ToList());
                        int baseDocumentLinesCount = baseDocLines.Count;
                        for (Int32 lineIndex = 0; lineIndex < baseDocumentLinesCount; ++lineIndex)
                        {
                            baseDocLines.SetCurrentLine(lineIndex);
                            int baseDocumentLineNum = baseDocLines.LineNum;
                            // Only the first entry for a base line number is used; any later entry
                            // for the same line is ignored.
                            var relatedBinContainers = temporaryLines.FirstOrDefault(prp => prp.Properties["BaseDocLineNum"] == baseDocumentLineNum);
                            if (relatedBinContainers == null)
                                continue;

                            // Conversion applies only when the setting is on, the item is not
                            // catch weight and the picked UoM differs from the inventory UoM,
                            // ignoring case. Then each sub-line quantity is multiplied by
                            // NumPerMsr: 3 with NumPerMsr 12 becomes 36. Otherwise the factor is
                            // 1.
                            bool salesUoMFromBaseDocument = CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument") && 
                                                            !conn.IsCatchWeightItem((string)relatedBinContainers.Properties["ItemCode"]) &&
                                                            !((string) relatedBinContainers["UoM"]).EqualsICIC(conn.GetInventoryUoM((string)relatedBinContainers.Properties["ItemCode"]));

                            double numPerMsr = relatedBinContainers["NumPerMsr"];
                            string type = relatedBinContainers["Type"];
                            // Type is compared ignoring case; a type other than B, BN, S or SN
                            // adds nothing to the line.
                            if (type.Equals("BN", StringComparison.InvariantCultureIgnoreCase) ||
                                type.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var bastches = baseDocLines.BatchNumbers;
                                
                                // Sub-lines sharing a DistNumber are merged into one entry with
                                // the summed quantity, so batch X picked as 2 and 5 becomes X with
                                // 7, or 84 when NumPerMsr is 12 and conversion applies.
                                var bn = relatedBinContainers.SubLines.GroupBy(slne => slne.GetValue<string>("DistNumber")).Select(c1 => new SubBusinessItemContainer()
                                {
                                    Properties = new BusinessProperties
                                    {
                                        new BusinessProperty {Value = c1.Key, Name = "DistNumber"},
                                        new BusinessProperty
                                        {
                                            Value = c1.Sum(s => (double)s["Quantity"] * (salesUoMFromBaseDocument ? numPerMsr : 1d)),
                                            Name = "Quantity"
                                        }
                                    }
                                });
                                foreach (var r in bn)
                                {
                                    AddOrUpdateBatchToLine(bastches, r, preAllocated: relatedBinContainers["PreAllocated"]);
                                }
                            }
                            else if (type.Equals("SN", StringComparison.InvariantCultureIgnoreCase) ||
                                type.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                var serials = baseDocLines.SerialNumbers;
                                // MngMethod is optional, so its presence is checked before it is
                                // read; only the value R turns on the release-only handling.
                                var bMngMethod = relatedBinContainers.Properties.Exists(z => z.Name.EqualsICIC("MngMethod"));
                                var manageMethodOnReleaseOnly = bMngMethod && relatedBinContainers.Properties["MngMethod"].Equals("R");

                                // Serials are not grouped; each sub-line is passed on by itself.
                                foreach (var serialEntry in relatedBinContainers.SubLines)
                                {
                                    AddOrUpdateSerialToLine(conn, (string)relatedBinContainers["ItemCode"], serials, serialEntry, manageMethodOnReleaseOnly, preAllocated: relatedBinContainers["PreAllocated"]);
                                }
                            }
                        }
                        // Update runs once per base document, after all of its lines have been
                        // changed.
                        int ret = baseDoc.Update();
                        if (ret != 0)
                        {
                            // The error description is read straight after the failed Update, so
                            // the message belongs to that call.
                            var err = conn.Company.GetLastErrorDescription();
                            throw new Exception(err);
                        }
                    }
                }
            }

        }
    }
    #endregion
}
