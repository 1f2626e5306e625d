/*
 * Changes the picked quantity of one pick-list line and returns the updated pick-list document as
 * JSON. The request carries the document at index 0 and the changed line at index 1. The picked
 * delta is the line's Quantity minus PreviousQuantity, or the serial count when several serials
 * arrive joined by ';'. After catch-weight, SU and stock checks, the document's own line is
 * located and checkpoint validations run. Bin-enabled warehouses edit sublines and bin allocations
 * in memory, push a delta or an SU add action, then update the line totals. Other warehouses check
 * the open quantity, push under a lock, and hand non-SU cases to ProcessItemWorkflow; a print job
 * is started in the background when the request gets that far.
 */
using CylaLia.WebAPI.Managers;
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Services.PickAndPack;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Services.SUAction.Options;
using Force.DeepCloner;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading.Tasks;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        /// <summary>
        /// Returns an OK response with the document, an error response, a serial-selection workflow
        /// response, or the result of ProcessItemWorkflow; some checks throw instead.
        /// OnHandQuantity is read only when a serial item arrives without any serial number, and
        /// printerName goes to the background print and to ProcessItemWorkflow.
        /// </summary>
        [HttpPut]
        [Route("api/pickandpack/updatepicklist")]
        public HttpResponseMessage UpdatePickList(BusinessItemPlaceholder items, string printerName = "", string OnHandQuantity = "", bool UpdateByHand = false)
        {
            // The OK response built here is returned at the end only when no branch returns
            // earlier.
            var res = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Connection as WMSConnection;
            // The placeholder must hold at least two items: the whole pick-list document first,
            // then the single line being changed.
            var bip = items.BusinessItems[0];
            var line = items.BusinessItems[1];
            bool allowPickListWithEmptyBinLocation = bip["AllowPickListWithEmptyBinLocations"];

            // Only the presence of a ChangeBatch header counts, not its value. When it is present,
            // the available quantity comes from the line's OpenQuantity and a reversing delta
            // against the source batch is pushed as well.
            var hasSu = line.Header.Exists(k => k.Name.Equals("ChangeBatch", StringComparison.CurrentCultureIgnoreCase));

            // A value without ';' yields a one-item list, so a Count above 1 means several serial
            // numbers were scanned at once.
            var distNumbers = line.Header.GetValue<string>("DistNumber").Split(';').ToList();

            // A serial line carries at most one unit, so its quantity is clamped to the range 0 to
            // 1; for example 3 becomes 1 and -2 becomes 0.
            if (line["Type"] == "SN")
            {
                if (line.GetValue<double>("Quantity") > 1)
                    line["Quantity"] = 1;
                if (line.GetValue<double>("Quantity") < 0)
                    line["Quantity"] = 0;
            }

            // This is the line number sent by the client. It is used only to find the document
            // line and is then replaced by that line's own number.
            var fromWMSLineNum = line.Header.GetValue<int>("WMSLineNum");
            // Example: Quantity 5 with PreviousQuantity 3 gives a delta of 2, and DistNumber
            // "A;B;C" gives 3 whatever the quantities are. A negative value means the picked
            // quantity is being reduced.
            var fromQty = distNumbers.Count > 1 ? distNumbers.Count : line.Header.GetValue<double>("Quantity") -
                        line.Header.GetValue<double>("PreviousQuantity");

            var mngMethod = "";

            // IsInsideSU takes this by ref and may replace it, so after the call it holds the SU
            // code to pick into.
            string enableAreaCode = bip.Header["EnableAreaCode"];

            var isInsideSU = BusinessItemTools.IsInsideSU(bip, line, ref enableAreaCode);

            // True only when the line is inside an SU and names its own SU in a non-empty
            // EnableAreaCodeLine.
            bool addlineSU = isInsideSU && line.Header.Exists(k => k.Name.EqualsICIC("EnableAreaCodeLine")) && !string.IsNullOrEmpty(line.Header["EnableAreaCodeLine"]);
            // Catch-weight items are refused whenever any SU mode applies, before the zero-delta
            // shortcut is checked.
            if (connection.IsCatchWeightItem(line.Header.GetValue<string>("ItemCode"))
                && (bip.Header.GetValue<bool>("EnableArea")
                || isInsideSU
                || addlineSU))
            {
                res = ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));
                return res;
            }
            else if (fromQty == 0)
            {
                // A zero delta returns the document unchanged, with no validation, no push and no
                // print.
                res.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(bip, new JsonMediaTypeFormatter());
                return res;
            }

            // Reductions are refused in SU mode unless the line itself names an SU, for example a
            // delta of -1 with no EnableAreaCodeLine.
            if (isInsideSU && !addlineSU && fromQty < 0)
            {
                throw new Exception(Translator.Translate("Reduce quantity in SU mode is only available for SU items."));
            }

            // The SU's own row in the first child collection, matched by its ItemCode against the
            // SU code, is shown with a quantity of 1.
            if (isInsideSU)
                bip.Childs[0].Properties.FirstOrDefault(k => k.GetValue<string>("ItemCode").EqualsICIC(enableAreaCode))["DisplayQty"] = "1";

            // From here on, the line's Quantity holds the delta, not the new total, and newLineQty
            // later reads it from there.
            line["Quantity"] = fromQty;

            bool binEnabled = line["BinEnabled"];
            var binAbsEntry = line.GetValue<int>("BinAbsEntry");
            // documentLine is the document's own copy of the line, and all later state changes apply to
            // it. Its WMSLineNum replaces the client's, so the ERP push and the returned document
            // agree on the line.
            var documentLine = GetAddLineFromParent(connection, bip, binEnabled, binAbsEntry, fromWMSLineNum);

            fromWMSLineNum = documentLine.GetValue<int>("WMSLineNum");
            bip["OverriteWMSLineNum"] = fromWMSLineNum;

            // Units per measure of the document line. Catch-weight quantities are divided by it,
            // and sales-UoM quantities are multiplied by it.
            double numPerMsr = documentLine["NumPerMsr"];

            // qty starts as the delta in line units and becomes the base-unit delta further down.
            var qty = fromQty;
            // The document's DocEntry is used only for the Pkl2LinNum lookup; the pick entry taken
            // from the document line feeds everything else.
            var pickAbsEntry = bip.GetValue<int>("DocEntry");

            var stockQuantity = line["StockQuantity"];
            var itemCode = documentLine?.GetValue<string>("ItemCode");
            var isCatchWeightItem = connection.IsCatchWeightItem(itemCode);

            // For catch-weight items the delta is a weight turned into units; for example, 10 with
            // NumPerMsr 2.5 gives 4.
            var itemQty = isCatchWeightItem ? fromQty / numPerMsr : fromQty;

            // Both sides are rounded to the configured quantity precision first; with precision 2,
            // 4.004 against a stock of 4.00 is not over stock.
            if (Math.Round(itemQty, FormattingSapSettings.Manager.QtyPrecision) > Math.Round(stockQuantity, FormattingSapSettings.Manager.QtyPrecision))
            {
                // A pick above stock may pass only for items with ManageType N outside bins, and
                // then only through the minimum-stock test below. Every other over-stock case
                // throws.
                if (connection.GetManageType(itemCode).Equals("N") && !binEnabled)
                {

                    var item = connection.GetMinimumStockAttributes(itemCode);

                    // The minimum-level test applies only when both item flags read N; with any
                    // other flag the over-stock pick is not blocked here.
                    if (item.Header["BlockZeroQ"].ToString().Equals("N") &&
                         item.Header["ByWh"].ToString().Equals("N"))
                    {
                        var minLevel = (double)item.Header["MinLevel"];
                        // The stock is reduced by the absolute minimum level, and the sums are
                        // done in decimal. Example: stock 10, MinLevel 2 and itemQty 12 give an
                        // available 8, and 8 − 12 = −4 is below 2, so it throws.
                        var availableQuantity = (double)((decimal)stockQuantity - (minLevel < 0 ? (decimal)minLevel * decimal.MinusOne : (decimal)minLevel));
                        if ((decimal)availableQuantity - (decimal)itemQty < (decimal)minLevel)
                            throw new Exception(string.Format(Translator.Translate("Cannot pick more than {0}"), stockQuantity));
                    }
                }
                else
                {
                    throw new Exception(string.Format(Translator.Translate("Cannot pick more than {0}"), stockQuantity));
                }

            }


            if (documentLine != null)
            {
                // These references to the pick entry, pick line and base document are copied into
                // whichever delta is pushed below.
                var pickAbs = documentLine.GetValue<int>("PickAbsEntry");
                var pickLine = documentLine.GetValue<int>("PickLineNum");
                var baseDocEntry = documentLine.GetValue<int>("BaseDocEntry");
                var baseDocLineNum = documentLine.GetValue<int>("BaseDocLineNum");
                var baseDocumentType = documentLine.GetValue<int>("BaseDocumentType");
                string whsCode = documentLine.GetValue<string>("WhsCode");

                var itemDetails = Connection.GetItemDetails(itemCode);

                // ManageType chooses the branches below. S fills distNumber, B fills batchNumber,
                // and N uses the item code as the subline key.
                mngMethod = itemDetails.Header.GetValue<string>("ManageType");

                var useSalesUoM = CustomConfigurationManager.GetReader(connection).ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");
                // The sales-UoM conversion applies only when the config flag is on, the item is
                // not catch-weight, and the line's UoM differs from the item's inventory UoM.
                var useSalesUoMFromBaseDocument = useSalesUoM && !isCatchWeightItem
                    && !((string)documentLine["UoM"]).EqualsICIC(connection.GetInventoryUoM((string)documentLine.Properties["ItemCode"]));

                // Example: a delta of 2 with NumPerMsr 12 becomes 24 base units, and a
                // catch-weight delta of 10 with NumPerMsr 2.5 becomes 4.
                if (useSalesUoMFromBaseDocument)
                    qty = fromQty * numPerMsr;
                else if (isCatchWeightItem)
                    qty = fromQty / numPerMsr;

                // Serial items scanned in bulk count their serials, so "A;B;C" gives 3. Otherwise
                // this is the delta stored in the line's Quantity above.
                double newLineQty = mngMethod.EqualsICIC("S") && distNumbers.Count > 1 ? distNumbers.Count : line.GetValue<double>("Quantity");

                // The open quantity is converted to base units; it is used only by the check on
                // the bins-off path.
                double openQuantityBase = documentLine["OpenQuantity"] * numPerMsr;

                // Checkpoint validation runs before any state is changed. The checkpoint kind
                // comes from the management type.
                CheckPointValidationManager.Manager.ExecuteValidation(connection, this.Request, TransactionWMS.PickList, CheckPointValidationManager.Manager.GetCheckPointPickedType(mngMethod), bip, line, documentLine, documentLine.UserFields);

                // At most one of these two strings is filled, according to the management type.
                // Both stay empty for N items.
                string distNumber = string.Empty;
                string batchNumber = string.Empty;
                if (mngMethod.EqualsICIC("S"))
                    distNumber = line["DistNumber"];

                if (mngMethod.EqualsICIC("B"))
                    batchNumber = line["DistNumber"];

                // This is 0 when the line carries no AbsEntry. On the bins-off path it can be
                // replaced by the entry found for the serial number.
                int newDistAbsEntry = line.Header.Exists(k => k.Name.EqualsICIC("AbsEntry")) ? Convert.ToInt32(line["AbsEntry"]) : 0;

                // Set when several serials become separate one-unit sublines. The subline totals
                // update further down is then skipped.
                var splittedSerials = false;

                // A serial item that arrives without a serial number, a positive SysNumber or a
                // positive AbsEntry cannot be picked directly. It gets the serial-entry workflow
                // or an error, and nothing is changed.
                if (mngMethod.EqualsICIC("S") && string.IsNullOrEmpty(distNumber)
                    && !(line.Header.Exists(k => k.Name.EqualsICIC("SysNumber")) && line.Header["SysNumber"] > 0)
                    && !(line.Header.Exists(k => k.Name.EqualsICIC("AbsEntry")) && line.Header["AbsEntry"] > 0))
                {
                    // A positive on-hand count starts the serial wizard with that count, the
                    // line's open quantity and the SU the item belongs to.
                    var onHand = NumberParser.ParseToDouble(OnHandQuantity);
                    if (onHand > 0)
                    {
                        var openQuantity = line.GetValue<int>("OpenQuantity");
                        var suAbsEntry = BusinessItemTools.GetSUAbsEntry(bip, itemCode);
                        var workflow = EmptySerialManager.Manager.GetStandardSerializationWorkflow(this, line, Convert.ToInt32(onHand), openQuantity, 0, "EmptySerialWizzard.xml", false, suAbsEntry, false);
                        return ResponseTools.GetWorkflowResponse(workflow);
                    }

                    return ResponseTools.GetErrorResponse(Translator.Translate("No Serial Number selected"));
                }

                // On the bin-enabled path the document is changed in memory first, then the delta
                // is pushed. A failed push therefore throws after documentLine has already been changed.
                if (Connection.BinEnabled(whsCode))
                {
                    // A value of -1 is treated as no reference to an existing pick subline.
                    int pkl2LineNum = line.Header.GetValue<int>("Pkl2LinNum");
                    // When the client's Pkl2LinNum is on no subline, every subline still lacking
                    // the property gets the number looked up for this pick line, item, batch or
                    // serial entry, and bin.
                    if (pkl2LineNum != -1 && !documentLine.SubLines.Any(k => k.Properties.Exists(e => e.Name.EqualsICIC("Pkl2LinNum")) && k.GetValue<int>("Pkl2LinNum") == pkl2LineNum))
                    {
                        int pickLineNum = documentLine.GetValue<int>("PickLineNum");
                        // The entry is 0 for N items and the batch entry for B items; any other
                        // management type resolves a serial entry.
                        int snBEntry = mngMethod.EqualsICIC("N") ? 0 : mngMethod.EqualsICIC("B") ? connection.BatchAbs(itemCode, batchNumber) : connection.SerialAbs(itemCode, distNumber);
                        documentLine.SubLines.Where(k => !k.Properties.Exists(q => q.Name.EqualsICIC("Pkl2LinNum"))).ToList().ForEach(item =>
                        {
                            item["Pkl2LinNum"] = connection.GetPkl2LinNum(pickAbsEntry, pickLineNum, itemCode, snBEntry, binAbsEntry);
                        });
                    }

                    // The matching subline is searched for in this order: by Pkl2LinNum among
                    // non-SU sublines when inside an SU, by Pkl2LinNum when no batch change is
                    // involved, by item code and bin for N items, or by batch for non-catch-weight
                    // B items. If none matches, new sublines are created further down.
                    SubBusinessItemContainer subLine = null;
                    if (pkl2LineNum != -1 && isInsideSU)
                        subLine = documentLine.SubLines.FirstOrDefault(prp => !prp.Properties.Exists(k => k.Name.EqualsICIC("SUCode")) && prp.Properties["Pkl2LinNum"] == pkl2LineNum);
                    else if (pkl2LineNum != -1 && !hasSu)
                        subLine = documentLine.SubLines.FirstOrDefault(prp => prp.Properties["Pkl2LinNum"] == pkl2LineNum);
                    else if (mngMethod.EqualsICIC("N"))
                    {
                        subLine = documentLine.SubLines.Where(k => !k.Properties.Exists(w => w.Name.EqualsICIC("SuActionType")))
                            .FirstOrDefault(prp => prp.Properties["DistNumber"] == itemCode && prp["BinAbs"] == binAbsEntry);
                        // N items are keyed by item code, so the line's DistNumber is set to it.
                        // The release lookup and the new subline then use the same key.
                        line["DistNumber"] = itemCode;
                    }
                    else if (mngMethod.EqualsICIC("B") && !isCatchWeightItem)
                    {
                        subLine = documentLine.SubLines.FirstOrDefault(prp => prp.Properties["DistNumber"] == batchNumber);
                    }

                    // The quantity already picked on the subline is put in the same units as qty.
                    // For example, PickQtty 3 with the sales-UoM conversion and NumPerMsr 12 gives
                    // 36.
                    double pickedOnSubLine = subLine == null ? 0d : subLine["PickQtty"] * (useSalesUoMFromBaseDocument ? numPerMsr : 1d);

                    // This is the subline's new total in qty units; it is converted back to line
                    // units further down before it is stored.
                    var pickQuantity = qty + pickedOnSubLine;

                    // The picked total is taken across all dist numbers, because an empty filter
                    // is passed, while one release figure is limited to this dist number and bin.
                    double ordered = CylaLia.WebAPI.Tools.PickAndPackUnassignedManager.GetOrderedForLine(bip, pickAbs, pickLine);
                    double released = CylaLia.WebAPI.Tools.PickAndPackUnassignedManager.GetRelQuantityForLine(bip, pickAbs, pickLine);
                    double releasedForDistNumber = CylaLia.WebAPI.Tools.PickAndPackUnassignedManager.GetRelQuantityForLineAndDistNumber(bip, pickAbs, pickLine, line["DistNumber"], binAbsEntry);
                    double picked = CylaLia.WebAPI.Tools.PickAndPackUnassignedManager.GetPickedQuantityForLine(bip, pickAbs, pickLine, "");
                    // Catch-weight picked totals are turned from weight into units so that they
                    // match the ordered figure.
                    if (isCatchWeightItem)
                        picked = Math.Round(picked / numPerMsr, FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);

                    // Quantity released for this dist number and bin stays pickable. Example:
                    // ordered 10, picked 3 and released 4, of which 1 is for this batch, give 10 −
                    // (3 + 4 − 1) = 4.
                    double available = ordered - (picked + released - releasedForDistNumber);
                    if (hasSu)
                        available = line["OpenQuantity"];

                    // This divides only when both the raw sales-UoM flag and catch weight apply.
                    // For example, 10 with NumPerMsr 2.5 gives 4; otherwise the raw delta is
                    // compared.
                    itemQty = !(useSalesUoM && isCatchWeightItem) ? fromQty : fromQty / numPerMsr;

                    if (Math.Round(itemQty, FormattingSapSettings.Manager.QtyPrecision) > Math.Round(available, FormattingSapSettings.Manager.QtyPrecision))
                        throw new Exception(string.Format(Translator.Translate("Cannot pick more than {0}"), available.ToString()));

                    // Without a matching subline, one new subline is added for each ';'-separated
                    // dist number. The single-value case adds exactly one.
                    if (subLine == null)
                    {
                        string distNumberList = line["DistNumber"];
                        var serials = distNumberList.Split(';').ToList();
                        // With several serials each new subline holds one unit; for example "A;B"
                        // adds two sublines of quantity 1.
                        if (mngMethod.EqualsICIC("S") && newLineQty > 0 && serials.Count > 1)
                        {
                            newLineQty = 1;
                            splittedSerials = true;
                        }

                        // Each new subline starts as not yet in the database, with nothing
                        // released. LineId is the subline count before the add, so with 3 existing
                        // sublines the new one gets 3.
                        serials.ForEach(ser =>
                        {
                            var newLine = new SubBusinessItemContainer();
                            newLine["DistNumber"] = ser;
                            newLine["Quantity"] = newLineQty;
                            newLine["DisplayQty"] = newLineQty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                            newLine["BinAbs"] = binAbsEntry;
                            newLine["Location"] = binEnabled ? connection.BinCode(binAbsEntry) : whsCode;
                            newLine["Text"] = Translator.Translate("Quantity");
                            newLine["DbQty"] = 0d;
                            newLine["InDb"] = false;
                            newLine["LineType"] = "Item";
                            newLine["PickQtty"] = splittedSerials ? 1d : newLineQty;
                            newLine["RelQtty"] = 0d;
                            newLine["LineId"] = documentLine.SubLines.Count;
                            documentLine.SubLines.Add(newLine);

                            // The bin allocation is tied to its subline through the shared LineId;
                            // the update of an existing subline below finds it the same way.
                            if (binEnabled)
                            {
                                var binAllocation = new SubBusinessItemContainer();
                                binAllocation["BinAbsEntry"] = binAbsEntry;
                                binAllocation["Quantity"] = newLineQty;
                                binAllocation["LineId"] = newLine["LineId"];
                                documentLine.BinAllocations.Add(binAllocation);
                            }

                            // After the loop, subLine is the last subline created. The delta's
                            // SysNumber and RelQtty are read from it.
                            subLine = newLine;
                        });
                    }
                    else
                    {
                        // The delta is added to an existing subline and to its bin allocation if
                        // one exists. On the non-SU, non-split path the subline's Quantity is
                        // overwritten with pickQuantity further down.
                        subLine["Quantity"] += newLineQty;
                        var binAllocation = documentLine.BinAllocations.FirstOrDefault(k => k["LineId"] == subLine["LineId"]);
                        if (binAllocation != null)
                            binAllocation["Quantity"] += newLineQty;
                    }

                    var pickAndPackService =
                        PickAndPackFactory.GetPickAndPackDocumentService(connection, pickAbs, Translator);
                    // The delta carries the change both in line units (DeltaQuantity) and in base
                    // units (DeltaQuantityBaseUnit). SysNumber is 0 when the subline has none.
                    var pickAndPackDelta = new PickAndPackDelta()
                    {
                        PickAndPackEntry = pickAbs,
                        PickAndPackLineNum = pickLine,
                        BaseDocLineNum = baseDocLineNum,
                        BaseDocEntry = baseDocEntry,
                        BaseDocumentType = baseDocumentType,
                        DeltaQuantity = fromQty,
                        DeltaQuantityBaseUnit = qty,
                        ItemCode = itemCode,
                        Pkl2LinNum = pkl2LineNum,
                        MngMethod = mngMethod,
                        BinAbs = binAbsEntry,
                        WhsCode = whsCode,
                        UoMCode = (string)documentLine["UoM"],
                        NumPerMsr = numPerMsr,
                        BatchNumber = batchNumber,
                        SerialNumber = distNumber,
                        SysNumber = subLine.Properties.Exists(k => k.Name.EqualsICIC("SysNumber")) ? subLine["SysNumber"] : 0,
                        WMSLineNum = fromWMSLineNum,
                        RelQtty = subLine["RelQtty"],
                        UseSalesUoMFromBaseDocument = useSalesUoMFromBaseDocument
                    };

                    var documentsTools = new DocumentsTools();
                    var deltas = new List<PickAndPackDelta>();

                    if (hasSu)
                    {
                        // For a batch change, a deep copy with the negated delta against the
                        // source batch and bin is queued first. For example, a delta of 2 queues
                        // −2 on DistNumberSrc, and the original delta is not altered.
                        var changeDelta = pickAndPackDelta.DeepClone();
                        changeDelta.IsChangeDistNumber = true;
                        changeDelta.DeltaQuantity = fromQty * -1;
                        changeDelta.BatchNumber = line.Header["DistNumberSrc"];
                        changeDelta.BinAbs = line.Header["BinAbsEntrySrc"];
                        deltas.Add(changeDelta);
                    }

                    if (isInsideSU)
                    {
                        // Inside an SU the delta becomes an SU add action. It is validated and
                        // pushed through the activity push service instead of the pick service.
                        pickAndPackDelta.ActionType = SuActionType.Add;
                        pickAndPackDelta.SUCode = enableAreaCode;
                        var suActionTypeService =
                            StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(connection);
                        IActivityValidator<PickAndPackDelta> validator = new NewSUPickAndPackDeltaValidator();
                        IActivityPushService<PickAndPackDelta> activityPushService = new PickAndPackActivityPushService(validator,
                            suActionTypeService);

                        var codeGenerator = IRManager.GetIRCodegenerator();
                        // The SU's internal Code is looked up by its U_Code; single quotes in the
                        // SU code are doubled inside the SQL literal.
                        var code = connection.ExecuteScalar<string>(
                            $"SELECT \"Code\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = N'{pickAndPackDelta.SUCode?.Replace("'", "''")}'");
                        var addItemOptions = new AddItemToSUOptions()
                        {
                            Translator = Translator,
                            IRGCodeGenerator = codeGenerator,
                            Code = code,
                            DocumentsTools = documentsTools,
                            AllowPickListWithEmptyBinLocation = allowPickListWithEmptyBinLocation
                        };
                        var validationResult = activityPushService.Push(pickAndPackDelta,
                            Connection, addItemOptions);

                        // A failed SU validation returns its message as an error response; nothing
                        // below this point runs.
                        if (validationResult.Success == false)
                        {
                            return ResponseTools.GetErrorResponse(validationResult.ErrorMessage);
                        }

                        SUActionControllerTools.AddSUActionToBusinessObject(connection,
                            TransactionWMS.PickList, validationResult.Item.StorageUnitActions, bip, true);
                    }
                    else
                    {
                        // Outside an SU, the reversing delta if any and then the main delta are
                        // pushed in one call.
                        deltas.Add(pickAndPackDelta);
                        pickAndPackService.PushDelta(deltas, connection,
                            documentsTools, allowPickListWithEmptyBinLocation);
                    }

                    // Catch-weight lines with a weight are split into boxes. The new subline is
                    // dropped unless something is released on it, and all remaining sublines are
                    // marked as stored before the split.
                    if (line["QuantityCatchWeight"] > 0d && isCatchWeightItem)
                    {
                        var subLineExists = subLine.Properties.GetValue<double>("RelQtty") > 0;

                        if (!subLineExists)
                            documentLine.SubLines.Remove(subLine);

                        documentLine.SubLines.ForEach(k => k["InDB"] = true);

                        SplitIntoBoxex(line, numPerMsr, newLineQty, documentLine, subLine, false);

                        CatchWeightProcess(connection, line, fromQty, mngMethod, documentLine, subLine["DistNumber"]);
                    }

                    // pickQuantity is in base units when the sales UoM conversion applies, so it is
                    // converted back to line UoM. For catch-weight items, the delta is instead turned from
                    // weight into units before the line totals are updated.
                    if (!isCatchWeightItem && useSalesUoMFromBaseDocument)
                        pickQuantity = Math.Round(pickQuantity / numPerMsr, FormattingSapSettings.Manager.QtyPrecision,
                            MidpointRounding.AwayFromZero);

                    if (isCatchWeightItem)
                        fromQty = Math.Round(fromQty / numPerMsr, FormattingSapSettings.Manager.QtyPrecision,
                            MidpointRounding.AwayFromZero);

                    // The full delta list is passed here. Inside an SU it holds only the reversing
                    // batch delta, if there is one.
                    DoChangeDistNumber(connection, bip, documentLine, subLine, deltas);


                    if (!isInsideSU && !splittedSerials)
                    {
                        // Quantity and PickQtty both become the new total. RelQtty drops by the
                        // delta and never goes below 0, and it is reset to 0 when reducing without
                        // a Pkl2LinNum. Example: RelQtty 5 and a delta of 2 give 3, and a Quantity
                        // of 4 shows "4/7".
                        subLine.Properties["Quantity"] = subLine.Properties["PickQtty"] = pickQuantity;

                        subLine.Properties["RelQtty"] -= fromQty;
                        if (pkl2LineNum == -1 && fromQty < 0)
                            subLine.Properties["RelQtty"] = 0;

                        subLine.Properties["RelQtty"] = Math.Max(subLine.Properties["RelQtty"], 0);
                        subLine.Properties["DisplayQty"] = string.Format("{0}/{1}",
                            Math.Round(subLine.Properties["Quantity"], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
                            Math.Round(subLine.Properties["Quantity"] + subLine.Properties["RelQtty"], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));

                    }

                    // The document line moves by the delta in line units: Quantity up and
                    // OpenQuantity down, so a delta of -1 reverses both.
                    documentLine["Quantity"] += fromQty;

                    documentLine["OpenQuantity"] -= fromQty;

                    documentLine["DisplayQty"] = $"{Math.Round((double)documentLine["Quantity"], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{Math.Round((double)documentLine["Ordered"], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";
                    // The line is marked complete only when Quantity exactly equals Ordered, for
                    // example 10 of 10.
                    documentLine.Properties["Completed"] = (documentLine["Quantity"] == documentLine.Properties["Ordered"]) ? "1" : "0";

                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.PickList, bip, documentLine, connection);

                    CylaLia.WebAPI.Tools.PickAndPackUnassignedManager.AddOrRemoveUnasignedLineForDocument(bip, pickAbs, pickLine);

                    // Non-SU rows sort before SU rows, then incomplete rows before complete ones,
                    // then by first location. Clear and AddRange refill the same list, so bip
                    // carries the new order.
                    var orderedLines = bip.Childs[0].Properties.OrderBy(k => k.Properties.Exists(w => w.Name.EqualsICIC("ItemType")) && k["ItemType"] == "SU").ThenBy(prp => prp.Properties["Completed"]).ThenBy(prp => prp.Properties["FirstLocation"]).ToList();
                    bip.Childs[0].Properties.Clear();
                    bip.Childs[0].Properties.AddRange(orderedLines);

                }
                else
                {
                    // When over-picking is enabled, the base document's OrderedBaseDoc is added to
                    // the allowed quantity; otherwise nothing is added.
                    double overPicking = CustomConfiguration.ReadBoolValue("PickAndPackEnableOverPickingToBaseDocumentOpenQuantity") ? documentLine["OrderedBaseDoc"] : 0;

                    // Example: a delta of 3 with NumPerMsr 12 gives 36 base units. Against an open
                    // quantity of 2 × 12 = 24 with no allowance, this throws with 24. Catch-weight
                    // deltas are compared unconverted.
                    if (Math.Round((decimal)(isCatchWeightItem ? fromQty : fromQty * numPerMsr), FormattingSapSettings.Manager.QtyPrecision) >
                        Math.Round((decimal)openQuantityBase + (decimal)overPicking, FormattingSapSettings.Manager.QtyPrecision))
                        throw new Exception(string.Format(Translator.Translate("Cannot pick more than {0}"),
                            (openQuantityBase + overPicking).ToString()));
                    // The push runs inside a lock on the object LockObject returns for this
                    // request, so pushes that get the same object run one at a time.
                    lock (LockObject(Request))
                    {
                        try
                        {
                            // When the serial number resolves to a positive AbsEntry, the delta
                            // sends that entry and an empty serial number instead.
                            var sku = EmptySerialManager.Manager.GetDistNuberAbsEntryAndSerial(distNumber);
                            if (sku.AbsEntry > 0)
                            {
                                newDistAbsEntry = sku.AbsEntry;
                                distNumber = string.Empty;
                            }

                            var pkl2LineNum = line.Header.GetValue<int>("Pkl2LinNum");
                            var pickAndPackService =
                                PickAndPackFactory.GetPickAndPackDocumentService(connection, pickAbs, Translator);
                            // Unlike the bin-enabled delta, this one sends AbsEntry and carries no
                            // SysNumber or RelQtty.
                            var pickAndPackDelta = new PickAndPackDelta()
                            {
                                PickAndPackEntry = pickAbs,
                                PickAndPackLineNum = pickLine,
                                BaseDocumentType = (int)documentLine["BaseDocumentType"],
                                BaseDocLineNum = baseDocLineNum,
                                BaseDocEntry = baseDocEntry,
                                DeltaQuantity = fromQty,
                                DeltaQuantityBaseUnit = qty,
                                ItemCode = itemCode,
                                Pkl2LinNum = pkl2LineNum,
                                MngMethod = mngMethod,
                                BinAbs = binAbsEntry,
                                WhsCode = whsCode,
                                UoMCode = (string)documentLine["UoM"],
                                NumPerMsr = numPerMsr,
                                BatchNumber = batchNumber,
                                SerialNumber = distNumber,
                                WMSLineNum = fromWMSLineNum,
                                UseSalesUoMFromBaseDocument = useSalesUoMFromBaseDocument,
                                AbsEntry = newDistAbsEntry,
                            };

                            var documentsTools = new DocumentsTools();
                            if (isInsideSU)
                            {
                                pickAndPackDelta.ActionType = SuActionType.Add;
                                pickAndPackDelta.SUCode = enableAreaCode;
                                var suActionTypeService =
                                    StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(connection);
                                IActivityValidator<PickAndPackDelta> validator = new NewSUPickAndPackDeltaValidator();
                                IActivityPushService<PickAndPackDelta> activityPushService = new PickAndPackActivityPushService(validator,
                                    suActionTypeService);

                                var codeGenerator = IRManager.GetIRCodegenerator();
                                var code = connection.ExecuteScalar<string>(
                                    $"SELECT \"Code\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = N'{pickAndPackDelta.SUCode?.Replace("'", "''")}'");
                                var addItemOptions = new AddItemToSUOptions()
                                {
                                    Translator = Translator,
                                    IRGCodeGenerator = codeGenerator,
                                    Code = code,
                                    DocumentsTools = documentsTools,
                                    AllowPickListWithEmptyBinLocation = allowPickListWithEmptyBinLocation
                                };
                                var validationResult = activityPushService.Push(pickAndPackDelta,
                                    Connection, addItemOptions);

                                if (validationResult.Success == false)
                                {
                                    return ResponseTools.GetErrorResponse(validationResult.ErrorMessage);
                                }

                                SUActionControllerTools.AddSUActionToBusinessObject(connection,
                                    TransactionWMS.PickList, validationResult.Item.StorageUnitActions, bip, false);
                            }
                            else
                            {
                                // The single-delta overload is used because no batch-change delta
                                // is built on this path.
                                pickAndPackService.PushDelta(pickAndPackDelta, connection,
                                    documentsTools, allowPickListWithEmptyBinLocation);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from the push rolls back an open transaction and is
                            // returned as an error response. A failed SU validation returns
                            // earlier, without a rollback.
                            if (connection.InTransaction)
                                connection.EndTransaction(BoWfTransOpt.wf_RollBack);
                            return ResponseTools.GetErrorResponse("Error when updating pick: " + ex.Message);
                        }

                        // Outside an SU, the response comes from ProcessItemWorkflow with the same
                        // document and line. The totals update, the reorder and the print job
                        // below are skipped.
                        if (!isInsideSU)
                        {
                            var _items = new BusinessItemPlaceholder();
                            _items.BusinessItems.Add(bip);
                            _items.BusinessItems.Add(line);

                            return ProcessItemWorkflow(_items, printerName, "");
                        }

                        // The SU case updates the line totals, completion flag and row order as
                        // the bin-enabled path does, but does not refresh unassigned lines.
                        documentLine["Quantity"] += fromQty;
                        documentLine["OpenQuantity"] -= fromQty;

                        documentLine["DisplayQty"] = $"{Math.Round((double)documentLine["Quantity"], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{Math.Round((double)documentLine["Ordered"], FormattingSapSettings.Manager.QtyPrecision).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}";

                        documentLine.Properties["Completed"] = (documentLine["Quantity"] == documentLine.Properties["Ordered"]) ? "1" : "0";


                        ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.PickList, bip, documentLine, connection);

                        var orderedLines = bip.Childs[0].Properties.OrderBy(k => k.Properties.Exists(w => w.Name.EqualsICIC("ItemType")) && k["ItemType"] == "SU").ThenBy(prp => prp.Properties["Completed"]).ThenBy(prp => prp.Properties["FirstLocation"]).ToList();
                        bip.Childs[0].Properties.Clear();
                        bip.Childs[0].Properties.AddRange(orderedLines);
                    }
                }

                // The print runs on the thread pool and is not awaited. Failures are only logged,
                // so they never change the response.
                Task.Run(() =>
                {
                    try
                    {
                        var p = new Model.Printer.Printer("PickAndPack",
                            connection,
                            printerName,
                            false,
                            Model.Printer.PrinterDataType.Xml,
                            null);

                        p.PrintAfterAddDoc(pickAbs, "", 1, true);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, ex.Message);
                    }
                });
            }

            // The document goes back with every in-memory change made above, including any new row
            // order.
            res.Content = new ObjectContent<Model.BusinessItem.BusinessItem>(bip, new JsonMediaTypeFormatter());
            return res;
        }

    }
}
