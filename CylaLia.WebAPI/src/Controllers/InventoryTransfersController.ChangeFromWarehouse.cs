/*
 * Moves an inventory transfer to a different source warehouse and keeps the license-plate and
 * storage data in the request's business item in step with the underlying document.
 * ChangeFromWarehouse prunes the item's license plates, may unselect SU items, can narrow the
 * lines to one pick list, and stamps the new source warehouse on every line. It writes that
 * warehouse to the document only when it differs, then returns the document as read back.
 * UpdateFromWarehouse works the other way: it builds the document from the item, then rebuilds
 * license plates, an Su2Document reference and per-line StorageInfo values from the document
 * lines. UnselectItemFromSU detaches an item from its SUs and from the put-away items, and
 * Sequence passes the executor's sequence through.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        #region Change FromWhsCode
        /// <summary>
        /// Holds the source warehouse code from the last successful document update in
        /// ChangeFromWarehouse; it is set only when Update returns code 0.
        /// </summary>
        string lastFromWhsCode;
        /// <summary>
        /// Applies the header FromWarehouse of the first transfer in the wrapper. License plates
        /// that the SU data already covers are dropped first, and the result comes from the
        /// document, not from the wrapper.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage ChangeFromWarehouse(BusinessWrapper wrapper, [FromUri] int? pickListEntry = null)
        {
            // Set from inside the RemoveAll predicate below, so it becomes true if any single
            // license plate triggers an unselect.
            bool toUnselectSUs = false;
            var item = wrapper.Content.InventoryTransfers[0];
            // The predicate returns true to drop a plate. A plate goes when its FromWarehouse
            // matches a FromWarehouse in the item's own SU2Document containers, or in the
            // SU2Document of any transfer line.
            item.LicensePlates.RemoveAll(k =>
            {
                // True when some SU2Document container of the item holds both an SUCode and a
                // FromWarehouse property, whatever their values.
                bool isInLines = item.SU2DocumentSubBusinessItem?.Properties.Exists(t => t.Properties.Exists(m => m.Name.EqualsICIC("SUCode") && t.Properties.Exists(h => h.Name.EqualsICIC("FromWarehouse")))) == true;
                if (isInLines)
                {
                    // Compares this plate's FromWarehouse with each container's FromWarehouse
                    // without regard to case.
                    if (item.SU2DocumentSubBusinessItem?.Properties.Exists(t => t.Properties.Exists(m => m.Name.EqualsICIC("SUCode") && t.Properties.Exists(h => h.Name.EqualsICIC("FromWarehouse") && h["FromWarehouse"].ToString().EqualsICIC(k["FromWarehouse"].ToString())))) == true)
                    {
                        foreach (var container in item.SU2DocumentSubBusinessItem.Properties)
                        {
                            // Only containers whose SUCode equals this plate's SUCode, without
                            // regard to case, get their properties rewritten.
                            if (container.Properties.Exists(m => m.Name.EqualsICIC("SUCode") && m["SUCode"].ToString().EqualsICIC(k["SUCode"].ToString())))
                            {
                                // SUCode and OperationType are excluded, so only the remaining
                                // properties have their FromWarehouse written through
                                // HeaderProperty().
                                foreach (var property in container.Properties.Where(m => !m.Name.EqualsICIC("SUCode") && !m.Name.EqualsICIC("OperationType")))
                                {
                                    property.HeaderProperty()["FromWarehouse"] = property["FromWarehouse"];
                                }
                            }
                        }
                        return true;
                    }
                    else
                    {
                        // The item has SU lines, but none of them is in this plate's warehouse, so
                        // the SU items are marked for unselecting.
                        toUnselectSUs = true;
                    }
                }
                // Same warehouse match as above, but checked against the SU2Document of every
                // transfer line instead of the item's own.
                bool isAnyTransferLines = item.InventoryTransferLines.Exists(w => w.SU2DocumentSubBusinessItem?.Properties.Exists(t => t.Properties.Exists(m => m.Name.EqualsICIC("SUCode") && t.Properties.Exists(h => h.Name.EqualsICIC("FromWarehouse") && h["FromWarehouse"].ToString().EqualsICIC(k["FromWarehouse"].ToString())))) == true);

                if (isAnyTransferLines)
                {
                    return true;
                }
                // Sets the flag when no line either lacks an SU2Document or carries an SUCode.
                // With zero transfer lines, Exists is false, so the flag is set.
                if (!item.InventoryTransferLines.Exists(w => w.SU2DocumentSubBusinessItem is null || (w.SU2DocumentSubBusinessItem?.Properties.Exists(t => t.Properties.Exists(m => m.Name.EqualsICIC("SUCode")) == true) == true)))
                {
                    toUnselectSUs = true;
                }

                // Plates matched by neither check stay in the list.
                return false;
            });
            if (toUnselectSUs)
            {
                try
                {
                    // Any exception thrown here is discarded, and the warehouse change goes ahead
                    // either way.
                    UnselectItemFromSU(item, snm: this);
                }
                catch
                {
                }
            }
            // Read after pruning. This header value is the single source for both the line updates
            // and the document update below.
            var fromWhsCode = wrapper.Content.InventoryTransfers[0].HeaderProperty("FromWarehouse").ToString();
            // The executor document is disposed when the block ends, including when the update
            // throws.
            using (var doc = InventoryTransferExecutor.CreateDocument(wrapper, new Model.Executor.ExecutorSettings()))
            {
                if (pickListEntry != null)
                {

                    // ToList takes a snapshot, so lines can be removed from the real list inside
                    // the loop.
                    foreach (var el in wrapper.Content.InventoryTransfers[0].InventoryTransferLines.ToList())
                    {

                        // Lines are compared as strings without regard to case, and a missing
                        // PickListEntry counts as "". For example, with pickListEntry 7 a line
                        // with "7" stays, while a line with no entry ("" vs "7") is removed.
                        if ((el.LineProperty("PickListEntry")?.ToString() ?? "")?.EqualsICIC(pickListEntry?.ToString() ?? "") != true)
                        {
                            wrapper.Content.InventoryTransfers[0].InventoryTransferLines.Remove(el);
                        }

                    }
                }

                foreach (var item2 in wrapper.Content.InventoryTransfers[0].InventoryTransferLines)
                {
                    // Every remaining line gets the header warehouse, so lines and header agree
                    // before the document is compared.
                    item2.LinePropertySet("FromWarehouse", fromWhsCode);
                }
                // A case-insensitive compare avoids an Update call when only the letter case
                // differs.
                if (!string.Equals(doc.FromWarehouse, fromWhsCode, StringComparison.CurrentCultureIgnoreCase))
                {
                    doc.FromWarehouse = fromWhsCode;
                    var response = doc.Update();
                    // A non-zero response code turns into a BusinessException carrying the code
                    // and message. The field above is then left unchanged.
                    if (response.Code != 0)
                        throw new BusinessException($"Problem with updating InventoryTransfer. Error code: {response.Code}, errorMessage: {response.Message}");
                    else
                        lastFromWhsCode = fromWhsCode;
                }
                // Moves the line cursor to the first line before reading back, but only when there
                // is a line to move to.
                if (doc.Lines.Count > 0)
                {
                    doc.Lines.SetCurrentLine(0);
                }
                DocumentLine documentLine = new DocumentLine(doc.Lines);
                // The response reflects the document after any update, not the edited wrapper.
                return Ok(InventoryTransferReader.ReadDocument(doc, null));
            };
        }
        #endregion

        #region Sequence
        /// <summary>
        /// Returns whatever OperationExecutor.GetSequence produces, wrapped in an OK response.
        /// </summary>
        [HttpGet]
        public HttpResponseMessage Sequence()
        {
            return Ok(OperationExecutor.GetSequence());
        }
        #endregion

        #region UpdateFromWarehouse
        /// <summary>
        /// Builds the document from the given item, then rebuilds the item's license plates, its
        /// Su2Document reference and its StorageInfo values from the document lines. It returns the
        /// changed item itself rather than reading the document back.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage UpdateFromWarehouse(BusinessItem item)
        {
            // The item is wrapped as the only inventory transfer in a new wrapper, since
            // CreateDocument takes a wrapper.
            using (var doc = InventoryTransferExecutor.CreateDocument(new BusinessWrapper() { Content = new AddChildContainer() { InventoryTransfers = new List<BusinessItem>() { item } } }, new Model.Executor.ExecutorSettings() { }))
            {
                #region LicensePlates
                var list = new List<BusinessItem>();
                // Only lines without a base line (BaseLine below 0) that have a non-empty
                // U_CT_SUCode user field become license plates.
                foreach (Inventory2 line1 in doc.Lines)
                {
                    if (line1.BaseLine >= 0)
                        continue;
                    if (string.IsNullOrEmpty(line1.UserFields.Fields.Item("U_CT_SUCode").Value.ToString()))
                        continue;
                    BusinessItem businessItem = new BusinessItem();
                    // Each plate carries just two header properties: the line's SUCode and its
                    // warehouse as FromWarehouse.
                    businessItem.Header.Add(new BusinessProperty()
                    {
                        Name = "SUCode",
                        PropertyType = PropertyType.ftString,
                        Properties = new List<BusinessProperty>(),
                        SubProperties = new List<BusinessItem>(),
                        Value = line1.UserFields.Fields.Item("U_CT_SUCode").Value
                    });
                    businessItem.Header.Add(new BusinessProperty()
                    {
                        Name = "FromWarehouse",
                        PropertyType = PropertyType.ftString,
                        Properties = new List<BusinessProperty>(),
                        SubProperties = new List<BusinessItem>(),
                        Value = line1.WarehouseCode
                    });
                    list.Add(businessItem);
                }
                // Replaces any license plates the caller sent, so an empty result clears them.
                item.LicensePlates = list;
                #endregion
                #region SU2Document
                // Records which document these SUs belong to: its entry, its number and the fixed
                // type InventoryTransfer.
                SubBusinessItem subs = new SubBusinessItem
                {
                    Id = "Su2Document",
                    Properties = new List<SubBusinessItemContainer>()
                };
                subs.Properties.Add(new SubBusinessItemContainer()
                {
                    Properties = new List<BusinessProperty>()
                    {
                        new BusinessProperty()
                        {
                            Value = doc.DocEntry,
                            PropertyType = PropertyType.ftInteger,
                            Name = "DocumentEntry"
                        },
                        new BusinessProperty()
                        {
                            Value = doc.DocNum,
                            PropertyType = PropertyType.ftInteger,
                            Name = "DocumentNumber"
                        },
                        new BusinessProperty()
                        {
                            Value = "InventoryTransfer",
                            PropertyType = PropertyType.ftString,
                            Name = "DocumentType"
                        },
                    }
                });
                // Added on every call, without checking for an existing Su2Document entry.
                item.SubBusinessItems.Add(subs);
                #endregion
                // The loop ends at the first line with a negative BaseLine, so only the leading
                // run of lines with a base line is handled.
                foreach (Inventory2 line in doc.Lines)
                {
                    if (line.BaseLine < 0)
                        break;
                    string whsCode = line.WarehouseCode;
                    // The line's BaseLine is used as the WMSLineNum that links StorageInfo
                    // containers to this document line.
                    int wmsLineNum = line.BaseLine;
                    int baseEntry = line.BaseEntry;
                    foreach (var line2 in item.InventoryTransferLines)
                    {
                        string itemCode = line2.LineProperty("ItemCode").ToString();
                        string uom = line2.LineProperty("UoMCode").ToString();
                        // Serial is the SerialCode of the first InventorySerialItems container,
                        // and null when any step of the path is missing.
                        string serial = line2.SubBusinessItems?.FirstOrDefault(g => g.Id.EqualsICIC("InventorySerialItems"))?.Properties?.FirstOrDefault()?.Properties?.FirstOrDefault(k => k.Name.EqualsICIC("SerialCode"))?.Value?.ToString();

                        // Finds the SUCode of the StorageInfo container whose WMSLineNum equals
                        // this line's BaseLine and whose ItemCode equals the line's item. This
                        // value decides whether the PickList section runs.
                        string SUCode = line2.SubBusinessItems.FirstOrDefault(k => k.Id.EqualsICIC("StorageInfo"))?.Properties?
                        .Where(k => k.Properties.Exists(t => t.Name.EqualsICIC("SUCode")))?
                        .FirstOrDefault(p => p.Properties["WMSLineNum"] == wmsLineNum
                        && p.Properties["ItemCode"] == itemCode)?
                        .Properties?.FirstOrDefault(j => j.Name.EqualsICIC("SUCode"))?
                        .Value?.ToString();
                        #region FromWarehouse + UoM + Quantity

                        foreach (var sni in line2.SubBusinessItems.Where(k => k.Id.EqualsICIC("StorageInfo")))
                        {
                            foreach (var inf in sni.Properties.Where(k => k.Properties.Exists(t => t.Name.EqualsICIC("SUCode"))))
                            {
                                // Only containers that have no WMSLineNum yet are filled in. The
                                // first document line to reach a container claims it, and later
                                // lines leave it alone.
                                if ((inf.Properties.FirstOrDefault(k => k.Name.EqualsICIC("WMSLineNum"))) is null)
                                {
                                    inf.Properties.Add(new BusinessProperty()
                                    {
                                        Name = "WMSLineNum",
                                        PropertyType = PropertyType.ftInteger,
                                        Value = wmsLineNum
                                    });
                                    // UoM and FromWarehouse are each added if absent and
                                    // overwritten otherwise, taking the transfer line's UoM and
                                    // the document line's warehouse.
                                    if (inf.Properties.FirstOrDefault(k => k.Name.EqualsICIC("UoM")) is null)
                                    {
                                        inf.Properties.Add(new BusinessProperty()
                                        {
                                            Name = "UoM",
                                            PropertyType = PropertyType.ftString,
                                            Value = uom
                                        });
                                    }
                                    else
                                    {
                                        inf.Properties.FirstOrDefault(k => k.Name.EqualsICIC("UoM")).Value = uom;
                                    }
                                    if (inf.Properties.FirstOrDefault(k => k.Name.EqualsICIC("FromWarehouse")) is null)
                                    {
                                        inf.Properties.Add(new BusinessProperty()
                                        {
                                            Name = "FromWarehouse",
                                            PropertyType = PropertyType.ftString,
                                            Value = whsCode
                                        });
                                    }
                                    else
                                    {
                                        inf.Properties.FirstOrDefault(k => k.Name.EqualsICIC("FromWarehouse")).Value = whsCode;
                                    }
                                    // The old ToRemove value is saved before Quantity is
                                    // rewritten, so it can be kept as PreviouslyRemoved. A value
                                    // that is not a double reads as 0.
                                    double toRemove = 0;
                                    inf.Properties.ForEach(k =>
                                    {
                                        if (k.Name.EqualsICIC("Quantity"))
                                            toRemove = (k.Properties.FirstOrDefault(z => z.Name.EqualsICIC("ToRemove")).Value as double?) ?? 0;
                                        return;
                                    });
                                    // For example, an existing Quantity whose ToRemove is 2.0
                                    // becomes the document line's quantity, with ToRemove 0 and
                                    // PreviouslyRemoved 2.0. A new Quantity starts with ToRemove 0
                                    // and PreviouslyRemoved equal to the saved value.
                                    if (inf.Properties.FirstOrDefault(k => k.Name.EqualsICIC("Quantity")) is null)
                                    {
                                        inf.Properties.Add(new BusinessProperty()
                                        {
                                            Name = "Quantity",
                                            PropertyType = PropertyType.ftDouble,
                                            Value = (double)line.Quantity,
                                            Properties = new List<BusinessProperty>()
                                            {
                                            new BusinessProperty(){
                                            Name = "ToRemove",
                                            PropertyType = PropertyType.ftDouble,
                                            Value = 0.0d
                                            },
                                            new BusinessProperty(){
                                            Name = "PreviouslyRemoved",
                                            PropertyType = PropertyType.ftDouble,
                                            Value = toRemove
                                            }}
                                        });
                                    }
                                    else
                                    {
                                        BusinessProperty businessProperty = inf.Properties.FirstOrDefault(k => k.Name.EqualsICIC("Quantity"));
                                        businessProperty.Value = (double)line.Quantity;
                                        businessProperty.Properties.FirstOrDefault(k => k.Name.EqualsICIC("ToRemove")).Value = 0.0d;
                                        businessProperty.Properties.FirstOrDefault(k => k.Name.EqualsICIC("PreviouslyRemoved")).Value = toRemove;
                                    }
                                }
                            }
                        }
                        #endregion
                        #region PickList
                        // License-plate codes are added only when the SU lookup above found a code
                        // for this document line and item.
                        if (!string.IsNullOrEmpty(SUCode))
                        {
                            // Bin allocation codes are built only when StorageInfo has rows.
                            if (line2.SubBusinessItems.FirstOrDefault(k => k.Id == "StorageInfo").Properties.Count > 0)
                            {
                                // At most one LicensePlateCode is added per transfer line and
                                // document line, because both branches below end the loop after
                                // the first allocation that qualifies.
                                foreach (BinAllocation line1 in line.BinAllocations)
                                {
                                    // Allocations with SystemSerialNumber -1 or BinAbsEntry -1 are
                                    // skipped. When a serial is known, only from-warehouse
                                    // allocations count.
                                    if (line1.SystemSerialNumber == -1)
                                        continue;
                                    if (line1.BinAbsEntry == -1)
                                        continue;
                                    if (!string.IsNullOrEmpty(serial))
                                    {
                                        if (line1.BinActionType != BinActionTypeEnum.batFromWarehouse)
                                            continue;
                                    }
                                    // Serial-based code: SystemSerialNumber 5, serial SN1 and bin
                                    // 12 give "-5-SN1-12". Otherwise the bin and quantity are
                                    // used, so bin 12 with quantity 3 gives "Bin-12-3".
                                    if (line1.BinActionType == BinActionTypeEnum.batFromWarehouse && !string.IsNullOrEmpty(line1.SerialAndBatchNumbersBaseLine) && !string.IsNullOrEmpty(serial))
                                    {
                                        // The code goes on the StorageInfo container whose
                                        // WMSLineNum equals this document line's BaseLine. If no
                                        // container matches, nothing is added.
                                        line2.SubBusinessItems.FirstOrDefault(k => k.Id == "StorageInfo").Properties.FirstOrDefault(w => w.Properties.FirstOrDefault(k => k.Name == "WMSLineNum").Value == wmsLineNum)?.Properties?.Add(new BusinessProperty()
                                        {
                                            Name = "LicensePlateCode",
                                            Properties = new List<BusinessProperty>(),
                                            PropertyType = PropertyType.ftString,
                                            SubProperties = new List<BusinessItem>(),
                                            Value = $"-{line1.SystemSerialNumber}-{serial}-{line1.BinAbsEntry}"
                                        });
                                        break;
                                    }
                                    else
                                    {
                                        line2.SubBusinessItems.FirstOrDefault(k => k.Id == "StorageInfo").Properties.FirstOrDefault(w => w.Properties.FirstOrDefault(k => k.Name == "WMSLineNum").Value == wmsLineNum)?.Properties?.Add(new BusinessProperty()
                                        {
                                            Name = "LicensePlateCode",
                                            Properties = new List<BusinessProperty>(),
                                            PropertyType = PropertyType.ftString,
                                            SubProperties = new List<BusinessItem>(),
                                            Value = $"Bin-{line1.BinAbsEntry}-{line1.Quantity}"
                                        });
                                        break;
                                    }
                                }
                            }
                        }
                        #endregion
                    }
                }
                // The item returned is the one passed in, now changed by every step above.
                return Ok(item);
            }
        }
        #endregion


        #region UnselectItemFromSU
        /// <summary>
        /// Detaches itemToRemove from every SU code tied to from, working on to's license plates,
        /// then drops the matching put-away container from to.
        /// </summary>
        public void UnselectItemFromSU(BusinessItem from, BusinessItem to, SubBusinessItemContainer itemToRemove)
        {
            #region Header
            List<string> SUCodes = new List<string>();
            // A non-empty header SUCode on from takes priority. Otherwise the codes come from
            // from's StorageInfo containers.
            if (from.Header.Exists(k => k.Name.EqualsICIC("SUCode")) && !string.IsNullOrEmpty(from.Header["SUCode"]))
            {
                SUCodes.Add(from.Header["SUCode"]);
            }
            else
            {
                var sUNode = from.Childs.FirstOrDefault(k => k.Id.EqualsICIC("StorageInfo"));
                sUNode?.Properties.Where(k => k.Properties.Exists(t => t.Name.EqualsICIC("SUCode"))).ToList()
                    .ForEach(k =>
                {
                    // Duplicates are dropped without regard to case, so "su1" and "SU1" yield one
                    // entry.
                    if (!SUCodes.Any(z => z.EqualsICIC((string)k["SUCode"])))
                    {
                        SUCodes.Add(k["SUCode"]);
                    }
                });
            }



            // Empty codes are skipped. The IsNewSU test is run afresh for the second branch, after
            // the first branch has run.
            SUCodes.ForEach(sc =>
            {
                if (!string.IsNullOrEmpty(sc) && DocumentsTools.IsNewSU(to.LicensePlates, sc))
                {
                    // When SelectOrAddEmptyItemFromSU returns an entry, it is removed from the
                    // first child's properties of the first license plate with this SUCode.
                    var su = SelectOrAddEmptyItemFromSU(to, null, itemToRemove, sc);
                    if (su != null)
                        (to.LicensePlates.Where(k => k.Header["SUCode"] == sc).FirstOrDefault().Childs[0].Properties).Remove(su);
                }
                if (!string.IsNullOrEmpty(sc) && !DocumentsTools.IsNewSU(to.LicensePlates, sc))
                {
                    var piu = DocumentsTools.FindLicencePlate(to, sc);
                    // For an SU that is not new, the plate is looked up and the overload taking an
                    // item code handles the removal.
                    UnselectItemFromSU(to, piu, itemToRemove["ItemCode"]);
                }
            });
            #endregion
            #region Lines
            // The container is looked up in to's PutAwayItems child. It may be absent, in which
            // case no line is removed.
            var storageInfo = to.Childs.FirstOrDefault(k => k.Id.EqualsICIC("PutAwayItems"));
            // Only the first put-away entry whose ItemCode matches itemToRemove is removed.
            var sic = storageInfo?.Properties.FirstOrDefault(k => k["ItemCode"] == itemToRemove["ItemCode"]);
            if (sic != null)
                storageInfo.Properties.Remove(sic);
            #endregion
        }

    }
    #endregion

}
