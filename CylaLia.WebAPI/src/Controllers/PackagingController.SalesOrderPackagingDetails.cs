/*
 * Builds the packaging view of one sales order, either from the storage units already saved under
 * an open IR or by splitting the order's batch stock into new pallet units. The route's docEntry
 * drives every query. Each branch appends display rows to the item's first child and storage units
 * to value.LicensePlates. Both branches share one pallet counter. The new-unit branch saves its
 * units through SaveSUListToDB to get the IR code. The item is then recalculated, turned into
 * display data, stored in the session under its WorkflowID and returned with HTTP 200.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : BaseController
    {
        /// <summary>
        /// Handles a PUT on api/packaging/salesorder/{docEntry}. The body supplies the workflow
        /// item, which is changed in place. The route value is the order's DocEntry, interpolated
        /// straight into the ORDR and RDR1 queries below.
        /// </summary>
        [HttpPut]
        [Route("api/packaging/salesorder/{docEntry}")]
        public IHttpActionResult SalesOrderPackagingDetails(BusinessItem value, int docEntry = -1)
        {
            // The WMS transaction is read here but used only later, in the batch queue lookup for
            // new pallets.
            var transactionWMS = value.GetTransactionWMS();
            bool createdChild = false;
            CylaLia.WebAPI.Model.BusinessItem.SubBusinessItem rows;
            // Display rows always go into the item's first child. If the child exists, its old
            // rows are cleared so a repeated PUT does not duplicate lines. Otherwise an "Items"
            // child is created.
            if (value.Childs != null && value.Childs.Count > 0)
            {
                rows = value.Childs[0];
                rows.Properties.Clear();
            }
            else
            {
                createdChild = true;
                rows = new SubBusinessItem() { Id = "Items" };
            }
            // A new "Items" child must become the only child. The list is created when null and
            // cleared when empty, so the rows always end up at index 0.
            if (createdChild)
            {
                if (value.Childs == null)
                    value.Childs = new List<SubBusinessItem>();
                value.Childs.Clear();
                value.Childs.Add(rows);
            }
            var conn = Connection;
            // Reads the customer and ship-to code of the order. Both values are reused in every
            // packaging instruction lookup below.
            var singleSO = conn.ExecuteMultiFieldQuery($@"SELECT ""CardCode"", ""ShipToCode"" FROM ""ORDR"" WHERE ""DocEntry"" = {docEntry}");
            string cardCode = singleSO.Header["CardCode"];
            string shipTo = singleSO.Header["ShipToCode"];
            // Writes CardCode and DocEntry onto the item so later steps and the session copy carry
            // the order identity.
            value["CardCode"] = cardCode;
            value["DocEntry"] = docEntry;
            // Both managers share the controller connection. The SU manager loads existing units
            // and also creates new ones.
            var irManager = new CylaLia.Base.SU.IRManager(conn);
            var suMgr = new CylaLia.Base.SU.SUManager(Connection);
            // The pallet counter starts at 1 and is shared by both branches. rowCount is only an
            // out counter for the list queries.
            int palleteNum = 1;
            string IRCode = "";
            int rowCount = 0;
            // When an open IR exists for this order (both calls pass the same -6 argument), the
            // saved units are rebuilt into rows. Otherwise new units are computed from the open
            // order lines.
            if (irManager.ExistsOpenedIR(docEntry, -6))
            {
                IRCode = irManager.GetIRCode(docEntry, -6);
                // Each code returned here becomes one pallet, numbered in the order this list
                // comes back.
                var existingSUs = irManager.GetSUCodesForReceipt(docEntry, -6);
                int lineId = 0;
                foreach (string existingSU in existingSUs)
                {
                    var existingSu = suMgr.GetSU(existingSU, false, false);

                    // Attr1 of a unit holds its pack instruction id. Quotes are doubled once here
                    // so the id can be embedded in both queries that follow.
                    string packId = ((string)existingSu["Attr1"])?.Replace("'", "''");
                    // Looks up the logistic box value by customer, ship-to and pack id. Only an
                    // exact location match is tried here, unlike the fallback chain in the other
                    // branch.
                    string logBoxId = conn.ExecuteScalar<string>(string.Format(@"SELECT ""U_LogBoxes"" FROM ""@CT_WMS_OPCR"" WHERE ""U_CardCode"" = '{0}' AND ""U_CardLocation"" = '{1}' AND ""U_PackId"" = '{2}'", cardCode?.Replace("'", "''"), shipTo?.Replace("'", "''"), packId));

                    // Loads the instruction levels for the pack id. The loop reads levels [0] and
                    // [1], so an instruction with fewer than two levels throws there.
                    List<SimpleBusinessItem> packInstructionList = conn.ExecuteList($@"SELECT ""U_Count"", ""U_ContainerId"" FROM ""@CT_WMS_PKI1"" WHERE ""Code"" = '{packId}'", ref rowCount);
                    // The number of unit lines in the pallet decides whether its rows are shown as
                    // one merged group.
                    var numberOfUnits = existingSu.Childs[0].Properties.Count;
                    // generate Global ID for SU
                    string mergeId = Guid.NewGuid().ToString();
                    //sopp order
                    int order = 1;
                    // Emits one display row per unit line of the pallet. All of them share
                    // palleteNum and mergeId.
                    for (int i = 0; i < existingSu.Childs[0].Properties.Count; i++)
                    {

                        var itemCode = existingSu.Childs[0].Properties[i]["ItemCode"];
                        var newLine = new CylaLia.WebAPI.Model.BusinessItem.BusinessProperties();
                        newLine.Add(new BusinessProperty() { Name = "SUCodeDisplay", Value = $"Pallete: {palleteNum}" });
                        newLine.Add(new BusinessProperty() { Name = "SUNumber", Value = palleteNum });
                        // Single-unit pallets show no position. Otherwise rows read "1/3", "2/3",
                        // "3/3" for a three-line pallet.
                        newLine.Add(new BusinessProperty() { Name = "SUNumberDisplay", Value = numberOfUnits == 1 ? "" : $"{i + 1}/{numberOfUnits}" });
                        newLine.Add(new BusinessProperty() { Name = "ItemCode", Value = itemCode });
                        newLine.Add(new BusinessProperty() { Name = "ItemName", Value = existingSu.Childs[0].Properties[i]["ItemName"] });
                        newLine.Add(new BusinessProperty() { Name = "DistNumber", Value = existingSu.Childs[0].Properties[i]["DistNumber"] });
                        // The box type name comes from the container item of instruction level
                        // [1].
                        newLine.Add(new BusinessProperty() { Name = "BoxType", Value = CylaLia.Core.DI.Tools.ItemUtils.GetItemName(conn.Token, packInstructionList[1].Header.GetValue<string>("U_ContainerId")) });
                        newLine.Add(new BusinessProperty() { Name = "FullBoxesQty", Value = existingSu["Attr2"] });
                        newLine.Add(new BusinessProperty() { Name = "LastBoxQty", Value = existingSu["Attr3"] });
                        // Attr3 holds the last-box quantity as text. "0" shows nothing, and 12
                        // shows "Last box: 12".
                        newLine.Add(new BusinessProperty() { Name = "LastBoxQtyDisplay", Value = existingSu["Attr3"].ToString() == "0" ? "" : $"Last box: {existingSu["Attr3"]}" });
                        newLine.Add(new BusinessProperty() { Name = "SUCode", Value = existingSu["SUCode"] });
                        newLine.Add(new BusinessProperty() { Name = "Selected", Value = false });
                        newLine.Add(new BusinessProperty() { Name = "PackInstruction", Value = existingSu["Attr1"] });
                        newLine.Add(new BusinessProperty() { Name = "LogBoxes", Value = logBoxId });
                        // Every row of a multi-line pallet gets the same mergeId and Order 2. A
                        // single-line pallet gets Order 1 only when Attr2 equals U_Count of level
                        // [0] times level [1], else Order 3. For example, levels 5 and 40 with
                        // Attr2 "200" give Order 1, and Attr2 "120" gives 3.
                        if (numberOfUnits > 1)
                        {
                            newLine.Add(new BusinessProperty() { Name = "MergeId", Value = mergeId });
                            // set merged row as 2
                            order = 2;
                        }
                        else
                        {
                            // if its a last uom line, but its still part of merged row = make it part of merged row
                            // example: first line had 200 qty for packinstruction 5/40 which is 5*40=200 ==> so we want do display it as merged
                            if (existingSu["Attr2"] == (packInstructionList[0].Header.GetValue<int>("U_Count") * packInstructionList[1].Header.GetValue<int>("U_Count")).ToString())
                                order = 1;
                            else
                                order = 3;
                        }
                        // Order is set on every row, so the value left from the previous row never
                        // carries over.
                        newLine.Add(new BusinessProperty() { Name = "Order", Value = order });
                        // Quantity, OpenQuantity and Ordered all take the unit line's quantity.
                        // Completed starts at 0 for a rebuilt pallet.
                        newLine.Add(new BusinessProperty() { Name = "Quantity", Value = existingSu.Childs[0].Properties[i]["Quantity"] });
                        newLine.Add(new BusinessProperty() { Name = "OpenQuantity", Value = existingSu.Childs[0].Properties[i]["Quantity"] });
                        newLine.Add(new BusinessProperty() { Name = "Ordered", Value = existingSu.Childs[0].Properties[i]["Quantity"] });
                        newLine.Add(new BusinessProperty() { Name = "Completed", Value = 0 });
                        newLine.Add(new BusinessProperty() { Name = "WhsCode", Value = existingSu["WhsCode"] });
                        newLine.Add(new BusinessProperty() { Name = "UoM", Value = "Box" });
                        newLine.Add(new BusinessProperty() { Name = "HiddenRow", Value = false });
                        // lineId is never incremented in this loop, so every rebuilt row carries
                        // WMSLineNum 0.
                        newLine.Add(new BusinessProperty() { Name = "WMSLineNum", Value = lineId });

                        // WMS properties
                        newLine.Add(new BusinessProperty() { Name = "BaseDocEntry", Value = -1 });
                        // These rows are not tied to a base document line, so line and pick
                        // references are -1. The base type is fixed at 17.
                        newLine.Add(new BusinessProperty() { Name = "BaseDocLineNum", Value = -1 });
                        newLine.Add(new BusinessProperty() { Name = "BaseDocumentType", Value = 17 });
                        newLine.Add(new BusinessProperty() { Name = "PickAbsEntry", Value = -1 });
                        newLine.Add(new BusinessProperty() { Name = "PickLineNum", Value = -1 });
                        newLine.Add(new BusinessProperty() { Name = "ItemType", Value = "IT" });
                        newLine.Add(new BusinessProperty() { Name = "SAPQty", Value = 0 });
                        // FirstLocation is filled with the batch number of the unit line.
                        newLine.Add(new BusinessProperty() { Name = "FirstLocation", Value = existingSu.Childs[0].Properties[i]["DistNumber"] });
                        newLine.Add(new BusinessProperty() { Name = "DisplayQty", Value = existingSu["Attr2"] });
                        // line highlight setting
                        string highlighted = "standard";
                        // An SU with Status "O" gets the finished styles. In both cases a
                        // single-line pallet gets a plain style, the first row of a multi-line
                        // pallet the header style, and later rows the merged style.
                        if ((string)existingSu["Status"] == "O")
                        {
                            if (existingSu.Childs[0].Properties.Count == 1)
                            {
                                highlighted = "finished";
                            }
                            else
                            {
                                if (i == 0)
                                {
                                    highlighted = "finishedMergedHeader";
                                }
                                else
                                {
                                    highlighted = "finishedMerged";
                                }
                            }
                        }
                        else
                        {
                            if (existingSu.Childs[0].Properties.Count == 1)
                            {
                                highlighted = "standard";
                            }
                            else
                            {
                                if (i == 0)
                                {
                                    highlighted = "mergedSUHeader";
                                }
                                else
                                {
                                    highlighted = "mergedSU";
                                }
                            }
                        }
                        // Rewrites the Highlighted value on every unit line of the SU as a string,
                        // replacing the old property. This runs once per display row, and the
                        // repeat gives the same result.
                        existingSu.Childs[0].Properties.ForEach(pr =>
                        {
                            object hl = pr["Highlighted"];
                            pr.Properties.RemoveAll(p => p.Name == "Highlighted");
                            pr["Highlighted"] = hl.ToString();
                        });
                        // The display row's own highlight is the style chosen above, independent
                        // of the unit line values just rewritten.
                        newLine["Highlighted"] = highlighted;

                        // Attr3, the last-box quantity, is read as a double. Only a positive value
                        // fills ExtraFieldTwo, such as "12 KG" when the unit line's UoM is KG.
                        var firstUoM = existingSu.Header.GetValue<double>("Attr3");
                        if (firstUoM > 0)
                        {

                            newLine.Add(new BusinessProperty() { Name = "ExtraFieldOne", Value = "" });
                            newLine.Add(new BusinessProperty() { Name = "ExtraFieldTwo", Value = $"{firstUoM} {existingSu.Childs[0].Properties[i]["UoM"]}" });
                        }
                        else
                        {
                            newLine.Add(new BusinessProperty() { Name = "ExtraFieldOne", Value = "" });
                            newLine.Add(new BusinessProperty() { Name = "ExtraFieldTwo", Value = "" });
                        }
                        // now add batchdetails line
                        var line = new SubBusinessItemContainer() { Properties = newLine };
                        // Each display row carries one sub-line with its batch number and
                        // quantity.
                        var batchLine = new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer();
                        batchLine.Properties.Add(new CylaLia.WebAPI.Model.BusinessItem.BusinessProperty() { Name = "DistNumber", Value = existingSu.Childs[0].Properties[i]["DistNumber"] });
                        batchLine.Properties.Add(new CylaLia.WebAPI.Model.BusinessItem.BusinessProperty() { Name = "Quantity", Value = existingSu.Childs[0].Properties[i]["Quantity"] });
                        line.SubLines.Add(batchLine);


                        // The SU's own unit line also gets FullBoxesQty and DisplayQty. int.Parse
                        // throws if Attr2 is not an integer string.
                        existingSu.Childs[0].Properties[i].Properties.Add(new CylaLia.WebAPI.Model.BusinessItem.BusinessProperty() { Name = "FullBoxesQty", Value = int.Parse(existingSu["Attr2"].ToString()) });
                        existingSu.Childs[0].Properties[i].Properties.Add(new CylaLia.WebAPI.Model.BusinessItem.BusinessProperty() { Name = "DisplayQty", Value = existingSu["Attr2"] });
                        rows.Properties.Add(line);
                    }
                    // Incremented once per pallet, so all lines of one pallet share a number and
                    // pallets are numbered 1, 2, 3 in the order of GetSUCodesForReceipt.
                    palleteNum++;

                    // The loaded SU is kept on the item so later steps see the same units as the
                    // rows.
                    value.LicensePlates.Add(existingSu);
                }
            }
            else
            {
                // get the SO details
                var query = $@"SELECT T1.""ItemCode"", T2.""ItemName"", T1.""OpenInvQty"", T1.""WhsCode"", T2.""InvntryUom"", COALESCE(T2.""CntUnitMsr"", T2.""InvntryUom"", '') AS ""UoM"",  CASE T1.""TreeType"" WHEN 'S' Then 'true' ELSE 'false' END AS ""HiddenRow"", T1.""BaseCard"" AS ""CardCode"", T1.""DocEntry"" AS ""BaseDocEntry"", T1.""LineNum"" AS ""BaseDocLineNum"", T1.""Quantity"" AS ""SAPQty"" FROM ""ORDR"" T0 INNER JOIN ""RDR1"" T1 ON T0.""DocEntry"" = T1.""DocEntry"" INNER JOIN ""OITM"" T2 ON T1.""ItemCode"" = T2.""ItemCode"" WHERE T0.""DocEntry"" IN ({docEntry}) AND ((T1.""OpenInvQty"" > 0 AND T2.""InvntItem"" = 'Y' AND T2.""SellItem"" = 'Y') OR T1.""TreeType"" = 'S')";

                // Lists order lines that are inventory and sales items with open quantity, plus
                // 'S' tree-type lines. The SQL marks the 'S' lines as HiddenRow 'true'.
                var dataList = conn.ExecuteList(query, ref rowCount);
                dataList.ForEach(d =>
                {
                    // Every order line is treated as open and tagged with the UDO base document
                    // type before any unit is built.
                    d["Status"] = "O";
                    d["BaseDocumentType"] = (int)SBOWebServiceType.wUDO_OSO_BusinessOne;
                    // Renders the item code as a 500x100 EAN128 PNG and stores it as Base64 on the
                    // line. The stream is disposed once the bytes are copied.
                    MemoryStream stream = new MemoryStream();
                    ImageHandler.CreateEANImage((string)d["ItemCode"], (int)BarCodeType.EAN128, 500, 100, 0).Save(stream, ImageFormat.Png);
                    d["EANImage"] = Convert.ToBase64String(stream.ToArray());
                    stream.Dispose();
                    string itemCode = d.Header["ItemCode"];
                    string whsCode = d.Header["WhsCode"];
                    double openInvQty = d.Header["OpenInvQty"];
                    string packInstr = "";
                    string totalLogistacalBoxes = "";
                    // Finds a packaging instruction from the most specific match to the least:
                    // customer, ship-to and item; customer and item with a blank location;
                    // customer and ship-to with a blank item; then the customer alone. The first
                    // query that returns a row wins.
                    var queryResult = Connection.ExecuteMultiFieldQuery(String.Format(@"SELECT ""U_PackId"", ""U_LogBoxes"" FROM ""@CT_WMS_OPCR"" WHERE ""U_CardCode"" = '{0}' AND ""U_CardLocation"" = '{1}' AND ""U_ItemCode"" = '{2}'", SqlLiteral(cardCode), SqlLiteral(shipTo), SqlLiteral(itemCode)));
                    if (queryResult.Header.Count == 0)
                    {
                        queryResult = Connection.ExecuteMultiFieldQuery(String.Format(@"SELECT ""U_PackId"", ""U_LogBoxes"" FROM ""@CT_WMS_OPCR"" WHERE ""U_CardCode"" = '{0}' AND COALESCE(""U_CardLocation"", '') = '' AND ""U_ItemCode"" = '{1}'", SqlLiteral(cardCode), SqlLiteral(itemCode)));
                    }
                    if (queryResult.Header.Count == 0)
                    {
                        queryResult = Connection.ExecuteMultiFieldQuery(String.Format(@"SELECT ""U_PackId"", ""U_LogBoxes"" FROM ""@CT_WMS_OPCR"" WHERE ""U_CardCode"" = '{0}' AND ""U_CardLocation"" = '{1}' AND COALESCE(""U_ItemCode"", '') = ''", SqlLiteral(cardCode), SqlLiteral(shipTo)));
                    }
                    if (queryResult.Header.Count == 0)
                    {
                        queryResult = Connection.ExecuteMultiFieldQuery(String.Format(@"SELECT ""U_PackId"", ""U_LogBoxes"" FROM ""@CT_WMS_OPCR"" WHERE ""U_CardCode"" = '{0}' AND COALESCE(""U_CardLocation"", '') = '' AND COALESCE(""U_ItemCode"", '') = ''", SqlLiteral(cardCode)));
                    }
                    // Only the first matching row's pack id and logistic box value are used.
                    if (queryResult.Header.Count > 0)
                    {
                        packInstr = queryResult.Header["U_PackId"];
                        totalLogistacalBoxes = queryResult.Header["U_LogBoxes"];
                    }
                    // A line with no instruction is logged and gets no pallets, so it adds no
                    // rows.
                    if (string.IsNullOrEmpty(packInstr))
                    {
                        Log.Info(String.Format("No packaging instruction set for card: {0}, location: {1} and item {2}", cardCode, shipTo, itemCode));
                    }
                    else
                    {
                        List<SimpleBusinessItem> res = null;
                        // The instruction levels are loaded with quotes escaped by SqlLiteral.
                        res = Connection.ExecuteList(String.Format(@"SELECT ""U_Count"", ""U_ContainerId"" FROM ""@CT_WMS_PKI1"" WHERE ""Code"" = '{0}'", SqlLiteral(packInstr)), out _);
                        // Any number of levels other than three, or a level with a count of zero,
                        // counts as broken, as the code below reads res[1] and res[2] directly.
                        if (res.Count != 3 || res.Any(cc => cc.Header.GetValue<double>("U_Count") == 0))
                        {
                            Log.Info(String.Format("Broken packaging instruction set for card: {0}, location: {1} and item {2}", cardCode, shipTo, itemCode));
                        }
                        else
                        {
                            // The pallet capacity is the product of U_Count over every instruction
                            // level, starting from 1.0.
                            var product = res.Select(cc => cc.Header.GetValue<double>("U_Count")).Aggregate(1.0, (double subtotal, double next) => subtotal * next);
                            // Only batch-managed items ("B") are split into pallets. Other manage
                            // types add no rows.
                            var mainItem = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, itemCode);
                            if (mainItem.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The batch queue supplies batches with their OnHandQty in the
                                // order they are consumed. Stock is filled batch by batch until
                                // the open quantity is covered.
                                var mainBatchItems = Base.Tools.ItemQuantityTools.ManageBatch.Manager.PreparelistBatchQueueWhs(transactionWMS, Connection, itemCode, whsCode);
                                var totalPickedOnHandQty = 0.0;
                                foreach (var mainBatchItem in mainBatchItems)
                                {
                                    var batchOnHandQty = mainBatchItem.Header.GetValue<double>("OnHandQty");
                                    // Each pass creates one new SU holding at most one pallet
                                    // capacity from the current batch. It never exceeds what is
                                    // still open on the order line.
                                    while (batchOnHandQty > 0)
                                    {
                                        var aBatchSetProperties = new BusinessProperties();
                                        var luSU = suMgr.NewSU(false, "", "", "", "");
                                        // Example: capacity 200, batch stock 450, open 300. The
                                        // first SU takes 200 and leaves 100 open. The second takes
                                        // min(200, 250) = 200, which is capped to 100. The picked
                                        // total then equals 300 and both loops stop.
                                        var currentQty = Math.Min(product, batchOnHandQty);
                                        // Nothing picked counts toward the open quantity more than
                                        // once, because totalPickedOnHandQty accumulates across
                                        // all batches of this line.
                                        var currentPickedQty = openInvQty - totalPickedOnHandQty;
                                        if (currentQty > currentPickedQty)
                                        {
                                            currentQty = currentPickedQty;
                                        }
                                        batchOnHandQty -= currentQty;
                                        totalPickedOnHandQty += currentQty;
                                        // The box count uses the level [2] U_Count, and any
                                        // remainder adds one more box. With level [2] at 40 and a
                                        // quantity of 130, that gives 3 full boxes and a remainder
                                        // of 10, so packQty is 4 and Attr3 is 10.
                                        var packQty = (int)currentQty / (int)res[2].Header.GetValue<double>("U_Count");
                                        var remainingQty = currentQty % res[2].Header.GetValue<double>("U_Count");
                                        if (remainingQty > 0) packQty++;
                                        luSU["Attr1"] = packInstr;
                                        luSU["Attr2"] = packQty;
                                        luSU["Attr3"] = remainingQty;
                                        // A unit filled to exactly the pallet capacity gets Order
                                        // 1. A partial one gets Order 3.
                                        var isLastQty = currentQty == product;
                                        // The shared pallet counter advances once for each new SU
                                        // created here.
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "SUCodeDisplay", Value = String.Format("Pallete: {0}", palleteNum++) });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "SUNumber", Value = palleteNum });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "SUNumberDisplay", Value = "" });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "ItemCode", Value = d.Header["ItemCode"] });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "ItemName", Value = d.Header["ItemName"] });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "DistNumber", Value = mainBatchItem.Header["DistNumber"] });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "BoxType", Value = CylaLia.Core.DI.Tools.ItemUtils.GetItemName(conn.Token, res[1].Header.GetValue<string>("U_ContainerId")) });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "SUCode", Value = luSU["SUCode"] });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "LastBoxQtyDisplay", Value = remainingQty.ToString() == "0" ? "" : String.Format("Last box: {0}", remainingQty) });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "Order", Value = isLastQty ? 1 : 3 });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "Quantity", Value = currentQty });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "OpenQuantity", Value = currentQty });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "Ordered", Value = openInvQty });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "Completed", Value = 0 });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "WhsCode", Value = whsCode });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "UoM", Value = "Box" });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "HiddenRow", Value = false });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "WMSLineNum", Value = d.Header["WMSLineNum"] });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "BaseDocEntry", Value = -1 });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "BaseDocLineNum", Value = -1 });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "BaseDocumentType", Value = 17 });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "PickAbsEntry", Value = -1 });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "PickLineNum", Value = -1 });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "ItemType", Value = "IT" });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "SAPQty", Value = 0 });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "FirstLocation", Value = mainBatchItem.Header["DistNumber"] });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "DisplayQty", Value = packQty });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "Selected", Value = false });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "PackInstruction", Value = packInstr });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "FullBoxesQty", Value = packQty });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "LastBoxQty", Value = remainingQty == 0 ? "" : remainingQty.ToString() });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "Highlighted", Value = "standard" });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "LogBoxes", Value = totalLogistacalBoxes });
                                        // ExtraFieldTwo shows the remainder with the line's UoM,
                                        // such as "10 PCS", only when a partial box exists.
                                        if (remainingQty > 0)
                                        {
                                            aBatchSetProperties.Add(new BusinessProperty { Name = "ExtraFieldOne", Value = "" });
                                            aBatchSetProperties.Add(new BusinessProperty { Name = "ExtraFieldTwo", Value = String.Format("{0} {1}", remainingQty, d.Header["UoM"]) });
                                        }
                                        else
                                        {
                                            aBatchSetProperties.Add(new BusinessProperty { Name = "ExtraFieldOne", Value = "" });
                                            aBatchSetProperties.Add(new BusinessProperty { Name = "ExtraFieldTwo", Value = "" });
                                        }
                                        // The same row object goes into the display rows and into
                                        // the new SU's first child. Each holds one batch sub-line
                                        // with the SU's quantity.
                                        var bc = new SubBusinessItemContainer { Properties = aBatchSetProperties };
                                        var prl = new SubBusinessItemContainer();
                                        prl.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = mainBatchItem.Header["DistNumber"] });
                                        prl.Properties.Add(new BusinessProperty { Name = "Quantity", Value = currentQty });
                                        bc.SubLines.Add(prl);
                                        rows.Properties.Add(bc);
                                        ((SubBusinessItem)luSU.Childs[0]).Properties.Add(bc);
                                        // New SUs are added to LicensePlates so that
                                        // SaveSUListToDB can persist them.
                                        value.LicensePlates.Add(luSU);
                                        // Stops the current batch as soon as the open quantity is
                                        // fully covered.
                                        if (totalPickedOnHandQty == openInvQty)
                                        {
                                            break;
                                        }
                                    }
                                    // Also leaves the batch list once the quantity is covered, so
                                    // later batches are not touched.
                                    if (totalPickedOnHandQty == openInvQty)
                                    {
                                        break;
                                    }
                                }
                            }
                            else if (mainItem.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // This return leaves only the lambda. Serial-managed lines are
                                // skipped and the remaining order lines are still processed.
                                return;
                            }
                        }
                    }
                });

                // Persists the new SUs gathered on the item and takes the returned IR code. The IR
                // branch gets its code from the existing IR instead.
                IRCode = SaveSUListToDB(value);
            }

            // The document type is set to orders after both branches, replacing the UDO type used
            // on individual lines.
            value["BaseDocumentType"] = (int)CylaLia.BaseLayer.DI.BoObjectTypes.oOrders;
            value["IRCode"] = IRCode;
            // get display values
            RecalculatePallets(value);
            IHttpActionResult returnValue;
            // The display data is built after the pallets are recalculated, so it reflects the
            // final pallet values.
            var listData = SUPickAndPackTools.GetDisplayData(value, null);
            // The session copy is stored under the item's WorkflowID. It includes the
            // LicensePlates and rows built here.
            Session.Set<BusinessItem>(value.WorkflowID, value);
            returnValue = Content(HttpStatusCode.OK, listData);
            return returnValue;
        }

        /// <summary>
        /// Escapes text for a single-quoted SQL literal. Null becomes an empty string and each
        /// quote is doubled, so A'B becomes A''B.
        /// </summary>
        private static string SqlLiteral(string text)
        {
            return (text ?? "").Replace("'", "''");
        }
    }
}
