/*
 * Moves storage units (SUs) and their content between a pick-and-pack or delivery document held as
 * a BusinessItem and the warehouse records behind it. Loading reads SU actions or IR records
 * through Connection and adds unit lines, item lines and sub-lines to the document. Removal turns
 * a unit's Create actions into negative PickAndPackDelta entries, pushes them to the pick service
 * and then cancels the actions. The static helpers reshape the same structures:
 * Childs[0].Properties holds the document lines, LicensePlates holds the units with nested units
 * inside them, and sub-lines hold batch, serial and bin detail.
 */
using System;using System.Collections.Generic;using System.Collections.Immutable;using System.Linq;using System.Linq.Expressions;using System.Text;using System.Text.RegularExpressions;using System.Threading.Tasks;
using CylaLia.Base;using CylaLia.Base.CustomConfig; using CylaLia.Base.Extensions; using CylaLia.Base.Extensions.Warehouse; using CylaLia.Base.SU;using CylaLia.Base.Tools;using CylaLia.Connection;using CylaLia.Tools.Documents;using CylaLia.Tools.WMSConfiguration;using CylaLia.WebAPI.Model.BusinessItem;using CylaLia.WebAPI.Model.BusinessItem.Base;using CylaLia.WebAPI.Model.Placeholders;using CylaLia.WebAPI.Tools.Extensions; using CylaLia.WMS.API.Services.PickAndPack;using CylaLia.WMS.API.Services.SUAction;using CylaLia.WMS.API.Tools;
namespace CylaLia.WebAPI.Tools{ internal partial class SUPickAndPackTools { public SUPickAndPackTools(WMSConnection connection) { this.Connection = connection; }
 /// <summary>
 /// Every instance method reads this connection. The constructor sets it, and the public setter
 /// lets it be replaced later.
 /// </summary>
 public WMSConnection Connection { get; set; }
 /// <summary>
 /// Adds the SU actions already stored for this pick-and-pack document to bi. When the service
 /// returns null or no actions, bi is left untouched.
 /// </summary>
 public void LoadSUsToPickAndPack(Model.BusinessItem.BusinessItem bi,int pickAndPackdocEntry,TransactionWMS transaction,bool hideSuOnList,bool updateParent = true) {
 var logic = CylaLia.WMS.API.Services.SUAction.StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(Connection);
 // Actions come back grouped per transaction. This differs from the removal path, which asks for
 // every action of one SU code.
 var actions = logic.GetByTransactionGroupped(pickAndPackdocEntry, Connection);
 if (actions == null || !actions.Any()) return;
 SUActionControllerTools.AddSUActionToBusinessObject(Connection,transaction,actions, bi, updateParent);
  } public void RemoveSUsFromPickAndPack(Model.BusinessItem.BusinessItem bi, string SUCode, int pickAndPackDocEntry, bool allowPickListWithEmptyBinLocations = false) { var logic = CylaLia.WMS.API.Services.SUAction.StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(Connection); var actions = logic.GetByTransactionAll(SUCode, pickAndPackDocEntry, Connection); if (actions == null || !actions.Any()) return; var deltas = RemoveSUActionToPickAndPackBusinessObject(Connection, actions, bi);
 // The deltas above were computed from bi while the actions still existed. The service for this
 // pick document receives them first, and only after PushDelta returns does the loop cancel each
 // action.
 var pickService = CylaLia.WMS.API.Services.PickAndPack.PickAndPackFactory.GetPickAndPackDocumentService(Connection, pickAndPackDocEntry, null);
 var docTools = new DocumentsTools();
 pickService.PushDelta(deltas, Connection, docTools, allowPickListWithEmptyBinLocations); foreach (var action in actions) logic.Cancel(action, Connection);
}
 /// <summary>
 /// Builds one reverse delta per Create action and edits bi's line quantities along the way.
 /// Nothing, Place, Group and any other action type change neither bi nor the result.
 /// </summary>
 public static List<PickAndPackDelta> RemoveSUActionToPickAndPackBusinessObject(WMSConnection conn, IEnumerable<StorageUnitAction> suactionLines ,Model.BusinessItem.BusinessItem bi) { var deltas = new List<PickAndPackDelta>(); var sUManager = new CylaLia.Base.SU.SUManager(conn); foreach (var suactionLine in suactionLines) {
 switch (suactionLine.ActionType)
 {
 case SuActionType.Nothing:
 break;
 // A Create action put content into the unit, so removing it is the only case that must give
 // quantity back to the pick line.
 case SuActionType.Create:

 deltas.Add(RemoveItemDetailsToBusinessItem(conn, bi, suactionLine));
 break;
 case SuActionType.Place:
 break;
 case SuActionType.Group:
 break;
 default:
 break;
 }


 } var clean = deltas.Where(k => k != null).ToList();
 // Nulls are filtered out here; a null comes from an action whose document line could not be
 // found. The method below finds the unit in bi.LicensePlates by SUCode, then finds the matching
 // document line.
 return clean; } private static PickAndPackDelta RemoveItemDetailsToBusinessItem(WMSConnection conn, Model.BusinessItem.BusinessItem bi, StorageUnitAction suactionLine) { var su = bi.LicensePlates.Where(k=>k["SUCode"]==suactionLine.SUCode).FirstOrDefault();
// FindLineInParent is tried first. If it finds nothing, FindLineInParentWithoutBinChecking relaxes
// the bin condition, so an action on a different bin can still match the line.
var lineParent = bi.Childs[0].Properties.FirstOrDefault(SUActionTools.FindLineInParent(suactionLine));
if (lineParent == null)
 lineParent = bi.Childs[0].Properties.FirstOrDefault(SUActionTools.FindLineInParentWithoutBinChecking(suactionLine));


 // Returning null here leaves bi unchanged for this action, and the caller drops the null.
 if (lineParent == null)
 return null; var subLineParent = su.Childs[0].Properties.Where(k => k["WMSLineNum"] == lineParent["WMSLineNum"]).FirstOrDefault();
 // When both are set, the batch number wins over the serial number.
 var batchOrSerial = !string.IsNullOrEmpty(suactionLine.BatchNumber) ? suactionLine.BatchNumber : suactionLine.SerialNumber;
 string lineManageTypeWms = SUActionTools.GetManageTypeWMS(lineParent.Properties.Exists(k => k.Name.EqualsICIC("MngTypeWms")) ? lineParent.GetValue<string>("MngTypeWms") : lineParent.GetValue<string>("ManageType"));
 // Items with no batch or serial management store the item code in DistNumber, so the sub-line
 // search below matches on ItemCode instead.
 if (lineManageTypeWms.EqualsICIC("None"))
 { batchOrSerial = lineParent["ItemCode"];
 }
 var absDocNeeded = suactionLine.BinAbs > 0;



 // The distribution sub-line must match the batch, serial or item code; a sub-line whose BinAbs
 // equals the action's bin is preferred. If nothing matches, the next lines dereference null.
 var dSubLineParent = lineParent.SubLines.FirstOrDefault(k => k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial) && (k.Properties.Exists(w => w.Name.EqualsICIC("BinAbs")) ? k.GetValue<int>("BinAbs") == suactionLine.BinAbs : true));
 if (dSubLineParent == null)
 dSubLineParent = lineParent.SubLines.FirstOrDefault(k => k.GetValue<string>("DistNumber").EqualsICIC(batchOrSerial));

 // A NumPerMsr of 0 is treated as 1 so the division below never divides by zero.
 var num = lineParent["NumPerMsr"] != 0 ? lineParent["NumPerMsr"] : 1;

 // The action holds base units, which are converted here to the line's unit. For example,
 // QuantityBaseUnit 12 with NumPerMsr 6 gives qty 2.
 var qty = suactionLine.QuantityBaseUnit / num;
 // QuantityInSu is only adjusted on sub-lines that carry that property.
 if (dSubLineParent.Properties.Exists(k => k.Name.EqualsICIC("QuantityInSu"))) dSubLineParent["QuantityInSu"] -= qty;

 var revDelta = GetRevDelta(conn,suactionLine.SUCode, lineParent, lineManageTypeWms, dSubLineParent, num, qty);

 // With qty 2, a line showing Quantity 5 and OpenQuantity 1 ends with Quantity 3 and OpenQuantity
 // 3. The removed amount goes back to open.
 lineParent["Quantity"] -= qty;
 lineParent["OpenQuantity"] += qty;
 return revDelta; }
 /// <summary>
 /// useSalesUoM is true only when the configuration flag is set, the item is not catch weight, and
 /// the line's UoM differs from the item's inventory UoM, compared case-insensitively.
 /// </summary>
 private static PickAndPackDelta GetRevDelta(WMSConnection conn, string suCode,SubBusinessItemContainer lineParent, string lineManageTypeWms, SubBusinessItemContainer subLineParent, dynamic numPerMsr, dynamic quantity) { var useSalesUoM = CustomConfigurationManager.GetReader(conn).ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument") && !ItemsExtensions.IsCatchWeightItem(conn, (string)lineParent.Properties["ItemCode"]) && !((string)lineParent["UoM"]).EqualsICIC(ItemsExtensions.GetInventoryUoM(conn, (string)lineParent.Properties["ItemCode"]));
 // The pick entry, pick line and base document fields are copied as they are from the line, so the
 // delta addresses the same pick line the content came from.
 int p = Convert.ToInt32(lineParent["WMSLineNum"]); var pickAbsEntry = lineParent.GetValue<int>("PickAbsEntry"); var pickLineNum = lineParent.GetValue<int>("PickLineNum");
 var baseDocEntry = lineParent.GetValue<int>("BaseDocEntry");
 var baseDocNum = lineParent.GetValue<int>("BaseDocLineNum");
 var baseDocType = lineParent.GetValue<int>("BaseDocumentType");
 var whsCode = lineParent.GetValue<string>("WhsCode");
 var itemCode = lineParent.GetValue<string>("ItemCode");
 var manageType = SUActionTools.GetManageType(lineManageTypeWms);
 var serialNumber = string.Empty;
 // Only SN lines fill SerialNumber and only BN lines fill BatchNumber; otherwise both stay empty.
 // Pkl2LinNum falls back to -1, and the bin comes from BinAbs or, if that property is absent,
 // BinAbsEntry.
 var batchNumber = string.Empty; if (lineManageTypeWms.EqualsICIC("SN")) serialNumber = subLineParent["DistNumber"]; if (lineManageTypeWms.EqualsICIC("BN")) batchNumber = subLineParent["DistNumber"]; var pkl2LinNum = subLineParent.Properties.Exists(k => k.Name.EqualsICIC("Pkl2LinNum")) ? subLineParent.GetValue<int>("Pkl2LinNum") : -1; int binAbsEntry = (int)(subLineParent.Properties.Exists(k => k.Name.EqualsICIC("BinAbs")) ? subLineParent["BinAbs"] : subLineParent["BinAbsEntry"]);
 // The delta is a negative Create: both quantity fields carry minus the removed line quantity, in
 // document and in base units, so pushing it takes that amount back off the pick. For example, 10
 // base units with NumPerMsr 5 gives DeltaQuantity -2 and DeltaQuantityBaseUnit -10.
 var extendedInfo = new PickAndPackDelta
 {
 ActionType=SuActionType.Create,
 PickAndPackEntry = pickAbsEntry,
 PickAndPackLineNum = pickLineNum,
 BaseDocumentType = baseDocType,
 BaseDocLineNum = baseDocNum,
 BaseDocEntry = baseDocEntry,
 DeltaQuantity = -1 * quantity,
 DeltaQuantityBaseUnit = -1 * quantity * numPerMsr,
 ItemCode = itemCode,
 Pkl2LinNum = pkl2LinNum,
 MngMethod = manageType,
 BinAbs = binAbsEntry,
 WhsCode = whsCode,
 UoMCode = lineParent["UoM"],
 NumPerMsr = numPerMsr,
 BatchNumber = batchNumber,
 SerialNumber = serialNumber,
 WMSLineNum = p,
 UseSalesUoMFromBaseDocument = useSalesUoM,
 SUCode=suCode,
 PreAllocated = true 
 };
 return extendedInfo;
 }
 
 /// <summary>
 /// itemsToKeep is a comma-separated list of item codes. A null or empty list returns at once and
 /// keeps every line.
 /// </summary>
 public static void RemoveUnnecessaryItemsFromSU(LicensePlate su, string itemsToKeep)
 {
 var suItemsToKeepString = itemsToKeep;
 if (string.IsNullOrEmpty(suItemsToKeepString)) return;
 // The parts are not trimmed, so "A, B" keeps "A" and " B" with its leading space. Matching is
 // exact and case-sensitive.
 var suItemsToInclude = suItemsToKeepString.Split(',').ToImmutableHashSet(); RemoveUnnecessaryItemsFromSU(suItemsToInclude, su);
 }

 private static void RemoveUnnecessaryItemsFromSU(ImmutableHashSet<string> itemsToInclude, LicensePlate su)
 {
 // Lines in STU, which stand for nested units, always stay. Any other line stays only if its
 // ItemCode is in the set. The recursion below applies the same rule at every nesting depth.
 su.Childs[0].Properties.RemoveAll(x => x.GetValue<string>("UoM") != "STU" && !itemsToInclude.Contains(x.GetValue<string>("ItemCode")));
 foreach (var licensePlate in su.LicensePlates)
 {
 RemoveUnnecessaryItemsFromSU(itemsToInclude, licensePlate);
 }
 } public void LoadSUsToDelivery(global::CylaLia.WebAPI.Model.BusinessItem.BusinessItem bi, int docEntry, bool hideSuOnList,int docType = 1) { var irManager = new IRManager(Connection); var suManager = new SUManager(Connection); var tools = new SUTools { Connection = this.Connection }; if (docEntry <= 0) return; var IRCode = irManager.GetIRCode(docEntry,docType); if (!string.IsNullOrEmpty(IRCode)) {/// get SU lines from IR; 
 // Each unit listed on the IR is loaded with all its content selected (SelectedQty equals Quantity
 // on lines and sub-lines). It is shown either as one STU line of type SU with quantity 1 or, when
 // hideSuOnList is set, as its item lines. Ordered is set to 1 only when the last added line is an
 // STU line that has that property.
 var suCodes = irManager.GetSUCodesFromIR(IRCode); foreach (var suCode in suCodes) { var su = suManager.GetSU(suCode, false); su["InDb"] = true; su["CardCode"] = bi["CardCode"]; su["BaseDocEntry"] = docEntry; su.Childs[0].Properties.ForEach(k =>
 { k["SelectedQty"] = k["Quantity"]; k.SubLines.ForEach(z => z["SelectedQty"] = z["Quantity"]);
 }); bi.LicensePlates.Add(su); if (!hideSuOnList) BusinessItemTools.AddLineToBusinessItem(bi.Childs[0], su["SUCode"], su.Childs[0].Properties.FirstOrDefault()["ItemCode"], su["WhsCode"], su["WhsCode"], bi["CardCode"], "1", "STU", "SU", -1, -1, 1, 0, 1, "", "1"); else tools.AddSUItemsToDocument(su, bi); var lastLine = bi.Childs[0].Properties.LastOrDefault(); if (lastLine["UoM"] == "STU" && lastLine.Properties.Exists(k => k.Name.EqualsICIC("Ordered"))) lastLine["Ordered"] = 1.0; }

 // Lines with an empty U_LplCode belong to no unit. They are added as loose content, quantity by
 // quantity, onto the document's item lines.
 var queryResult = -1; var linesFromIr = Connection.ExecuteList("SELECT * FROM \"@CT_WMS_IRG1\" WHERE \"Code\" = '" + IRCode.Replace("'", "''") + "' AND \"U_LplCode\" = ''", ref queryResult); foreach (var line in linesFromIr) { var itmCode = line.Header.GetValue<string>("U_ItemCode"); var suCodeOriginal = line.Header.GetValue<string>("U_OriginalSU");
 var docLineNum = line.Header.GetValue<int>("U_DocLineId"); var whsCode = line.Header.GetValue<string>("U_WhsCode");
 // The IR may record a bin code in U_WhsCode. The document line then gets the bin's warehouse, and
 // the bin is kept for the allocation below.
 var docWhsCode = whsCode; var isBin = WarehouseExtensions.IsBin(Connection, whsCode); if (isBin) docWhsCode = WarehouseExtensions.WhsCodeFromBin(Connection, whsCode);

 var qty = line.Header.GetValue<double>("U_Quantity");
 var itm = ItemsExtensions.GetItemDetails(Connection, itmCode); if (itm == null) continue; var manageType = itm.Header.GetValue<string>("ManageType");


 // The first lookup matches the item and the line number. If it fails, or if the item code matched
 // only when case is ignored, any line with the same item code is taken instead.
 var foundLine = bi.Childs[0].Properties.FirstOrDefault(ln => string.Equals(ln["ItemCode"], itmCode, StringComparison.InvariantCultureIgnoreCase) && ln["WMSLineNum"] == docLineNum); if (foundLine == null || foundLine["ItemCode"] != itmCode) foundLine = bi.Childs[0].Properties.FirstOrDefault(ln => string.Equals(ln["ItemCode"], itmCode, StringComparison.InvariantCultureIgnoreCase)); if (foundLine != null) {
 // The same qty is added to Quantity and to QuantityBaseUnits. When no line matches, a new IT line
 // is created with qty and looked up again so that sub-lines can be attached to it.
 foundLine["Quantity"] += qty;foundLine["QuantityBaseUnits"] += qty;}else { BusinessItemTools.AddLineToBusinessItem(bi.Childs[0], itmCode, itm.Header["ItemName"],docWhsCode, docWhsCode, bi["CardCode"], $"{qty}/{qty}", itm.Header["UoM"], "IT", -1, -1, qty, 0, qty, "", "1", itm.Header["ManageType"]); foundLine = bi.Childs[0].Properties.FirstOrDefault(ln => string.Equals(ln["ItemCode"], itmCode, StringComparison.InvariantCultureIgnoreCase)); } var suLine = new SubBusinessItemContainer(); suLine.Properties.Add(new BusinessProperty { Name = "SerialNumber", Value = line.Header.GetValue<string>("U_DistNumber") }); suLine.Properties.Add(new BusinessProperty { Name = "Quantity", Value = qty }); suLine.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = qty }); suLine.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = line.Header.GetValue<string>("U_DistNumber") }); suLine.Properties.Add(new BusinessProperty { Name = "OriginalSU", Value = line.Header.GetValue<string>("U_OriginalSU") }); suLine.Properties.Add(new BusinessProperty { Name = "OriginalSULn", Value = line.Header.GetValue<int>("U_OriginalSULn") }); suLine.Properties.Add(new BusinessProperty { Name = "OriginalSUQty", Value = line.Header.GetValue<double>("U_OriginalSUQty") }); suLine.Properties.Add(new BusinessProperty { Name = "DisplayQty", Value = qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo) ?? "" });
 // AbsEntry is only filled for serial (S) or batch (B) managed items; other items leave it unset.
 if (manageType.EqualsICIC("S"))suLine["AbsEntry"] = WarehouseExtensions.SerialAbs(Connection, itmCode, line.Header.GetValue<string>("U_DistNumber")); else if (manageType.EqualsICIC("B")) suLine["AbsEntry"] = WarehouseExtensions.BatchAbs(Connection, itmCode, line.Header.GetValue<string>("U_DistNumber"));
 // LineId is the sub-line's index, so the first one gets 0. The bin allocation copies that LineId
 // to tie itself to the sub-line, and BinAbs is -1 when no bin applies.
 foundLine.SubLines.Add(suLine); suLine["LineId"] = (foundLine.SubLines.Count - 1); if (isBin) { var suLineBin = new SubBusinessItemContainer(); suLineBin["BinAbsEntry"] = WarehouseExtensions.BinAbsEntry(Connection, whsCode, docWhsCode); suLineBin["BinCode"] = WarehouseExtensions.BinCode(this.Connection, suLineBin.GetValue<int>("BinAbsEntry")); suLineBin["Quantity"] = qty; suLineBin["QuantityBaseUnits"] = qty; suLineBin["LineId"] = suLine["LineId"]; foundLine.BinAllocations.Add(suLineBin); suLine["BinAbs"] = suLineBin["BinAbsEntry"]; } else { suLine["BinAbs"] = -1;
 }
 } SetUnitLinesAbsID(bi, docEntry); } }
 /// <summary>
 /// Looks up the IR for this DocEntry under document type -4 and sets its status to C. When no IR
 /// code is found, nothing is written.
 /// </summary>
 public void CloseSUPick(int docEntry) { var irManager = new IRManager(Connection); string IRCode = irManager.GetIRCode(docEntry, -4);
 if (!string.IsNullOrEmpty(IRCode)) {
 // Single quotes in the code are doubled so that the value stays inside the SQL string literal.
 Connection.ExecuteQuery($"UPDATE \"@CT_WMS_OIRG\" SET \"U_Status\" ='C' WHERE \"Code\" = '{IRCode.Replace("'", "''")}'");
 }}
 /// Gives the document's lines without sAbsID (those a unit adds: its STU line, or content lines filling no order line) the document's DocEntry,
 /// as the order's lines carry theirs, so the item scan (scanner/docdetails) neither fails on them nor takes them for the line of an item not on the orders (sAbsID 0).
 public static void SetUnitLinesAbsID(BusinessItem document, int docEntry) =>
     document.Childs[0].Properties.Where(l => !l.Properties.Exists(p => p.Name.EqualsICIC("sAbsID"))).ToList().ForEach(l => l["sAbsID"] = docEntry);
 /// <summary>
 /// Builds a new BusinessItem with the parent's header, units, workflow id and lines for display.
 /// When a connection is given, each line's FirstLocation is refreshed from the FIFO bin lookup.
 /// </summary>
 public static BusinessItem GetDisplayData(Model.BusinessItem.BusinessItem parent, WMSConnection connection = null) { var transactionWMS = BusinessItemTools.GetTransactionWMS(parent);
 var sentBI = new Model.BusinessItem.BusinessItem();
 sentBI.Childs.Add(new SubBusinessItem());
 sentBI.Header.AddRange(parent.Header);
 sentBI.LicensePlates.AddRange(parent.LicensePlates);


 sentBI.WorkflowID = parent.WorkflowID;
 parent.Childs[0].Properties.ForEach(sbi => {
 // The line objects themselves are added, not copies, so the FirstLocation update below also
 // changes the parent's lines.
 sentBI.Childs[0].Properties.Add(sbi);
 if (connection != null) {
 string binFIFO = ItemQuantityTools.ManageBatch.Manager.GetNextBinForItemWithFIFO(transactionWMS, connection, sbi["ItemCode"],sbi["WhsCode"],
 parent);
 // An empty FIFO result writes back the line's current FirstLocation instead of clearing it.
 if (!string.IsNullOrEmpty(binFIFO)) sbi.Properties["FirstLocation"] = binFIFO;
 else sbi.Properties["FirstLocation"] = sbi.GetValue<string>("FirstLocation");
 }
 });
 return sentBI;
 }
 /// <summary>
 /// Returns the content taken out of a partially used unit as OUT lines. A header without SUAction,
 /// or any action other than PartialSUTakeContentFromSU, gives an empty list. Each sub-line with
 /// SelectedQty above 0 yields one line taken from the unit's BinCode, or from its WhsCode when
 /// BinCode is empty.
 /// </summary>
 public static List<SimpleBusinessItem> RecalculatePartialSU(Model.BusinessItem.BusinessItem su) { var takenLines = new List<SimpleBusinessItem>(); if (su.Header.Count(pr => pr.Name.Equals("SUAction", StringComparison.InvariantCultureIgnoreCase)) == 0) return takenLines; var suAction = (OutSUAction)su.Header.GetValue<int>("SUAction"); switch (suAction) { case OutSUAction.PartialSUTakeContentFromSU: foreach (var itm in su.Childs[0].Properties) { foreach (var ln in itm.SubLines) { var qty = ln.GetValue<double>("SelectedQty"); var totQty = ln.GetValue<double>("Quantity"); if (qty > 0) { string whsCode = su.Header.GetValue<string>("BinCode"); if (string.IsNullOrEmpty(whsCode)) whsCode = su.Header.GetValue<string>("WhsCode");
 var lineData = new SimpleBusinessItem(); lineData.Header.Add(new BusinessProperty { Name = "ItemCode", Value = itm.GetValue<string>("ItemCode") }); lineData.Header.Add(new BusinessProperty { Name = "WhsCode", Value = whsCode }); lineData.Header.Add(new BusinessProperty { Name = "SUCode", Value = "" }); lineData.Header.Add(new BusinessProperty { Name = "SULine", Value = "" }); lineData.Header.Add(new BusinessProperty { Name = "SULineQty", Value = qty }); lineData.Header.Add(new BusinessProperty { Name = "Direction", Value = "OUT" }); lineData.Header.Add(new BusinessProperty { Name = "DocLineNum", Value = -1 });
 // The original unit, line and full sub-line quantity are kept alongside the taken amount. For
 // example, a sub-line with Quantity 10 and SelectedQty 4 gives SULineQty 4 and OriginalSUQty 10.
 lineData.Header.Add(new BusinessProperty { Name = "OriginalSU", Value = su.Header.GetValue<string>("Code") }); lineData.Header.Add(new BusinessProperty { Name = "OriginalSULn", Value = itm.GetValue<int>("WMSLineNum") }); lineData.Header.Add(new BusinessProperty { Name = "OriginalSUQty", Value = ln.GetValue<double>("Quantity") }); lineData.Header.Add(new BusinessProperty { Name = "DistNumber", Value = ln.GetValue<string>("DistNumber") });
 takenLines.Add(lineData); } } } break;
 }

 return takenLines; }
 public static void RenumerateWMSLineNumSU(Model.BusinessItem.BusinessItem bis) { var docLines = bis.Childs[0].Properties.Where(k => k.GetValue<string>("ItemType") != "SU").ToList(); var docSuLines = bis.Childs[0].Properties.Where(k => k.GetValue<string>("ItemType") == "SU").ToList(); var WMSLineNum = 0; if (docSuLines.Count > 0) {
 WMSLineNum = docLines.Count > 0 ? docLines.Max(p => p.GetValue<int>("WMSLineNum")) : 0;
 docSuLines.ForEach(w => w["WMSLineNum"] = ++WMSLineNum);
 }}
 /// <summary>
 /// BusinessItems[0] is the document and BusinessItems[1] the unit being moved. Only a child whose
 /// DocumentType is SU is handled; anything else returns the document unchanged.
 /// </summary>
 public static BusinessItem MoveIntoSubSU(BusinessItemPlaceholder bis) { var bi = bis.BusinessItems[0]; var child = bis.BusinessItems[1]; if (child["DocumentType"].ToString().Equals("SU", StringComparison.InvariantCultureIgnoreCase)) {
 var fatherSU = bi.LicensePlates.FirstOrDefault(su => ((BusinessItem)su)["Code"].Equals(child["Code"], StringComparison.InvariantCultureIgnoreCase));
 // Parent is trimmed before the lookup. GetStageLicencePlate searches units at any depth and
 // reports the depth through lvl.
 child["Parent"] = child.GetValue<string>("Parent", null).Trim(); object lvl = 0; LicensePlate parentSU = (LicensePlate)DocumentsTools.GetStageLicencePlate(bi, child["Parent"], ref lvl);
 // The top-level entry for the child is removed, and a copy is added under the parent unless an
 // equal unit is already there. The parent also gets an STU line for it with quantity "1" as a
 // string.
 if (parentSU != null) { bi.LicensePlates.Remove(fatherSU); if (!parentSU.LicensePlates.Exists(k => k.Equals(child))) { parentSU.LicensePlates.Add(new LicensePlate(child)); var suLine = new SubBusinessItemContainer(); suLine.Properties.Add(new BusinessProperty { Name = "ItemType", Value = "SU" }); suLine.Properties.Add(new BusinessProperty { Name = "ItemCode", Value = child["Code"] });
 suLine.Properties.Add(new BusinessProperty { Name = "UoM", Value = "STU" }); suLine.Properties.Add(new BusinessProperty { Name = "Quantity", Value = "1" });
 // The new line takes the parent's highest WMSLineNum plus one, or 0 when the parent has no lines.
 int nextWMSLineNum = 0; if (parentSU.Childs[0].Properties.Count > 0) { nextWMSLineNum = parentSU.Childs[0].Properties.Max(p => p.GetValue<int>("WMSLineNum")); nextWMSLineNum++; } suLine.Properties.Add(new BusinessProperty { Name = "wmsLineNum", Value = nextWMSLineNum });

 parentSU.Childs[0].Properties.Add(suLine);
 lvl = 0; LicensePlate subLvlSU = (LicensePlate)DocumentsTools.GetStageLicencePlate(bi, child["Code"], ref lvl);
 var lvlLine = bi.Childs[0].Properties.Where(k => k["ItemCode"] == child["Code"]).FirstOrDefault();
 // The child's document line is indented by two spaces per nesting level, so lvl 2 gives four
 // leading spaces. Trim first removes any earlier indent.
 if (lvlLine != null) { lvlLine["ItemCode"] = string.Empty.PadLeft((int)lvl * 2) + lvlLine.GetValue<string>("ItemCode").Trim(); lvlLine["ItemName"] = string.Empty.PadLeft((int)lvl * 2) + lvlLine.GetValue<string>("ItemName").Trim(); }
 var subSU = bi.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode").Trim().EqualsICIC(child.GetValue<string>("Code", null))).FirstOrDefault();
  var fatherLine = bi.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode").Trim().EqualsICIC(parentSU.GetValue<string>("Code", null))).FirstOrDefault();
 // Lookups trim ItemCode because of that indent. The child's line is then moved to sit directly
 // after its parent's line.
 if (subSU != null && fatherLine!=null) { bi.Childs[0].Properties.Remove(subSU); bi.Childs[0].Properties.Insert(bi.Childs[0].Properties.IndexOf(fatherLine) + 1, subSU); } } } }
 return bi; }
 /// <summary>
 /// Cancels all the given actions in one call to the service.
 /// </summary>
 internal static void RemoveExistingSUFromDatabase(WMSConnection conn, List<StorageUnitAction> actionsToDelete, IStorageUnitActionTypeService suService) { suService.CancelMany(actionsToDelete, conn);
 }
 internal void RemoveSublinesWithZeroQuantity(Model.BusinessItem.BusinessItem value, bool allowPickListWithEmptyBinLocations)
 {
 // Nothing is removed unless allowPickListWithEmptyBinLocations is true. Lines without ItemType
 // count as item lines, and only SU lines are skipped.
 if (!allowPickListWithEmptyBinLocations) return; var subLinesToCheck = value.Childs[0].Properties.Where(k => !k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) || !k.GetValue<string>("ItemType").EqualsICIC("SU")); foreach (var subLineToCheck in subLinesToCheck) {
  // Only sub-lines of type Item with Quantity 0 or less are dropped; other sub-line types stay.
  subLineToCheck.SubLines.RemoveAll(x => x.GetValue<string>("LineType").EqualsICIC("Item") && x.GetValue<double>("Quantity") <= 0);
 }
 }
 /// <summary>
 /// Collects DistNumber from the Item sub-lines of non-SU lines that have RelQtty above 0. The
 /// first-seen order is kept, and duplicates are dropped by exact, case-sensitive comparison.
 /// </summary>
 public static IEnumerable<string> GetDistinctBatchAndSerialsFromPickList(Model.BusinessItem.BusinessItem value) { var lines = new List<string>(); var suProps = value.Childs[0].Properties.Where(k => !k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) || !k.GetValue<string>("ItemType").EqualsICIC("SU")); foreach (var suProp in suProps) { var itemSubLines = suProp.SubLines.Where(x => x["LineType"].ToString() == "Item"); foreach (var itemSubLine in itemSubLines) { dynamic relQtty = itemSubLine["RelQtty"]; if (relQtty > 0) { string dist = itemSubLine["DistNumber"]; if (!lines.Contains(dist)) lines.Add(dist); } } } return lines;
 }
 }
}
