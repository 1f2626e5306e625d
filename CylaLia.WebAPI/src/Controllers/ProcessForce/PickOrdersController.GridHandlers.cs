/*
 * Serves the pick-order grid through handlers bound by Handle attributes. ItemReader handlers
 * return either property schemas or grid models and containers built from a pick order loaded by
 * DocEntry. ItemWriter handlers load the pick order, rewrite one of its child collections (picked
 * items, required items, bin allocations, comments or requested manufacturing orders) and save it.
 * The schema readers share the property-template fields declared at the top of the class, and
 * several writers read the request at fixed positions such as Lines[0].SubLines[1] or
 * SubLines[0].Lines. The close, change-bin and ignore writers hold a TemporaryTransactionLock from
 * load to save, while the bin-allocation writer runs inside a submit session that it ends after
 * the save attempt.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Models;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Printer;
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Linq;
using CylaLia.WebAPI.Model.Exceptions.Websocket;
using CylaLia.WebAPI.Model.Exceptions.PickOrder;
using CylaLia.WebAPI.Model.DataBrowserFilterPlugin;
using CylaLia.ProcessForce.API.Documents.PickOrder;
using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Documents.ManufacturingOrder;
using CylaLia.WebAPI.Model.BusinessLogic;
using CylaLia.ProcessForce.API;
using CylaLia.WebAPI.Model.BusinessLogic.ProcessForceExtension;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Exceptions;
using CylaLia.WebAPI.Model.Exceptions.ProcessForce;
using CylaLia.ProcessForce.API.Exceptions;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    using WebAPI.Model.RegisterItem;
    using Model.TimeActionFilter;

    [TimeActionFilter]
    public partial class PickOrdersController : BaseController
    {
        /// <summary>
        /// Numeric quantity templates used in two places. PickOrderPickOrderProductionItems adds
        /// them to its schema. They are also passed as the numerals to UniqueColl.Create inside
        /// createRR, where each name becomes a KeepNumeric transformation. Because the names feed a
        /// dictionary there, they must stay unique and must not repeat the DocNum column.
        /// </summary>
        private IEnumerable<BusinessProperty> processGroupNumerableProperties = new List<BusinessProperty>() {
                            new BusinessProperty("Quantity", typeof(double)),
                            new BusinessProperty("ReleaseQuantity", typeof(double)),
                            new BusinessProperty("OpenQuantity", typeof(double)),
                        };
        /// <summary>
        /// Quantity templates for the manufacturing-order rows. They are passed as numerals to the
        /// MOR UniqueColl collections and added first in the production-items schema.
        /// ReleaseQuantity also appears in processGroupNumerableProperties, so a First lookup by
        /// that name finds whichever list was added to a container earlier.
        /// </summary>
        private IEnumerable<BusinessProperty> directMOREnumerableProperties = new List<BusinessProperty>() {
                        new BusinessProperty("MORPlannedQuantity", typeof(double)),
                        new BusinessProperty("MORQuantity", typeof(double)),
                        new BusinessProperty("ReleaseQuantity", typeof(double))
                    };
        /// <summary>
        /// The leading RowNumber and U_LineNum pair that most line schemas here start with.
        /// SaveAdditionalCommentsFields relies on RowNumber to tell new rows (negative) from stored
        /// ones. Readers copy this list with new List or ToList before adding to it, so the field
        /// itself keeps its two entries.
        /// </summary>
        private IEnumerable<BusinessProperty> defaultLineSetup = new List<BusinessProperty>() {
                new BusinessProperty("RowNumber", typeof(int)),
                new BusinessProperty("U_LineNum", typeof(int))};
        /// <summary>
        /// Comment-line key fields (WMSLineNum, U_LineNum). Within this class they are used only by
        /// the production-items schema.
        /// </summary>
        private IEnumerable<BusinessProperty> defaultCommentsLineSetup = new List<BusinessProperty>() {
                new BusinessProperty("WMSLineNum", typeof(int)),
                new BusinessProperty("U_LineNum", typeof(int))
        };
        /// <summary>
        /// Single BinAbsEntry template that PickOrderBinsMeta adds after the default line fields,
        /// so every bin schema and line template carries the bin key.
        /// </summary>
        private IEnumerable<BusinessProperty> defaultBinAllocationsLineSetup = new List<BusinessProperty>() {
                    new BusinessProperty("BinAbsEntry", typeof(int))
        };
        /// <summary>
        /// Form context handed to pickOrder.Save by pickOrderChangeBin. It is created once per
        /// controller instance and reused by every change-bin save that instance makes.
        /// </summary>
        private BusinessFormContext changeBinCtx = new BusinessFormContext("changeBin");
        private BusinessFormContext addInventoryAllowed = new BusinessFormContext("AddInventoryAllowed");
        #region Headers
        /// <summary>
        /// Default and custom header handles both delegate to the same private reader, so they
        /// return identical grid models for the same docEntry.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderShowHeaderDefault)]
        [ItemReader()]
        public IGridModel PickOrderShowHeaderDefault(int docEntry)
        {
            return PickOrderShowHeader(docEntry);
        }

        [HttpGet]
        [Handle(CylaLia.Core2.Handles.PickOrderShowHeaderCustom)]
        [ItemReader()]
        public IGridModel PickOrderShowHeaderCustom(int docEntry)
        {
            return PickOrderShowHeader(docEntry);
        }

        /// <summary>
        /// Loads the pick order by key through the pick-order service and converts the whole
        /// document with GridModelConverter, header values only, with no request-specific
        /// filtering.
        /// </summary>
        private IGridModel PickOrderShowHeader(int docEntry)
        {
            var doc = pfCompanyService.GetPickOrderService().GetByKey(docEntry);

            var docGridModel = GridModelConverter<IPickOrder>.ToGridModel(doc);

            return docGridModel;
        }
        #endregion

        #region Pickorder Item
        /// <summary>
        /// As with the header handles, custom and default item handles share one private reader.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderShowItemCustom)]
        [ItemReader()]
        public Model.BusinessItem.SubBusinessItemContainer PickOrderShowItemCustom(int docEntry, int lineID)
        {
            return PickOrderShowItem(docEntry, lineID);
        }

        [Handle(CylaLia.Core2.Handles.PickOrderShowItemDefault)]
        [ItemReader()]
        public Model.BusinessItem.SubBusinessItemContainer PickOrderShowItemDefault(int docEntry, int lineID)
        {
            return PickOrderShowItem(docEntry, lineID);
        }



        [ItemReader()]
        private Model.BusinessItem.SubBusinessItemContainer PickOrderShowItem(int docEntry, int lineID)
        {
            var doc = pfCompanyService.GetPickOrderService().GetByKey(docEntry);

            var docGridModel = GridModelConverter<IPickOrder>.ToGridModel(doc);

            var reqItms = doc.RequiredItems.ToSubBusinessItemContainer(docGridModel.GetProperty("DocEntry"), docGridModel.GetProperty("DocNum"), true);

            var reqItm = reqItms.SubLines.FirstOrDefault(k => k.GetValue<int>("LineId") == lineID);
            // Picked items are converted in full and filtered afterwards, so the cost grows with
            // the document's whole picked collection, not with the one line.
            var pickitm = doc.PickedItems.ToSubBusinessItemContainers(docGridModel.GetProperty("DocEntry"), docGridModel.GetProperty("DocNum"), true);
            reqItm.SubLines.AddRange(pickitm.SubLines.FindAll(k => k.GetValue<int>("ReqItmLn") == lineID));

            return reqItm;
        }
        #endregion

        /// <summary>
        /// Schema for a pick item: the default line fields followed by DocEntry, DocNum and LineId.
        /// The new List gives the container its own list, so AddRange here never grows the shared
        /// defaultLineSetup field.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickItemMetadata)]
        [ItemReader()]
        public ISubBusinessItemContainer PickItemMetadata()
        {
            var outItem = new SubBusinessItemContainer();
            outItem.Properties = new List<BusinessProperty>(defaultLineSetup);
            outItem.Properties.AddRange(new List<BusinessProperty>() {
                    new BusinessProperty("DocEntry", typeof(int)),
                    new BusinessProperty("DocNum", typeof(int)),
                    new BusinessProperty("LineId", typeof(int))
                }
            );
            return outItem;
        }

        /// <summary>
        /// Marks every picked line's U_EndPick from the request lines and returns the request
        /// header unchanged. DocEntry is parsed inside the lock, so a non-numeric value throws
        /// after the lock is taken and the using block releases it.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.pickOrderClose)]
        [ItemWriter()]
        public ISubBusinessItemContainer pickOrderClose(Model.BusinessItem.BusinessItem item)
        {
            // The transaction lock is held for the whole read-modify-save, so the pick order
            // cannot change between load and save.
            using (var lck = new TemporaryTransactionLock(conn.CompanyService))
            {

                var docEntry = int.Parse(item.Header.GetProperty("DocEntry").Value);

                var pickOrder = pfCompanyService.GetPickOrderService().GetByKey(docEntry);

                // Picked lines that match no request line get U_EndPick "Y"; a matching line takes
                // its IssueWholeBin value, and the first match wins when there are duplicates.
                foreach (var line in pickOrder.PickedItems)
                {
                    var status = "Y";
                    if (item.Lines.Any(k => k.GetValue<int>("LineId") == line.U_LineNum))
                        status = item.Lines.First(k => k.GetValue<int>("LineId") == line.U_LineNum).GetValue<string>("IssueWholeBin");
                    line.U_EndPick = status;
                }
                // The save runs before the using block ends, so the lock covers it as well as the
                // changes above.
                pickOrder.Save();
            }
            return item.Header;
        }

        /// <summary>
        /// One schema serves both the change-bin and add-inventory handles. Its fields are the ones
        /// pickOrderChangeBin reads: DocEntry from the header, and LineId and BinAbsEntry from the
        /// lines.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderChangeBinMetadata, CylaLia.Core2.Handles.PickOrderAddInventoryMetadata)]
        [ItemReader()]
        public ISubBusinessItemContainer PickOrderChangeBinMetadata()
        {
            var outItem = new SubBusinessItemContainer();
            outItem.Properties = new List<BusinessProperty>(defaultLineSetup);
            outItem.Properties.AddRange(new List<BusinessProperty>() {
                new BusinessProperty("DocEntry", typeof(int)),
                new BusinessProperty("DocNum", typeof(int)),
                new BusinessProperty("LineId", typeof(int)),
                new BusinessProperty("BinAbsEntry", typeof(int))
            });

            return outItem;
        }

        [Handle(CylaLia.Core2.Handles.pickOrderChangeBin)]
        [ItemWriter()]
        public ISubBusinessItemContainer pickOrderChangeBin(Model.BusinessItem.BusinessItem item)
        {
            using (var lck = new TemporaryTransactionLock(conn.CompanyService))
            {
                var docEntry = int.Parse(item.Header.GetProperty("DocEntry").Value);

                var pickOrder = pfCompanyService.GetPickOrderService().GetByKey(docEntry);
                var lineIds = item.Lines.Select(k => k.GetValue<int>("LineId")).ToList();
                // All selected lines move to the bin of the first request line; an empty Lines
                // list throws here.
                var newBin = item.Lines.First().GetValue<int>("BinAbsEntry");
                // The "changeBin" context is a shared field, so IsUpdated stays on it for every
                // later save that passes this context.
                changeBinCtx.AddValue("IsUpdated", true);
                // Matching is by U_LineNum against the request's LineId list, so every required
                // row sharing a selected line number is moved, not only the first.
                var reqItems = pickOrder.RequiredItems.ToList().FindAll(k => lineIds.Contains(((IPickOrderRequiredItems)k).U_LineNum));
                foreach (var item2 in reqItems)
                {
                    var col = (IPickOrderRequiredItems)item2;
                    // The old bin must be read before the assignment on the next line, because the
                    // allocation loop below matches on it.
                    var oldBinAbsEntry = col.U_BinAbsEntry;
                    col.U_BinAbsEntry = newBin;
                    // Only allocations on the old bin for this line's item are moved.
                    foreach (var item1 in pickOrder.BinAllocations.ToList())
                    {
                        var alloc = (IPickOrderBinAllocations)item1;
                        if (alloc.U_BinAbsEntry == oldBinAbsEntry && alloc.U_ItemCode == col.U_ItemCode)
                            alloc.U_BinAbsEntry = newBin;
                    }
                }
                pickOrder.Save(changeBinCtx);
            }
            return null;
        }


        /// <summary>
        /// Runs the base comment handling first and then appends new comments. A null Comments list
        /// adds nothing. Example: rows (RowNumber -1, Remarks "late") and (RowNumber 4, Remarks
        /// "x") add one comment, "late".
        /// </summary>
        protected override void SaveAdditionalCommentsFields(BusinessItem masterItem, IPickOrder pickOrderObj)
        {
            base.SaveAdditionalCommentsFields(masterItem, pickOrderObj);
            if (masterItem.Comments != null)
                foreach (var itm in masterItem.Comments)
                {
                    // Only rows with a negative RowNumber are new comments, and only those that
                    // carry a Remarks property are added.
                    if (itm.GetValue<int>("RowNumber") >= 0) continue;
                    if (!itm.Properties.Exists(k => k.Name.EqualsICIC("Remarks"))) continue;
                    IPickOrderComments cmnt = pickOrderObj.Comments.Add();
                    cmnt.U_Remarks = itm.GetValue<string>("Remarks");
                }
        }

        /// <summary>
        /// After the base update, prints the pick order only when the header holds a PrinterName
        /// that is not blank and a DocEntry that is not empty. Parsing DocEntry happens inside the
        /// try, so a non-numeric value is logged like any other print failure.
        /// </summary>
        protected override void AfterUpdate(BusinessItem masterItem, IPickOrder pickOrderObj)
        {
            base.AfterUpdate(masterItem, pickOrderObj);

            if (masterItem.Header.ContainsKey("PrinterName"))
            {
                string printerName = masterItem.Header.GetProperty("PrinterName").Value;
                if (!string.IsNullOrWhiteSpace(printerName))
                {
                    string docEntry = masterItem.Header.GetProperty("DocEntry").Value;
                    if (!string.IsNullOrEmpty(docEntry))
                    {
                        // A print failure is logged and swallowed, so the update that has already
                        // been saved is not reported as failed.
                        try
                        {
                            Printer printer = new Printer("PickOrder", conn, printerName, false);
                            printer.PrintAfterAddDoc(int.Parse(docEntry), "");
                        }
                        catch (Exception e)
                        {
                            _log.Error(e, e.Message);
                        }
                    }
                }
            }
        }

        #region Ignore fields

        /// <summary>
        /// Returns a header schema and one line template with the same six fields. Each list is a
        /// separate ToList copy of defaultLineSetup, so the header and the line never share a
        /// property list.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderIgnoreFields)]
        [HttpGet]
        [ItemReader()]
        public ISubBusinessItemContainer PickOrderIgnoreFields()
        {
            var outItem = new SubBusinessItemContainer();
            outItem.Properties = defaultLineSetup.ToList();
            outItem.Properties.AddRange(new List<BusinessProperty>() {
                    new BusinessProperty("DocEntry", typeof(int)),
                    new BusinessProperty("DocNum", typeof(int)),
                    new BusinessProperty("LineId", typeof(int)),
                    new BusinessProperty("BinAbsEntry", typeof(int)),
                    new BusinessProperty("LocationCode", typeof(string)),
                    new BusinessProperty("BinCode", typeof(string))
            });
            SubBusinessItemContainer lines = new SubBusinessItemContainer();
            lines.Properties = defaultLineSetup.ToList();
            lines.Properties.AddRange(new List<BusinessProperty>() {
                    new BusinessProperty("DocEntry", typeof(int)),
                    new BusinessProperty("DocNum", typeof(int)),
                    new BusinessProperty("LineId", typeof(int)),
                    new BusinessProperty("BinAbsEntry", typeof(int)),
                    new BusinessProperty("LocationCode", typeof(string)),
                    new BusinessProperty("BinCode", typeof(string))
            });
            outItem.Lines.Add(lines);
            return outItem;
        }



        /// <summary>
        /// For each request LineId, finds the required rows with that number and asks each
        /// not-yet-issued picked row under them to ignore itself. It returns null after saving.
        /// Every change is made inside the lock, and a thrown PickOrderException leaves the using
        /// block before pickOrder.Save is reached.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.pickOrderIgnoreFields)]
        [ItemWriter()]
        public ISubBusinessItemContainer pickOrderIgnoreFields(Model.BusinessItem.BusinessItem item)
        {
            using (var lck = new TemporaryTransactionLock(conn.CompanyService))
            {
                var docEntry = int.Parse(item.Header.GetProperty("DocEntry").Value);

                var pickOrder = pfCompanyService.GetPickOrderService().GetByKey(docEntry);

                foreach (var itm in item.Lines)
                {
                    var lineNum = itm.GetValue<int>("LineId");
                    // FindAll returns an empty list when no required row has this number, so an
                    // unknown LineId simply does nothing.
                    var lst = pickOrder.RequiredItems.ToList().FindAll(k => ((IPickOrderRequiredItems)k).U_LineNum == lineNum);
                    if (lst != null)
                    {
                        // A required line counts only when it is not transferred out or has
                        // nothing issued yet.
                        var lst2 = lst.FindAll(k => ((IPickOrderRequiredItems)k).U_TransferOut == false || ((IPickOrderRequiredItems)k).U_IssueQuantity == 0);
                        if (lst2 != null)
                        {
                            lst2.ForEach(pickLine =>
                            {
                                // The picked rows are found through the required row's own
                                // U_LineNum, which equals the request's LineId because of the
                                // filter above.
                                int baseLineNum = ((IPickOrderRequiredItems)pickLine).U_LineNum;
                                // Only picked rows not yet issued (U_Issued "N", compared ignoring
                                // case) are ignored, and the first one that cannot be ignored
                                // aborts the call before the save.
                                var yetToReleasePickItHdr = pickOrder.PickedItems.ToList().FindAll(k => ((IPickOrderPickedItems)k).U_ReqItmLn == baseLineNum && CylaLia.Base.Extensions.StringExtensions.EqualsICIC(((IPickOrderPickedItems)k).U_Issued, "N"));
                                if (yetToReleasePickItHdr != null)
                                {
                                    yetToReleasePickItHdr.ForEach(k =>
                                    {
                                        if (!k.IgnoreLine(conn))
                                            throw new PickOrderException($"Line {baseLineNum} not ignored");
                                    });
                                }
                            });
                        }
                    }
                }

                pickOrder.Save();
                return null;
            }
        }
        #endregion

        #region Batch selection

        /// <summary>
        /// Snapshot of one bin allocation used in AvailableBatches. SysNumber joins it to an
        /// available batch, InWhs is the batch stock in the bin without planned quantities, WhsCode
        /// comes from the required line, and ibh is the handler later used to read the batch's
        /// attributes.
        /// </summary>
        public class Bin
        {
            public int AbsEntry;
            public string WhsCode;
            public string BinCode;
            public int SysNumber;
            public double InWhs;
            public IBatchHandler ibh;
        }

        /// <summary>
        /// Lists the batches available for one required line. Each batch becomes a line whose sub
        /// lines are the line's bin allocations with the same system number. The bin snapshots are
        /// taken first, with the controller's connection, and the available batches are then read
        /// through a new connection. A batch with no matching allocation is still returned, with no
        /// sub lines.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.AvailableBatches)]
        [ItemReader()]
        public Model.BusinessItem.SubBusinessItemContainer AvailableBatches(int docEntry, int lineID)
        {
            var PO = pfCompanyService.GetPickOrderService().GetByKey(docEntry);
            var line = PO.RequiredItems.ToList().FirstOrDefault(k => ((IPickOrderRequiredItems)k).U_LineNum == lineID);

            // Bin allocations are narrowed to the requested line's location and warehouse; an
            // unknown lineID leaves line null and throws here.
            var bins = PO.BinAllocations.ToList().FindAll(k => ((IPickOrderBinAllocations)k).U_LocationCode == line.U_LocationCode && ((IPickOrderBinAllocations)k).U_Warehouse == line.U_Warehouse).CastAs<IPickOrderBinAllocations>().ToList();
            // Filled in the same order as the filtered allocations; the join below uses FindAll,
            // so two allocations for the same batch both become sub lines.
            List<Bin> lstBins = new List<Bin>();
            foreach (var item in bins)
            {
                var itemSysNumber = item.U_SystemNumber;
                var binabsentry = item.U_BinAbsEntry;
                var inWhs = pricolService.GetBatchInBinWithoutPlanned(item.U_ItemCode, item.U_Warehouse, binabsentry, itemSysNumber);
                var batchAttributes = CylaLia.ProcessForce.API.Items.BatchAttributes.Parse(item.U_ItemCode, item.U_Attributes ?? "");
                var parsedBatchAttributesStr = CylaLia.ProcessForce.API.Items.BatchAttributes.GetStringRepresentation(item.U_ItemCode, batchAttributes);
                var batch = item.U_Batch;
                var binCode = item.U_BinCode;
                // This conn is the controller's connection, since the local conn declared in the
                // using block below is not in scope here. Each snapshot gets its own batch handler
                // object.
                var ibh = conn.CompanyService.GetBusinessObject(CylaLia.Core.BusinessObjects.BoObjectTypes.BoBatchHandler, null, null) as IBatchHandler;
                lstBins.Add(new Bin
                {
                    AbsEntry = binabsentry,
                    WhsCode = line.U_Warehouse,
                    BinCode = binCode,
                    SysNumber = itemSysNumber,
                    InWhs = inWhs,
                    ibh = ibh
                });
            }
            var existingBins = PO.RequiredItems.ToList().FindAll(k => ((IPickOrderRequiredItems)k).U_BinAbsEntry != null).CastAs<IPickOrderRequiredItems>();
            var existingBinsW = PO.RequiredItems.ToList().FindAll(k => ((IPickOrderRequiredItems)k).U_BinAbsEntry != null && ((IPickOrderRequiredItems)k).U_LocationCode == line.U_LocationCode && ((IPickOrderRequiredItems)k).U_Warehouse == line.U_Warehouse).Cast<IPickOrderRequiredItems>().Select(k => k.U_LineNum).ToList();
            // A separate connection is opened only to get the available batches and is disposed
            // when the response is built.
            using (var conn = new Connection(new ConnectionData().Serialize()))
            {
                // Available batches are listed for the pick order header's warehouse, while the
                // bin snapshots above were filtered by the required line's warehouse.
                var whse = ((IPickOrder)PO).U_WhsCode;
                var ibh = conn.CompanyService.GetBusinessObject(CylaLia.Core.BusinessObjects.BoObjectTypes.BoBatchHandler, null, null) as IBatchHandler;
                var dt = ibh.GetAvailableBatches(whse, line.U_ItemCode, null);
                var se = new CylaLia.Barcode.Decoder.BarcodeBatchSpecificationExtractor(dt);

                // Each selected entry's Value supplies the item code, code, batch, version, system
                // number and attributes used for the rows built below.
                var x = se.SelectAll();
                var outObj = new Model.BusinessItem.SubBusinessItemContainer(true);
                outObj.Header["DocEntry"] = PO.DocEntry;
                outObj.Header["DocNum"] = PO.DocNum;
                foreach (var item in x)
                {
                    var val = item.Value;
                    var itm = new Model.BusinessItem.SubBusinessItemContainer();
                    var iga = new CylaLia.ProcessForce.API.Items.ItemGroupAttributes(val.ItemCode, false);
                    var lga = new CylaLia.ProcessForce.API.Items.LoadedGroupAttributes(PO.GroupAttributes, true);
                    var dig = (Dictionary<int, CylaLia.ProcessForce.API.Items.ItemGroupAttributes.MetaData>)iga.MetaDataForAttributes;
                    var attrs = lga.GetSpecificationValueObject(val.ItemCode).ToDictionary();
                    // The array is sized by the number of attribute metadata entries for the item.
                    // The loop below expects keys running from 1 to that count, and an attribute
                    // with no value becomes an empty string.
                    var attrsArray = new string[dig.Count];
                    foreach (var col in dig)
                    {
                        // Attribute keys are taken as 1-based; key k fills slot k-1.
                        attrsArray[col.Key - 1] = val.Attributes.Get<String>(col.Key) ?? "";
                    }
                    // A single Item property holds the specifications table, built from attrsArray
                    // for the required line's item code.
                    var row = new Model.BusinessItem.BusinessProperty(CylaLia.WebAPI.Model.BusinessItem.Base.IBusinessPropertyTags.Name.Item, false)
                    { Tables = new List<Model.BusinessItem.Base.IBusinessPropertiesTable> { GridModelConverter<IPickOrder>.ConvertSpecificatioinItemsToTable(IPickOrder.Columns.Specifications, attrsArray, line.U_ItemCode) } };
                    itm.Properties.Add(row);

                    // The batch's code is sent as SUCode, so these lines carry that property,
                    // which the EditNone and EditSerial endpoints refuse with a 500.
                    itm.Properties.Add(new Model.BusinessItem.BusinessProperty("SUCode", val.Code));
                    itm.Properties.Add(new Model.BusinessItem.BusinessProperty("BatchNumber", val.Batch));
                    itm.Properties.Add(new Model.BusinessItem.BusinessProperty("BatchAttributes", "", false));
                    itm.Properties.Add(new Model.BusinessItem.BusinessProperty("Version", val.Version.ToString(), false));

					// The join key is the system number: a bin snapshot belongs to this batch only
					// when its SysNumber equals the batch's SysNum.
					var lines = lstBins.FindAll(k => k.SysNumber == val.SysNum);
                    foreach (var itm2 in lines)
                    {
                        var itm3 = new Model.BusinessItem.SubBusinessItemContainer();
                        // Attributes are read through the snapshot's own batch handler for this
                        // batch's item and system number, and are used only for the bins table
                        // added below.
                        var attributes = CylaLia.ProcessForce.API.Items.BatchAttributes.Parse(val.ItemCode, itm2.ibh.GetBatchAttributes(val.ItemCode, 4, val.SysNum));
                        // DocEntry and LineId are repeated on every sub line as strings, so a
                        // selected row carries its document and required line back to the writers.
                        itm3.Properties.Add(new Model.BusinessItem.BusinessProperty("DocEntry", "" + docEntry));
                        itm3.Properties.Add(new Model.BusinessItem.BusinessProperty("LineId", "" + lineID));
                        // The offered quantity is the bin stock less the line's planned quantity,
                        // never below zero. Example: 12 on hand, 5 planned gives 7.
                        itm3.Properties.Add(new Model.BusinessItem.BusinessProperty("Quantity", "" + (itm2.InWhs - line.U_PlannedQuantity > 0 ? itm2.InWhs - line.U_PlannedQuantity : 0), DecimalSeparator, QtyDecimalPrecision));
                        // The warehouse sent is the document header's, with DBValue translation,
                        // and matches the warehouse the batches were listed for.
                        itm3.Properties.Add(new Model.BusinessItem.BusinessProperty("WhsCode", ((IPickOrder)PO).U_WhsCode) { Translation = BusinessProperty.TranslationEnum.DBValue });
                        itm3.Properties.Add(new Model.BusinessItem.BusinessProperty("BinAbsEntry", "" + itm2.AbsEntry));
                        itm3.Properties.Add(new Model.BusinessItem.BusinessProperty("OnHand", "" + itm2.InWhs, DecimalSeparator, QtyDecimalPrecision));
                        // Batch and En both end up holding the batch value: BatchNumber on the
                        // parent was set from the same field. PickbatchSelection accepts a row
                        // when either is filled.
                        itm3.Properties.Add(new Model.BusinessItem.BusinessProperty("Batch", "" + itm.Properties.GetValue<string>("BatchNumber")));
                        itm3.Properties.Add(new Model.BusinessItem.BusinessProperty("En", val.Batch));
                        itm3.Properties.Add(cg.BinsTable(attributes.Values, PickOrder.BatchAttributeCount));
                        itm.SubLines.Add(itm3);
                    }
                    outObj.Lines.Add(itm);
                }
                return outObj;
            }
        }

        /// <summary>
        /// Describes the shape AvailableBatches returns: header WhsCode and BinCode, a BinAbsEntry
        /// property, a batch line template and a second template for specification rows. The
        /// docEntry and lineID arguments are not used, so every call returns the same schema.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.AvailableBatchesMeta)]
        [ItemReader()]
        public Model.BusinessItem.SubBusinessItemContainer AvailableBatchesMeta(int docEntry, int lineID)
        {
            var outObj = new Model.BusinessItem.SubBusinessItemContainer();
            outObj.Header.Add(new Model.BusinessItem.BusinessProperty("WhsCode", "string"));
            outObj.Header.Add(new Model.BusinessItem.BusinessProperty("BinCode", "string"));
            outObj.Properties.Add(new Model.BusinessItem.BusinessProperty("BinAbsEntry", typeof(int)));

            var line = new Model.BusinessItem.SubBusinessItemContainer();
            line.Properties.Add(new Model.BusinessItem.BusinessProperty("Quantity", typeof(decimal)));
            line.Properties.Add(new Model.BusinessItem.BusinessProperty("Batch", typeof(string)));
            line.Properties.Add(new Model.BusinessItem.BusinessProperty("En", "string"));
            line.Properties.Add(new Model.BusinessItem.BusinessProperty("WhsCode", typeof(string)));
            line.Properties.Add(new Model.BusinessItem.BusinessProperty("BinAbsEntry", typeof(int)) { Translation = BusinessProperty.TranslationEnum.DBValue });
            line.Properties.Add(new Model.BusinessItem.BusinessProperty("OnHand", typeof(decimal)));

            // One group of properties per attribute index known for the item code "UNKNOWN".
            // Example: indexes 1 to 3 add BinCode1..BinCode3 and Attribute1..Attribute3.
            foreach (var item in CylaLia.ProcessForce.API.Items.BatchAttributes.ForItemCode("UNKNOWN"))
            {
                line.Properties.Add(new Model.BusinessItem.BusinessProperty("BinCode" + item.Index, typeof(string)));
                line.Properties.Add(new Model.BusinessItem.BusinessProperty("Attribute" + item.Index, typeof(string)));
                line.Properties.Add(new Model.BusinessItem.BusinessProperty("Version", typeof(string)));
            }
            outObj.Lines.Add(line);
            // The second line template describes specification rows and carries
            // SpecificationLineId with DBValue translation.
            var line2 = new Model.BusinessItem.SubBusinessItemContainer();
            line2.Properties.Add(new Model.BusinessItem.BusinessProperty("SpecificationLineId", typeof(int)) { Translation = BusinessProperty.TranslationEnum.DBValue });

            line2.Properties.Add(new Model.BusinessItem.BusinessProperty("Version", typeof(decimal)));
            line2.Properties.Add(new Model.BusinessItem.BusinessProperty("BrowserBin", typeof(string)));
            outObj.Lines.Add(line2);
            return outObj;
        }
        #endregion

        #region Batch Serial selection

        /// <summary>
        /// Turns each selected batch sub line into a specification and saves them together, then
        /// returns the SerialNumberHandlingId of the first sub line. The header's DocNum and
        /// MorDocLineNum go to every AddSpec call, while LineId and Quantity come from each row.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickbatchSelection)]
        [ItemWriter()]
        public ISubBusinessItemContainer PickbatchSelection(Model.BusinessItem.BusinessItem item)
        {
            var se = pfCompanyService.GetSe();
            var mo = item.Header.GetValue<int>("DocNum");
            var morDocLineNum = item.Header.GetValue<int>("MorDocLineNum");
            try
            {
                item.SubLines.ForEach(itm =>
                {
                    var lineId = itm.GetValue<int>("LineId");
                    var batch = "";
                    // Batch and En are optional properties; a missing property or a null value
                    // both become an empty string before the check below.
                    if (itm.Properties.Exists(k => k.Name.EqualsICIC("Batch")))
                        batch = itm.Properties["Batch"].Value ?? "";
                    var en = "";
                    if (itm.Properties.Exists(k => k.Name.EqualsICIC("En")))
                        en = itm.Properties["En"].Value ?? "";
                    // Each selected row needs a batch or an En value; one without both throws, and
                    // no specification is saved.
                    if (string.IsNullOrWhiteSpace(batch) && string.IsNullOrWhiteSpace(en))
                    {
                        throw new PickOrderException(conn.GetLangBuilder().GenerateBusinessKey(conn.GetLanguage(LanguageFileName), "PickBatchSelectionException"));
                    }
                    // A missing Specifications value parses as an empty string.
                    var ss = CylaLia.ProcessForce.API.Items.SpecificationValue.Parse(itm.GetValue<string>("Specifications") ?? "");
                    // The description is the batch, then "  - < ", the specification values joined
                    // by commas with nulls shown as "none", then "> ". Example: batch B1 with
                    // values a and null gives "B1  - < a,none> ". A null array gives "B1  - < > ".
                    se.AddSpec(batch, itm.GetValue<double>("Quantity"), batch + "  - < " + String.Join(",", ss.AsArray?.Select(x=> x??"none")??new string[0]) + "> ", true, en, mo, morDocLineNum, lineId, null);
                });
                se.Save();
                // The handling id is read from the first sub line, so an empty SubLines list
                // throws here after the save.
                return Model.BusinessItem.SubBusinessItemContainer.BusinessProperties(("SerialNumberHandlingId", item.SubLines.First().GetValue<int>("SerialNumberHandlingId").ToString()));
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region Batch selection


        /// <summary>
        /// Rebuilds a pick order's bin allocations from the selected batch rows and returns any
        /// warnings in the header. Existing allocations are deleted, each qualifying sub line
        /// writes rows capped by the line's open quantity, and rows that leave a HavingQty
        /// remainder can add a cloned sub line to the request. The save runs with validation flags,
        /// and the session opened at the start is ended once the save has been attempted.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderLoadBinAllocationsBatches)]
        [ItemWriter()]
        public ISubBusinessItemContainer PickOrderLoadBinAllocationsBatches(Model.BusinessItem.BusinessItem item)
        {
            this._log.Debug("Started call");
            // SubmitSession is paired with EndSession in the finally block after the save.
            var sesion = pfCompanyService.GetPickOrderService().SubmitSession();
            var pickOrder = pfCompanyService.GetPickOrderService().GetByKey(item.Header.GetValue<int>("DocEntry"));
            this._log.Debug("Loaded pick order");
            // Warnings accumulates one text line per skipped sub line. It stays empty when nothing
            // is skipped and is the only value returned.
            var warnings = new Model.BusinessItem.BusinessProperty("Warnings", "", true);
            // The bin-allocation whitelist is read from a fixed path: Lines[0].SubLines[1].Lines;
            // a request without that shape throws before anything is changed.
            var binAllocationList = item.Lines[0].SubLines[1].Lines;
            // The whitelist holds only the bin numbers. A sub line qualifies if any of its
            // selected rows uses one of them.
            var binAllocationList1 = binAllocationList.Select(k => k.GetValue<int>("BinAbsEntry")).ToList();
            // Every existing bin allocation is removed first, so the save below writes only the
            // rows rebuilt from the selected sub lines; an empty selection leaves the pick order
            // with no allocations.
            foreach (var lck in pickOrder.BinAllocations.ToList())
            {
                ((CylaLia.ProcessForce.API.Core.IUDOChildBean)pickOrder.BinAllocations).DelRowAtPos(((CylaLia.ProcessForce.API.Core.IUDOChildBean)lck).Pos);
            }

            // A sub line is taken only when its FormType is "8002", it is marked Selected = "Y",
            // and at least one of its first sub-line rows is itself selected and points to a bin
            // in the whitelist; a missing Selected property counts as not selected.
            var lst = item.SubLines.FindAll(k => k.GetStringValue("FormType") == "8002" && (k.Properties.Exists(r => r.Name.EqualsICIC("Selected")) ? k.Properties["Selected"].Value == "Y" : false) && k.SubLines[0].Lines.FindAll(k1 => binAllocationList1.Contains(k1.GetValue<int>("BinAbsEntry")) && (k1.Properties.Exists(r1 => r1.Name.EqualsICIC("Selected")) ? k1.Properties["Selected"].Value == "Y" : false)).Any());
            this._log.Debug("Found rows");
            // Tracks, per required-item line number, how much can still be allocated, so several
            // bin rows for one line never add up to more than planned minus issued.
            Dictionary<int, double> openQty = new Dictionary<int, double>();

            this._log.Debug("Started process");
            // Sub lines are processed in request order, and openQty is shared across them, so
            // earlier sub lines for a line reduce what later ones may allocate.
            lst.ForEach(sl =>
            {
                // The required row is matched by the sub line's LineId; when several required rows
                // share a number, the first is used.
                var itm1 = (from x in pickOrder.RequiredItems let k = (IPickOrderRequiredItems)x where k.U_LineNum == sl.GetValue<int>("LineId") select k).FirstOrDefault();

                if (itm1 != null)
                {
                    double toIssue = sl.GetValue<double>("QtyToIssue");
                    // Lines where the requested quantity plus what is already issued would pass
                    // the planned quantity are skipped and only reported as a warning. Example:
                    // planned 10, issued 4, requesting 7 gives 11 > 10, so the warning reports an
                    // over release of 1.
                    if (itm1.U_PlannedQuantity >= toIssue + itm1.U_IssueQuantity)
                    {

                        // The open quantity is seeded only once per line, so a second sub line for
                        // the same line keeps drawing from what the first left. Example: planned
                        // 10, issued 4 seeds 6; a 4 row then leaves 2 for the next.
                        if (!openQty.ContainsKey(itm1.U_LineNum))
                            openQty.Add(itm1.U_LineNum, itm1.U_PlannedQuantity - itm1.U_IssueQuantity);
                        // Every row of the sub line's first sub line is written, including rows
                        // that are not selected or not whitelisted; the filter above only decides
                        // whether the sub line is used at all.
                        sl.SubLines[0].Lines.ForEach(k =>
                        {
                            // Each allocation row takes its warehouse from the request header and
                            // copies the batch, bin, system number and five batch attribute
                            // columns from the selected row.
                            var newRow = new GridModelRow();
                            newRow.Columns.Add(new BusinessColumn("Warehouse", item.Header["WhsCode"].Value));
                            newRow.Columns.Add(new BusinessColumn("BinCode", k.GetStringValue("BinCode")));
                            // Each allocation row is capped at the remaining open quantity.
                            // Example: row quantity 5 with 2 open writes 2.
                            newRow.Columns.Add(new BusinessColumn("Quantity", (k.GetValue<double>("Quantity") > openQty[itm1.U_LineNum]) ? openQty[itm1.U_LineNum] : k.GetValue<double>("Quantity")));
                            newRow.Columns.Add(new BusinessColumn("BatchNumber", k.GetStringValue("Batch")));
                            newRow.Columns.Add(new BusinessColumn("BinAbsEntry", k.GetStringValue("BinAbsEntry")));
                            newRow.Columns.Add(new BusinessColumn("SystemNumber", k.GetStringValue("SystemNumber")));
                            newRow.Columns.Add(new BusinessColumn("BatchAttribute1", k.GetStringValue("BatchAttribute1")));
                            newRow.Columns.Add(new BusinessColumn("BatchAttribute2", k.GetStringValue("BatchAttribute2")));
                            newRow.Columns.Add(new BusinessColumn("BatchAttribute3", k.GetStringValue("BatchAttribute3")));
                            newRow.Columns.Add(new BusinessColumn("BatchAttribute4", k.GetStringValue("BatchAttribute4")));
                            newRow.Columns.Add(new BusinessColumn("BatchAttribute5", k.GetStringValue("BatchAttribute5")));
                            ((IPickOrderBinAllocations)pickOrder.BinAllocations.Add()).LoadFormattedRow(newRow);
                            // After a line's open quantity reaches zero, further rows for it are
                            // still written, but with quantity 0. Example: open 2 with rows of 4
                            // and 3 writes 2, then 0.
                            double havingQty;
                            // A missing or unparsable HavingQty counts as zero, which skips the
                            // split below.
                            if (!double.TryParse((k.TryToGetValue<string>("HavingQty")) ?? "0", out havingQty))
                                havingQty = 0;
                            // This runs after the row is written, so the cap above used the open
                            // quantity from before this row.
                            openQty[itm1.U_LineNum] -= k.GetValue<double>("Quantity") > openQty[itm1.U_LineNum] ? openQty[itm1.U_LineNum] : k.GetValue<double>("Quantity");
                            if (havingQty > 0)
                            {
                                // Key -60912 is not a line number; it stores the first positive
                                // HavingQty seen and is only ever added, never read back here.
                                if (!openQty.ContainsKey(-60912))
                                    openQty.Add(-60912, havingQty);
                                // The open quantity compared here has already been reduced for
                                // this row, so the difference is measured against what is left
                                // after the allocation.
                                if (havingQty < k.GetValue<double>("Quantity") - (k.GetValue<double>("Quantity") > openQty[itm1.U_LineNum] ? openQty[itm1.U_LineNum] : k.GetValue<double>("Quantity")))
                                {
                                    // A selected copy of the sub line is appended to
                                    // item.SubLines, holding only this bin's rows, moved to the
                                    // required line's own bin and set to HavingQty. It is added to
                                    // the request after lst was built, so this loop never
                                    // processes it.
                                    var clonedItem = sl.Clone(true);
                                    // Example: a row quantity of 5 with 2 open writes 2 and leaves
                                    // 0 open, so the term in parentheses is 0. A HavingQty of 3
                                    // gives the clone a QtyToIssue of 5 - 0 - 3 = 2, and its rows
                                    // are set to 3.
                                    clonedItem.GetBusinessItemProperty("QtyToIssue").Value = k.GetValue<double>("Quantity") - (k.GetValue<double>("Quantity") > openQty[itm1.U_LineNum] ? openQty[itm1.U_LineNum] : k.GetValue<double>("Quantity")) - havingQty;
                                    clonedItem.UpdateBusinessProperty("QtyToIssue");
                                    clonedItem.GetBusinessItemProperty("Selected").Value = "Y";
                                    clonedItem.UpdateBusinessProperty("Selected");
                                    // The clone keeps only the rows for this row's bin. The
                                    // ForEach below then moves them to the required line's own bin
                                    // and code.
                                    clonedItem.SubLines[0].Lines.RemoveAll(k1 => k1.GetValue<int>("BinAbsEntry") != k.GetValue<int>("BinAbsEntry"));
                                    clonedItem.SubLines[0].Lines.ForEach(k1 =>
                                        {
                                            k1.Properties["BinAbsEntry"].Value = "" + itm1.U_BinAbsEntry;
                                            k1.UpdateBusinessProperty("BinAbsEntry");
                                            k1.Properties["BinCode"].Value = itm1.U_BinCode;
                                            k1.UpdateBusinessProperty("BinCode");
                                            k1.Properties["Quantity"].Value = "" + havingQty;
                                            k1.UpdateBusinessProperty("Quantity");
                                            k1.Properties["QuantityToSelect"].Value = "" + havingQty;
                                            k1.UpdateBusinessProperty("QuantityToSelect");
                                        });
                                    item.SubLines.Add(clonedItem);
                                }
                            }
                        });
                    }
                    else
                    {
                        warnings.Value += String.Format("Pick order on line {0} will be over released by {1}\n", itm1.U_LineNum, toIssue + itm1.U_IssueQuantity - itm1.U_PlannedQuantity);
                    }
                }
                else
                {
                    // A sub line whose LineId matches no required row writes no allocations and
                    // only adds this warning.
                    warnings.Value += String.Format("Sub line with line id {0} has no prent line\n", sl.GetValue<int>("LineId"));
                }
            });
            try
            {
                this._log.Debug("Saving");
                // IgnoreUniqueCheck and IgnoreStatus let the rebuilt allocations save regardless
                // of the document's status; DoLoadFormattedValues is off because the rows were
                // loaded through LoadFormattedRow.
                pickOrder.Save(mop =>
                {
                    mop.AddValue("IgnoreUniqueCheck", true);
                    mop.AddValue("IgnoreStatus", true);
                    mop.AddValue("DoLoadFormattedValues", false);
                });
                this._log.Debug("Saved");
            }
            catch (CylaLia.ProcessForce.API.Exceptions.OverPickingException e)
            {
                // The library's over-picking error is rethrown as the model's OverPickingException
                // with the same Lines, and other errors are logged and rethrown unchanged.
                this._log.Error(e, e.Message);
                throw new Model.Exceptions.ProcessForce.OverPickingException { Lines = e.Lines };
            }
            catch (Exception e)
            {
                this._log.Error(e, e.Message);
                throw;
            }
            finally
            {
                // EndSession runs whether the save succeeded or threw.
                pfCompanyService.GetPickOrderService().EndSession(sesion);
                GC.Collect();
            }
            this._log.Debug("Returning result");
            // The result container holds only the Warnings property in its header.
            var itm = new Model.BusinessItem.SubBusinessItemContainer();
            itm.Header.Add(warnings);
            return itm;
        }

        /// <summary>
        /// Factory subclass of the manufacturing-order UniqueColl. Create fills the shared
        /// HostTable and LinesColumns under a lock, builds a transformation map, and reads the main
        /// table and the product-group catalog table from it. The instance it returns carries those
        /// tables and the sort conditions.
        /// </summary>
        public class UniqueColl : CylaLia.ProcessForce.API.Documents.ManufacturingOrder.IManufacturingOrder.UniqueColl
        {
            public static UniqueColl Create(CylaLia.Core.DI.Database.ISelectCommandConditionCollection mainDataCollection, string mainFieldName, string hostFieldName, CylaLia.ProcessForce.API.Core.IResultRecord record, Func<int, string, CylaLia.ProcessForce.API.Core.IResultRecord> lineResultRecordFactory, CylaLia.Core.DI.Database.ISelectCommandConditionCollection customConditions, string docNum, IEnumerable<BusinessProperty> numerals)
            {
                lock (LinesColumns)
                {
                // HostTable is static and rebuilt on every call for the hostFieldName passed;
                // the lock keeps concurrent calls from refilling it or LinesColumns mid-build.
                HostTable = lineResultRecordFactory(CylaLia.ProcessForce.API.Constants.Tables.ManufacturingOrder, hostFieldName);
                // LinesColumns is cleared and refilled with DocEntry, LineNum, ItemCode and
                // PlannedQuantity on every call, so all collections built here use the same four
                // line columns.
                LinesColumns.Clear();
                LinesColumns.AddRange(new string[] { CylaLia.ProcessForce.API.Documents.ManufacturingOrder.ManufacturingOrderItems.Columns.DocEntry,
                    CylaLia.ProcessForce.API.Documents.ManufacturingOrder.ManufacturingOrderItems.Columns.LineNum,
                    CylaLia.ProcessForce.API.Documents.ManufacturingOrder.ManufacturingOrderItems.Columns.ItemCode,
                    CylaLia.ProcessForce.API.Documents.ManufacturingOrder.ManufacturingOrderItems.Columns.PlannedQuantity,
                    });

                // DocNum is always transformed as a string, and each numeral added below is
                // transformed with KeepNumeric.
                Dictionary<string, TransformOperation> transformation = new Dictionary<string, TransformOperation>() { { CylaLia.ProcessForce.API.Documents.ManufacturingOrder.ManufacturingOrderItems.Columns.DocNum, TransformOperation.String } };
                foreach (var item in numerals)
                {
                    // Numeric properties are marked KeepNumeric; a name that repeats DocNum or an
                    // earlier entry throws on Add.
                    transformation.Add(item.Name, TransformOperation.KeepNumeric);
                }

                var mainTable = mainDataCollection.GetFrom(record, transformation, 0, customConditions, docNum);
                // The catalog table is read from product groups, keyed by mainFieldName, through
                // the same record factory.
                var catalogTable = new OwpfProductGroupsCollection().GetFrom(lineResultRecordFactory(CylaLia.ProcessForce.API.Catalogs.ProductGroups.ObjectName, mainFieldName));
                return new UniqueColl() { MainTable = mainTable, HostTable = HostTable, LinesColumns = LinesColumns, CatalogTable = catalogTable, SortConditionCollection = sortConditionCollection };
                }
            }
        }

        /// <summary>
        /// Schema for the production-items grid. The order of the adds matters: the int
        /// OpenQuantity added before processGroupNumerableProperties is the one First finds below,
        /// and ReleaseQuantity resolves to the one from directMOREnumerableProperties.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderPickOrderProductionItems)]
        [ItemReader()]
        [HttpGet]
        public IGridModel PickOrderPickOrderProductionItems()
        {
            var itm = new Model.BusinessItem.SubBusinessItemContainer();
            itm.Properties.AddRange(directMOREnumerableProperties);
            itm.Properties.AddRange(defaultCommentsLineSetup);
            itm.Properties.Add(new BusinessProperty("OpenQuantity", typeof(int)));
            var properties = (List<BusinessProperty>)itm.Properties;
            properties.AddRange(defaultLineSetup);
            properties.AddRange(processGroupNumerableProperties);
            properties.AddRange(new BusinessProperty[] { new BusinessProperty("SUCode", typeof(string)), new BusinessProperty("BatchNumber", typeof(string)), new BusinessProperty("MORNum", typeof(string)), new BusinessProperty("SuggestedStatus", typeof(string)), new BusinessProperty("IgnoreAlreadyIssued", typeof(string)) });
            // ShowBins carries a UDTModelTable as its table.
            properties.Add(new BusinessProperty("ShowBins", typeof(string), false) { Tables = new List<IBusinessPropertiesTable>() { new UDTModelTable() } });

            // The getter is attached to the schema property and computes its value from whatever
            // property list it is given at read time.
            itm.Properties.First(k => k.Name == "OpenQuantity").GetStringValue = (props) =>
            {
                // props must contain Quantity and ReleaseQuantity, because First throws when
                // either is missing; a null Quantity value becomes "0".
                var value = props.First(k => k.Name == "Quantity").GetStringValue(props) ?? "0";
                double dValue = 0;
                // dValue is read on the left of the subtraction before the second TryParse
                // overwrites it, because C# evaluates the left operand first.
                double.TryParse(value, out dValue);
                // Open quantity is Quantity minus ReleaseQuantity, and an unparsable value counts
                // as 0. Example: 10 and 3 give 7.
                return (dValue - (double.TryParse(props.First(k => k.Name == "ReleaseQuantity").GetStringValue(props), out dValue) ? dValue : 0)).ToString();
            };

            return itm;
        }

        /// <summary>
        /// Builds pick-order line containers for the requested manufacturing orders, one pass per
        /// HostNum group, and returns the request header. The serial handling found by the first
        /// line's SUCode decides whether the main collections sort by due date. For each group,
        /// containers are built with logging off, and sub lines belonging to the manufacturing
        /// orders reported through the filter callback are removed.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderLoadPickOrderProduction)]
        [ItemWriter()]
        public ISubBusinessItemContainer PickOrderLoadPickOrderProduction(Model.BusinessItem.BusinessItem item)
        {
            var spService = pfCompanyService.GetService(Constants.ObjectKeys.SerialNumberHandlingService) as CylaLia.Core.DI.Database.Service.SearchPaged<CylaLia.ProcessForce.API.Items.SerialNumberHandling>;

            ISerialNumberHandling sn = null;
            // A code of "X" skips the lookup, and so does a failed search. Either way sn stays
            // null and no due-date sorting is applied. An empty Lines list throws here.
            if (item.Lines[0].GetStringValue("SUCode") != "X")
                sn = spService.SearchSinglePageFirstOrDefault(k => k.Code.Equals(item.Lines[0].GetStringValue("SUCode")));
            // The search service is disposed here whatever the search found.
            spService.Dispose();
            if (sn == null)
                spService.Dispose();
            conn.SetSessionVariables("");
            var se = pfCompanyService.GetSe();
            using (var ss2 = se.GetSession())
            {
                List<UniqueColl> uniqueCollections = new List<UniqueColl>();

                // Creates a main collection keyed by U_MfrPnid for the given field. The index is
                // used for the manufacturing-order result record and is passed on as a string.
                Func<int, string, UniqueColl> createRR = (index, field) =>
                                                {
                                                    var coll = UniqueColl.Create(PickOrdersController.UniqueColl.MainDataCollection[0], "U_MfrPnid", field, new CylaLia.ProcessForce.API.Core.ResultRecord(), (t, d) =>
                    {
                        if (t == CylaLia.ProcessForce.API.Constants.Tables.ManufacturingOrder)
                            return new ResultRecord(true, t, d, index);
                        else
                            return new ResultRecord(true, t, d);
                    }, UniqueColl.AdditionalCustomConditions,
                                                            index.ToString(),
                      item.Header.TryGetValue(CylaLia.ProcessForce.API.Documents.ManufacturingOrder.IManufacturingOrder.Columns.DocNum, r => r.Name, r => r.Value, null), processGroupNumerableProperties);
                    // The descending due-date sort is set only when a serial handling was found
                    // and its ProductionArea holds true; a null value leaves the default sort.
                    if (!(sn == null) && sn.ProductionArea.HasValue && sn.ProductionArea.Value)
                    {
                        coll.SortConditionCollection = new CylaLia.WebAPI.ECollection() {
                                                    new CylaLia.WebAPI.EKeyValuePair() { Key = CylaLia.WebAPI.ESortingExpression.FromSqlField(CylaLia.ProcessForce.API.Constants.Tables.ManufacturingOrder, CylaLia.ProcessForce.API.Documents.ManufacturingOrder.ManufacturingOrder.Columns.DueDate), Value = (int)CylaLia.WebAPI.ESortingOrder.Descending},
                                                }
                        ;
                    }
                    return coll;
                };
                // Only index 0 with MainField is created, so one main collection is passed to
                // every group below.
                uniqueCollections.Add(createRR(0, "MainField"));
                UniqueColl coll1 = UniqueColl.Create(PickOrdersController.UniqueColl.MainDataCollectionMOR[0], CylaLia.ProcessForce.API.Documents.ManufacturingOrder.IManufacturingOrder.Columns.DocEntry,
                     "RecordedQuantity", new CylaLia.ProcessForce.API.Core.ResultRecord(), (t, d) =>
                     {
                         if (t == CylaLia.ProcessForce.API.Constants.Tables.ManufacturingOrder)
                             return new ResultRecord(true, t, d, 1000);
                         else
                             return new ResultRecord(true, t, d);
                     }, UniqueColl.AdditionalCustomConditions,
                                    item.Header.TryGetValue(CylaLia.ProcessForce.API.Documents.ManufacturingOrder.IManufacturingOrder.Columns.DocNum, r => r.Name, r => r.Value, null), directMOREnumerableProperties);
                // Request lines are grouped by host number, and each group is built as its own
                // cloned request.
                var source = item.Lines.GroupBy(k => k.Properties.GetValue<int>(CylaLia.ProcessForce.API.Documents.PickOrder.PickOrderRequestedManufacturingOrders.Columns.HostNum));

                List<string> filteredManufacturingOrders = new List<string>();
                foreach (var dgk in source)
                {

                    // Clone(false) keeps the header, and the group's lines then replace the lines.
                    // Example: lines with HostNum 5, 5 and 7 give two passes, with two lines and
                    // one line.
                    var itm = item.Clone(false);
                    itm.Lines = dgk.ToList();

                    UniqueColl coll = UniqueColl.Create(PickOrdersController.UniqueColl.MainDataCollectionMOR[0], CylaLia.ProcessForce.API.Documents.ManufacturingOrder.IManufacturingOrder.Columns.DocEntry,
                                        "HeadCustomField", new CylaLia.ProcessForce.API.Core.ResultRecord(), (t, d) =>
                    {
                        if (t == CylaLia.ProcessForce.API.Constants.Tables.ManufacturingOrder)
                            return new ResultRecord(true, t, d, 1000);
                        else
                            return new ResultRecord(true, t, d);
                    }, UniqueColl.AdditionalCustomConditions,
                                        itm.Header[CylaLia.WebAPI.Model.BusinessItem.Base.IBusinessPropertyTags.Name.DocNum].Value, directMOREnumerableProperties);

                    var logger = se.Service.WmsLogger;
                    var isActivated = logger.Activated;
                    // WMS logging is turned off only during line building and is turned back on
                    // afterwards; if the call throws, it stays off.
                    logger.Activated = false;
                    // The filter callback adds each filtered order's U_MfrPnum, as text, to a list
                    // declared outside the loop, so numbers left unmatched in one group are still
                    // queued for the next.
                    var gm = se.GetPickOrderLinesContainers(coll, itm, uniqueCollections.ToArray(), false, null, null, false, e => { filteredManufacturingOrders.Add("" + e.U_MfrPnum); }, i => true, false);
                    logger.Activated = isActivated;
                    use(gm, e =>
                    {
                        // j counts only sub lines that have a MORNum property, and filteredMor
                        // records the position where the match was found.
                        int j = 0;
                        int filteredMor = -1;
                        if (e.SubLines != null)
                            foreach (var k in e.SubLines)
                            {
                                if (k.Properties["MORNum"] != null)
                                {
                                    // Only the first sub line whose MORNum matches the next
                                    // filtered order is removed, and that order is consumed from
                                    // the queue.
                                    if (filteredManufacturingOrders.Count > 0 && k.Properties["MORNum"].Value == filteredManufacturingOrders[0])
                                    {
                                        filteredMor = j;
                                        filteredManufacturingOrders.RemoveAt(0);
                                        break;
                                    }
                                    j++;
                                }
                            }
                        if (filteredMor != -1)
                            e.SubLines.RemoveAt(filteredMor);
                    });
                }
            }

            return item.Header;
        }

        #endregion

        #region WMS information



        #endregion




        #region Bins


        /// <summary>
        /// Schema of a bin allocation row. Its Warehouse, BinCode, Quantity, BatchNumber,
        /// BinAbsEntry, SystemNumber and BatchAttribute columns are the ones
        /// PickOrderLoadBinAllocationsBatches writes. Properties are added straight to the
        /// container's own list.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderBinsMeta)]
        [ItemReader()]
        [HttpGet]
        public ISubBusinessItemContainer PickOrderBinsMeta()
        {
            var outItem = new SubBusinessItemContainer();
            var properties = outItem.Properties;
            properties.AddRange(defaultLineSetup);
            properties.AddRange(defaultBinAllocationsLineSetup);
            properties.AddRange(new List<BusinessProperty>() {
                new BusinessProperty("Warehouse", typeof(string)),
                new BusinessProperty("BinCode", typeof(string)),
                new BusinessProperty("Quantity",typeof(decimal)),
                new BusinessProperty("BatchNumber",typeof(string)),
                new BusinessProperty("SystemNumber",typeof(int))             ,
                new BusinessProperty("binentry",typeof(int))
            });

            // One BatchAttribute column per attribute index known for the item code "UNKNOWN".
            properties.AddRange(CylaLia.ProcessForce.API.Items.BatchAttributes.ForItemCode("UNKNOWN").ToList(k => new BusinessProperty("BatchAttribute" + k.Index, typeof(string))));

            return outItem;
        }

        /// <summary>
        /// The allocation handles return the bin schema plus one line template, while PickOrderBins
        /// returns the header schema alone.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderBinAllocationsMeta)]
        [ItemReader()]
        [HttpGet]
        public ISubBusinessItemContainer PickOrderBinAllocationsMeta()
        {
            var item = pickOrderBinsMetaWithLines();
            return item;
        }
        #endregion

        [Handle(CylaLia.Core2.Handles.PickOrderBins)]
        [ItemReader()]
        [HttpGet]
        public ISubBusinessItemContainer PickOrderBins()
        {
            SubBusinessItemContainer outItem = PickOrderBinsMeta() as SubBusinessItemContainer;
            return outItem;
        }


        [Handle(CylaLia.Core2.Handles.PickOrderBinAllocations)]
        [ItemReader()]
        [HttpGet]
        public ISubBusinessItemContainer PickOrderBinAllocations()
        {
            return pickOrderBinsMetaWithLines();
        }


        #region Bin allocations

        /// <summary>
        /// Header and line template end up with the same properties, so a grid that reads either
        /// sees the same columns.
        /// </summary>
        private SubBusinessItemContainer pickOrderBinsMetaWithLines()
        {
            var outItem = (SubBusinessItemContainer)PickOrderBinsMeta();
            // The single line template gets its own copy of the header property list, so adding to
            // one does not change the other.
            outItem.Lines = new List<SubBusinessItemContainer>() { new SubBusinessItemContainer() { Properties = new List<BusinessProperty>(outItem.Properties) } };
            return outItem;
        }

        #endregion



        #region Picking

        /// <summary>
        /// The document is converted to a grid model first, and the private overload then loads it
        /// again by the DocEntry held in that model.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderRequestedManufacturingOrders)]
        [ItemReader()]
        public Model.BusinessItem.SubBusinessItemContainer PickOrderRequestedManufacturingOrders(int docEntry)
        {
            var pickOrder = pfCompanyService.GetPickOrderService().GetByKey(docEntry);
            var gridMainRow = GridModelConverter<IPickOrder>.ToGridModel(pickOrder);
            Model.BusinessItem.SubBusinessItemContainer mainItem = PickOrderRequestedManufacturingOrders(gridMainRow);

            return mainItem;
        }

        /// <summary>
        /// This handle receives the grid row directly, so only the private overload loads the
        /// document.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderRequestedManufacturingOrdersDefault)]
        [ItemReader()]
        public IGridModel PickOrderRequestedManufacturingOrdersDefault(IGridModel gridMainRow)
        {
            var mainItem = PickOrderRequestedManufacturingOrders(gridMainRow);
            return ((IGridModel)mainItem);
        }

        /// <summary>
        /// A null row returns an empty container, which the metadata handler uses. Otherwise each
        /// requested line container is converted with the requested-order table, and a missing
        /// ListItems becomes an empty list.
        /// </summary>
        private Model.BusinessItem.SubBusinessItemContainer PickOrderRequestedManufacturingOrders(IGridModel gridMainRow)
        {
            if (gridMainRow == null)
                return new Model.BusinessItem.SubBusinessItemContainer();
            var pickOrder = pfCompanyService.GetPickOrderService().GetByKey(Int32.Parse(gridMainRow.GetProperty("DocEntry").Value));

            // The adapter is created with the IS_PICKABLE_ON_UI flag, an empty string and false;
            // the containers it yields decide which lines appear.
            var linesAdapter = new RequestedPickOrderItemListAdapter(pfCompanyService, pickOrder, RequestorHelper.IS_PICKABLE_ON_UI, string.Empty, false);

            var lines = new List<SubBusinessItemContainer>();
            linesAdapter.ForEachPickOrderLineContainer(container =>
            {
                var sbiContainer = GridModelConverter<IPickOrder>.ConvertToSubBusinessItemContainer(container.ListItems ?? new List<Dictionary<string, object>>(), PickOrderRequestedManufacturingOrderTable, container.MainItem);
                lines.Add(sbiContainer);
            });

            var mainItem = GridModelConverter<IPickOrder>.ToBusinessItemContainer(gridMainRow, lines);
            mainItem.JsQuickLineAddmodule = "CylaLia.Handles.AddInventory";
            // A quick-add action is added only when none exists yet. It compares ReleaseQuantity
            // with Quantity under "neq", with the addLine and askUser flags and the "AskIgnoreMO"
            // key.
            if (mainItem.JsQuickLineAddActions.Count == 0)
            {
                var ag = new SubBusinessItemContainer.PropertyNamesPair {
                    propName = "ReleaseQuantity",
                    firstValue = 0,
                    condition = "neq",
                    secondValue = new SubBusinessItemContainer.PropertyNamesPair {
                        propName = "Quantity"
                    }
                };
                mainItem.JsQuickLineAddActions.Add(new SubBusinessItemContainer.JsAction(ag, SubBusinessItemContainer.JsAction.JsActionsEnum.addLine | SubBusinessItemContainer.JsAction.JsActionsEnum.askUser, "AskIgnoreMO"));
            }
            return mainItem;
        }

        /// <summary>
        /// Returns the edit form fields: DocEntry, DocNum, TransferQuantity, StartDate and
        /// AdminRemarks. StartDate and the TransferQuantity getter are filled only when the
        /// container from the null call has a first line with an int WMSLineNum, and
        /// TransferQuantity is made editable in every case.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderRequestedManufacturingOrdersMetadata)]
        [ItemReader()]
        public Model.BusinessItem.SubBusinessItemContainer PickOrderRequestedManufacturingOrdersMetadata()
        {
            var outItem = new SubBusinessItemContainer();
            var itm = PickOrderRequestedManufacturingOrders(null);
            outItem.Properties.AddRange(new List<BusinessProperty>() {
                    new BusinessProperty("DocEntry", typeof(int)),
                    new BusinessProperty("DocNum", typeof(int)),
                    new BusinessProperty("TransferQuantity", typeof(decimal)),
                    new BusinessProperty("StartDate", typeof(DateTime)),
                    new BusinessProperty("AdminRemarks", typeof(string) , false),
                });
            if (itm.Lines.Count > 0)
            {
                if (itm.Lines[0].Properties.Exists(k => k.Name == "WMSLineNum" && k.Type == typeof(int)))
                {
                    var installationGlobals = pfCompanyService.GetService(CylaLia.ProcessForce.API.Constants.ObjectKeys.Installation) as CylaLia.Core.DI.Database.Service.SearchPaged<CylaLia.ProcessForce.API.Setup.Installation>;
                    var inst = installationGlobals.GetByNumericKey(1);
                    // The start date is the production schedule date moved by the configured weeks
                    // value, counted as days, with 0 when it is not set.
                    outItem.Properties.First(k => k.Name == "StartDate").Value = inst.GlobalSetup.U_PrdSchDt.Value.AddDays(inst.GlobalSetup.U_PfWeek ?? 0).ToString();

                    var transferQuantity = outItem.Properties.First(k => k.Name == "TransferQuantity");
                    // Computes the header Quantity minus the first line's Quantity. "0" + "" binds
                    // before ??, so a null line value also becomes "0". Example: 10 and 4 give
                    // "6".
                    transferQuantity.GetStringValue = (properties) =>
                    {
                        var value = ((List<BusinessProperty>)itm.Header.Values).First(k => k.Name == "Quantity").GetStringValue((List<BusinessProperty>)itm.Header.Values) ?? "0";
                        double dValue = 0;
                        double.TryParse(value, out dValue);
                        return (dValue - (double.TryParse(((List<BusinessProperty>)itm.Lines[0].Values).First(k => k.Name == "Quantity").GetStringValue(itm.Lines[0].Properties) ?? "0" + "", out dValue) ? dValue : 0)).ToString();
                    };
                }
            }
            outItem.Properties.First(k => k.Name == "TransferQuantity").ReadonlyForm = false;
            return outItem;
        }

        /// <summary>
        /// Opens a requested manufacturing order for editing. The cached record named by headerKey
        /// supplies MO, used as the pick order's DocEntry, and MORNum, used to find the row by
        /// U_MfrPnum. The row's planned and transfer quantities and due date are passed to
        /// WMS_GetTransferMetaData, and its admin remarks go into the result. Any failure is logged
        /// and null is returned.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.PickOrderEditRequestedManufacturingOrders)]
        [ItemReader()]
        public Model.BusinessItem.SubBusinessItemContainer PickOrderEditRequestedManufacturingOrders(string headerKey, int lineId)
        {
            try
            {
                int uNum = -1;
                // An unknown headerKey leaves gm null; the NullReferenceException that follows is
                // caught below, logged, and returned as null.
                var gm = CacheAccess.UniqueNumbers.TryGetValue(headerKey, out uNum) ? CacheAccess.UniqueNumbers.GetValue<UniqueNumber.PickOrderColl>(uNum).PickOrder as CylaLia.ProcessForce.API.Core.IResultRecord : null;
                // Both values must be numeric text, and int.Parse throws otherwise; the error is
                // then caught below.
                var mo = int.Parse(gm.GetStringValue("MO"));
                var monum = int.Parse(gm.GetStringValue("MORNum"));
                var doc = pfCompanyService.GetService(CylaLia.ProcessForce.API.Constants.ObjectKeys.PickOrder).SearchSinglePageFirstOrDefault(new CylaLia.WebAPI.EProperty(PickOrder.Columns.DocEntry, mo.ToString())) as CylaLia.ProcessForce.API.Documents.PickOrder.IPickOrder;
                var docGridModel = GridModelConverter<CylaLia.ProcessForce.API.Documents.PickOrder.IPickOrder>.ConvertToSubBusinessItemContainer(gm, PickOrderRequestedManufacturingOrderTable);
                var itm = doc.RequestedManufacturingOrders.FirstOrDefault(k => ((IPickOrderRequestedManufacturingOrders)k).U_MfrPnum == monum);
                var input = new Model.BusinessItem.SubBusinessItemContainer();
                input.Properties.Add(new BusinessProperty(CylaLia.WebAPI.Model.BusinessItem.Base.IBusinessPropertyTags.Name.WMSLineNum, typeof(int)) { Value = lineId.ToString() });
                input.Properties.Add(new BusinessProperty("DocEntry", typeof(int)) { Value = ((IUDO)doc).DocEntry.ToString() });
                input.Properties.Add(new BusinessProperty("DocNum", typeof(int)) { Value = ((IUDO)doc).DocNum.ToString() });
                // The planned quantity comes from the requested row's U_MOPlannedQuantity, which
                // pickOrderRequestedManufacturingOrders sets from the allocated quantity.
                input.Properties.Add(new BusinessProperty(CylaLia.WebAPI.Model.BusinessItem.Base.IBusinessPropertyTags.Name.Quantity, typeof(int)) { Value = ((IPickOrderRequestedManufacturingOrders)itm).U_MOPlannedQuantity + "" });
                input.Properties.Add(new BusinessProperty("TransferQuantity", typeof(int)) { Value = ((IPickOrderRequestedManufacturingOrders)itm).U_TransferOutQty + "" });
                // DateTime.MinValue is the unset due date and is shown as an empty string.
                input.Properties.Add(new BusinessProperty("StartDate", typeof(DateTime)) { Value = ((IPickOrderRequestedManufacturingOrders)itm).U_TransferDueDate == DateTime.MinValue ? "" : ((IPickOrderRequestedManufacturingOrders)itm).U_TransferDueDate.ToString() });
                var outp = WMS_GetTransferMetaData(input);
                outp.Header["AdminRemarks"].ToCommentField(((IPickOrderRequestedManufacturingOrders)itm).U_AdminRemarks);
                return outp;
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Replaces all requested manufacturing order rows with those in the request and saves the
        /// pick order. For each line it sets the row fields and reads the allocated and issued
        /// quantities. When the chosen transfer quantity is positive, it creates a pick-multiple
        /// document with its lines and bin allocations. Any error is logged and rethrown.
        /// </summary>
        [Handle(CylaLia.Core2.Handles.pickOrderRequestedManufacturingOrders)]
        [ItemWriter()]
        public Model.BusinessItem.SubBusinessItemContainer pickOrderRequestedManufacturingOrders(Model.BusinessItem.BusinessItem item)
        {
            try
            {
                var pickOrder = pfCompanyService.GetPickOrderService().GetByKey(item.Header.GetValue<int>("DocEntry"));

                foreach (var itm in pickOrder.RequestedManufacturingOrders.ToList().AsEnumerable().Reverse())
                {
                    // Every requested manufacturing order row is deleted by its row position, from
                    // the last back, before the rows from the request are added again.
                    var ma = itm as IPickOrderRequestedManufacturingOrders;
                    ((IUDOChildBean)pickOrder.RequestedManufacturingOrders).DelRowAtPos(((IUDOChildBean)itm).Pos);
                }

                var totransfer = 0.0;

                foreach (var itm1 in item.Lines)
                {
                    // Rows are added in request order, and each is filled from the request line's
                    // requested-order columns.
                    var itm = pickOrder.RequestedManufacturingOrders.Add() as IPickOrderRequestedManufacturingOrders;
                    itm.U_HostNum = itm1.GetValue<int>(CylaLia.ProcessForce.API.Documents.PickOrder.PickOrderRequestedManufacturingOrders.Columns.HostNum);
                    itm.U_MfrPnid = itm1.GetValue<int>(CylaLia.ProcessForce.API.Documents.PickOrder.PickOrderRequestedManufacturingOrders.Columns.MfrPnid);
                    itm.U_MfrPnum = itm1.GetValue<int>(CylaLia.ProcessForce.API.Documents.PickOrder.PickOrderRequestedManufacturingOrders.Columns.MfrPnum);
                    // TransferOut is true only for the exact text "Y".
                    itm.U_TransferOut = itm1.GetValue<string>(CylaLia.ProcessForce.API.Documents.PickOrder.PickOrderRequestedManufacturingOrders.Columns.TransferOut) == "Y";
                    itm.U_TransferOutQty = totransfer = itm1.GetValue<double>(CylaLia.ProcessForce.API.Documents.PickOrder.PickOrderRequestedManufacturingOrders.Columns.TransferOutQty);
                    itm.U_TransferDueDate = itm1.GetValue<DateTime>(CylaLia.ProcessForce.API.Documents.PickOrder.PickOrderRequestedManufacturingOrders.Columns.TransferDueDate);
                    itm.U_TransferWhsCode = itm1.GetValue<string>(CylaLia.ProcessForce.API.Documents.PickOrder.PickOrderRequestedManufacturingOrders.Columns.TransferWhsCode);
                    itm.U_AutoPick = "UI";
                    // A new order object is created for every line and only passed to
                    // GetAllocatedQuantity.
                    var orderItm = conn.CompanyService.GetBusinessObject(CylaLia.Core.BusinessObjects.BoObjectTypes.oOrders, null, null) as CylaLia.Core.BusinessObjects.IOrders;
                    // The required item is matched by the new row's line number; First throws when
                    // no required item has that number.
                    var itmCode = pickOrder.RequiredItems.ToList().First(k => ((IPickOrderRequiredItems)k).U_LineNum == itm.U_LineNum);
                    // The allocated quantity comes from the manufacturing order entry for the
                    // row's U_MfrPnid and the required line's item code, and is stored as the
                    // planned quantity on the next line.
                    var allocated = GetAllocatedQuantity(orderItm, pickOrder.ProdOrdersColl.Get(itm.U_MfrPnid).ManufacturingOrderEntry, ((IPickOrderRequiredItems)itmCode).U_ItemCode);
                    itm.U_MOPlannedQuantity = allocated;
                    // The issued quantity is the formatted IssuedQuantity value of the same
                    // manufacturing order.
                    itm.U_MOIssuedQuantity = pickOrder.ProdOrdersColl.Get(itm.U_MfrPnid).LoadFormattedValue<double>(IManufacturingOrder.UniqueColl.IssuedQuantity);
                    // Only entries of item.Lines that compare equal to itm1 are grouped, by
                    // MorDocLineNum.
                    var gr = item.Lines.Where(k => k == itm1).GroupBy(k => k.GetValue<int>("MorDocLineNum")).ToList();

                    foreach (var dpk in gr)
                    {
                        // The open quantity is planned minus the allocated quantity, clamped at
                        // zero. Example: planned 8, allocated 10 gives 0, so the change field is
                        // read instead.
                        var prd = itmCode.U_PlannedQuantity - allocated;
                        var currentQty = prd > 0 ? prd : 0;
                        // The 0.0001 threshold treats floating-point leftovers as no open
                        // quantity.
                        var hasOpenQty = currentQty > 0.0001;

                        // With open quantity the row's U_TransferOutQty is read; otherwise the
                        // value comes from the U_TransferOutQtyChange field.
                        var transferOutQtyPropertyName = hasOpenQty ? IPickOrderRequestedManufacturingOrders.Columns.U_TransferOutQty : "U_TransferOutQtyChange";

                        // The quantity is read back from the new row as text; a null or blank
                        // value counts as 0. Example: "" gives 0.
                        var datav = itm.GetValueAsString(transferOutQtyPropertyName, CylaLia.Core.DI.Database.BoDataCastTypes.Double) ?? "0";
                        var val = double.Parse(String.IsNullOrWhiteSpace(datav) ? "0" : datav);
                        // A pick-multiple document is created only when the chosen transfer
                        // quantity is positive; one is made per MorDocLineNum group, and its item
                        // code comes from the group's first line.
                        if (val > 0)
                        {
                            // The pick-multiple document is added through the service and filled
                            // here; no back order is wanted, so U_NoBackOrder is "Y" and the
                            // back-order quantity is 0.
                            var docEntry = pfCompanyService.GetService(CylaLia.ProcessForce.API.Constants.ObjectKeys.PickMultiple).Add();
                            ((IPickMultiple)docEntry).U_MfrPnid = itm.U_MfrPnid;
                            ((IPickMultiple)docEntry).U_ItemCode = dpk.First().GetValue<string>("ItemCode");
                            ((IPickMultiple)docEntry).U_BackOrderQuantity = 0.0;
                            ((IPickMultiple)docEntry).U_NoBackOrder = "Y";

                            // Extension hook called once for the document, with the group's first
                            // line, and once more for each line row below.
                            SaveAdditionalPickMultipleFields(dpk.First(), (PickMultiple)docEntry);

                            foreach (var col in dpk)
                            {
                                var row = ((IPickMultiple)docEntry).Lines.Add();
                                // Pick-multiple lines point to the requested row's line number,
                                // while their bin allocations use the required item's U_LineNum.
                                row.U_PickOrderLineNum = ((IPickOrderRequestedManufacturingOrders)itm).U_LineNum;

                                row.U_MfrPnid = col.GetValue<int>("MfrPnid");
                                row.U_MorDocLineNum = col.GetValue<int>("MorDocLineNum");
                                row.U_PlannedQty = col.GetValue<double>("PlannedQty");
                                row.U_ReleaseQuantity = col.GetValue<double>("QtyToIssue");
                                row.U_WhsCode = col.GetValue<string>("WhsCode");

                                SaveAdditionalPickMultipleFields(col, row);
                                foreach (var row1 in col.SubLines)
                                {
                                    // Each sub line must have a second sub line with at least one
                                    // line; this header row supplies the bin key.
                                    var header = row1.SubLines[1].Lines[0];
                                    // A blank SUCode means a plain bin row whose bin comes from
                                    // AbsEntry; otherwise the row is treated as a batch, with its
                                    // bin from BinAbsEntry and SUCode as the batch number.
                                    if (string.IsNullOrWhiteSpace(row1.GetValue<string>("SUCode")))
                                    {
                                        var x = (row.BinAllocations.Add() as IPickMultipleBinAllocations);
                                        x.U_BinAbsEntry = Int32.Parse(header.GetValue<string>("AbsEntry"));
                                        x.U_PickOrderLineNum = ((IPickOrderRequiredItems)itmCode).U_LineNum;
                                        x.U_Quantity = row1.GetValue<double>("QtyToIssue");
                                    }
                                    else
                                    {
                                        var x = (row.BinAllocations.Add() as IPickMultipleBinAllocations);
                                        x.U_BinAbsEntry = Int32.Parse(header.GetValue<string>("BinAbsEntry"));
                                        x.U_BatchNumber = row1.GetValue<string>("SUCode");
                                        x.U_PickOrderLineNum = ((IPickOrderRequiredItems)itmCode).U_LineNum;
                                        x.U_Quantity = row1.GetValue<double>("QtyToIssue");
                                        x.U_ReleaseQuantity = row1.GetValue<double>("QtyToIssue");

                                        var dmil = new Dictionary<int, System.Dynamic.ExpandoObject>();
                                        foreach (var col1 in row1.Properties)
                                        {
                                            var name = col1.Name.ToUpper();
                                            // Property names of the form "Attribute" followed by a
                                            // number (compared in upper case) become U_AttributeN
                                            // fields; an empty value becomes null so that the
                                            // field is cleared.
                                            if (name.StartsWith("ATTRIBUTE") && name.Length >= 10)
                                            {
                                                int currindex;
                                                // Example: "Attribute3" becomes "ATTRIBUTE3", the
                                                // text after the ninth character is "3", and it maps
                                                // to U_Attribute3. "AttributeX" fails to parse and
                                                // is skipped.
                                                if (Int32.TryParse(name.Substring(9), out currindex))
                                                {
                                                    // Names differing only in case share an index, so
                                                    // for "attribute2" and "Attribute2" the value read
                                                    // last is kept.
                                                    if (!dmil.ContainsKey(currindex))
                                                        dmil.Add(currindex, new System.Dynamic.ExpandoObject());
                                                    ((IDictionary<string, object>)dmil[currindex])["U_Attribute" + currindex] = String.IsNullOrEmpty(col1.Value) ? null : col1.Value;
                                                }
                                            }

                                        }
                                        var merged = new System.Dynamic.ExpandoObject();
                                        foreach (var kw in dmil)
                                        {
                                            // Only indexes 1 to 20 are applied, and all of them
                                            // are stored together in CustomFields.
                                            if (kw.Key > 0 && kw.Key <= 20)
                                                foreach (var f in (IDictionary<string, object>)kw.Value)
                                                    ((IDictionary<string, object>)merged)[f.Key] = f.Value;
                                        }
                                        // CustomFields is set only when at least one index from 1
                                        // to 20 was found. Example: a row with only Attribute25
                                        // leaves CustomFields unchanged.
                                        if (((IDictionary<string, object>)merged).Count > 0)
                                            x.CustomFields = merged;
                                    }
                                }
                            }
                        }
                    }

                    // totransfer holds the row's transfer-out quantity from the request, so the
                    // row keeps it.
                    itm.U_TransferOutQty = totransfer;
                    // Each requested row records the pick order's DocNum.
                    itm.U_PickOrder = pickOrder.DocNum;
                }

                // Formatted values are not reloaded on save, so the raw values set above are what
                // get written.
                pickOrder.Save(k => k.AddValue("DoLoadFormattedValues", false));

                return new Model.BusinessItem.SubBusinessItemContainer();
            }
            catch (Exception e)
            {
                _log.Error(e, e.Message);
                throw;
            }
            finally
            {
                GC.Collect();
            }
        }


        /// <summary>
        /// Extension point whose body is empty; derived controllers may override it.
        /// </summary>
        protected virtual void SaveAdditionalMORLineFields(Model.BusinessItem.SubBusinessItemContainer itm, CylaLia.ProcessForce.API.Contracts.IAssociateTable itr)
        {

        }

        #endregion



    }

}
