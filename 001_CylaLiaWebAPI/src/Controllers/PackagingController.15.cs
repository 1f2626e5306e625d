using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PackagingController : Base.BaseController
    {
        private static void RestoreHighlighted(SubBusinessItemContainer pr)
        {
            // The value is read before removal so it can be written back as a string. After this
            // step the property holds a string however it was stored.
            var hi = pr["Highlighted"];
            pr.Properties.RemoveAll(p => p.Name == "Highlighted");
            pr["Highlighted"] = hi.ToString();
        }

        private static string SqlLiteral(string text)
        {
            // Single quotes are doubled for embedding inside a quoted SQL literal. A null input
            // becomes an empty literal.
            return (text ?? "").Replace("'", "''");
        }

        private sealed partial class aya
        {
            internal void PackItem(SimpleBusinessItem item)
            {
                string itemCode = item.Header["ItemCode"];
                string whsCode = item.Header["WhsCode"];
                double openInvQty = item.Header["OpenInvQty"];
                string packInstr = "";
                string totalLogistacalBoxes = "";
                // The instruction lookup falls back from most to least specific: customer,
                // location and item; then customer and item with a blank location; then customer
                // and location with a blank item; then the customer alone. The first query that
                // returns a row wins, so the order of these steps sets precedence.
                var queryResult = sxd.Connection.ExecuteMultiFieldQuery(String.Format(@"SELECT ""U_PackId"", ""U_LogBoxes"" FROM ""@CT_WMS_OPCR"" WHERE ""U_CardCode"" = '{0}' AND ""U_CardLocation"" = '{1}' AND ""U_ItemCode"" = '{2}'", SqlLiteral(cardCode), SqlLiteral(shipTo), SqlLiteral(itemCode)));
                if (queryResult.Header.Count == 0)
                {
                    queryResult = sxd.Connection.ExecuteMultiFieldQuery(String.Format(@"SELECT ""U_PackId"", ""U_LogBoxes"" FROM ""@CT_WMS_OPCR"" WHERE ""U_CardCode"" = '{0}' AND COALESCE(""U_CardLocation"", '') = '' AND ""U_ItemCode"" = '{1}'", SqlLiteral(cardCode), SqlLiteral(itemCode)));
                }
                if (queryResult.Header.Count == 0)
                {
                    queryResult = sxd.Connection.ExecuteMultiFieldQuery(String.Format(@"SELECT ""U_PackId"", ""U_LogBoxes"" FROM ""@CT_WMS_OPCR"" WHERE ""U_CardCode"" = '{0}' AND ""U_CardLocation"" = '{1}' AND COALESCE(""U_ItemCode"", '') = ''", SqlLiteral(cardCode), SqlLiteral(shipTo)));
                }
                if (queryResult.Header.Count == 0)
                {
                    queryResult = sxd.Connection.ExecuteMultiFieldQuery(String.Format(@"SELECT ""U_PackId"", ""U_LogBoxes"" FROM ""@CT_WMS_OPCR"" WHERE ""U_CardCode"" = '{0}' AND COALESCE(""U_CardLocation"", '') = '' AND COALESCE(""U_ItemCode"", '') = ''", SqlLiteral(cardCode)));
                }
                if (queryResult.Header.Count > 0)
                {
                    packInstr = queryResult.Header["U_PackId"];
                    totalLogistacalBoxes = queryResult.Header["U_LogBoxes"];
                }
                // An empty U_PackId is treated the same as no matching row: the item is only
                // logged and gets no pallets.
                if (string.IsNullOrEmpty(packInstr))
                {
                    sxd.Log.Info(String.Format("No packaging instruction set for card: {0}, location: {1} and item {2}", cardCode, shipTo, itemCode));
                }
                else
                {
                    List<SimpleBusinessItem> res = null;
                    res = sxd.Connection.ExecuteList(String.Format(@"SELECT ""U_Count"", ""U_ContainerId"" FROM ""@CT_WMS_PKI1"" WHERE ""Code"" = '{0}'", SqlLiteral(packInstr)), out _);
                    // More than three levels counts as broken. Fewer than three passes this check,
                    // but the code below reads res[1] and res[2] directly.
                    if (res.Count > 3)
                    {
                        sxd.Log.Info(String.Format("Broken packaging instruction set for card: {0}, location: {1} and item {2}", cardCode, shipTo, itemCode));
                    }
                    else
                    {
                        // The pallet capacity is the product of U_Count over every instruction
                        // level, starting from 1.0. An instruction with no levels therefore gives
                        // 1, and any zero count gives 0.
                        var product = res.Select(cc => cc.Header.GetValue<double>("U_Count")).Aggregate(1.0, (double subtotal, double next) => subtotal * next);
                        var mainItem = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(sxd.Connection.Token, itemCode);
                        // Only batch-managed items ("B") are split into pallets. Serial-managed
                        // items ("S") return without output, and any other type falls through
                        // doing nothing.
                        if (mainItem.Equals("B", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Batches are consumed in the order this queue returns them for the
                            // item and warehouse.
                            var mainBatchItems = Base.Tools.ItemQuantityTools.ManageBatch.Manager.PreparelistBatchQueueWhs(transactionWMS, sxd.Connection, itemCode, whsCode);
                            var totalPickedOnHandQty = 0.0;
                            foreach (var mainBatchItem in mainBatchItems)
                            {
                                var batchOnHandQty = mainBatchItem.Header.GetValue<double>("OnHandQty");
                                // Each pass emits one pallet with its own new storage unit. The
                                // loop ends when the batch is drained, or when the picked total
                                // reaches the open quantity.
                                while (batchOnHandQty > 0)
                                {
                                    var aBatchSetProperties = new BusinessProperties();
                                    var luSU = sUManager.NewSU(false, "", "", "", "");
                                    // A pallet holds at most the product of all level counts. It
                                    // is also capped below by what is still open on the picked
                                    // line, so the last pallet of a batch or of the order can be
                                    // partial.
                                    var currentQty = Math.Min(product, batchOnHandQty);
                                    // This is the quantity still unassigned on the line. When it
                                    // reaches zero, currentQty becomes zero as well.
                                    var currentPickedQty = openInvQty - totalPickedOnHandQty;
                                    if (currentQty > currentPickedQty)
                                    {
                                        currentQty = currentPickedQty;
                                    }
                                    batchOnHandQty -= currentQty;
                                    totalPickedOnHandQty += currentQty;
                                    // Full boxes come from the third instruction level's count,
                                    // with both sides truncated to int. Example: 250 units at 24
                                    // per box gives 10 full boxes and a remainder of 10, which
                                    // then counts as an 11th, partly filled box.
                                    var packQty = (int)currentQty / (int)res[2].Header.GetValue<double>("U_Count");
                                    var remainingQty = currentQty % res[2].Header.GetValue<double>("U_Count");
                                    if (remainingQty > 0) packQty++;
                                    luSU["Attr1"] = packInstr;
                                    luSU["Attr2"] = packQty;
                                    luSU["Attr3"] = remainingQty;
                                    // A pallet is marked last-order (1) only when it holds exactly
                                    // a full pallet capacity. Partial pallets get order 3.
                                    var isLastQty = currentQty == product;
                                    // palleteNum is incremented after the display text is built.
                                    // The display therefore shows the old number and SUNumber
                                    // holds the next one.
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "SUCodeDisplay", Value = String.Format("Pallete: {0}", palleteNum++) });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "SUNumber", Value = palleteNum });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "SUNumberDisplay", Value = "" });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "ItemCode", Value = item.Header["ItemCode"] });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "ItemName", Value = item.Header["ItemName"] });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "DistNumber", Value = mainBatchItem.Header["DistNumber"] });
                                    // The box type is the item name of the container on the second
                                    // instruction level.
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "BoxType", Value = CylaLia.Core.DI.Tools.ItemUtils.GetItemName(conn.Token, res[1].Header.GetValue<string>("U_ContainerId")) });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "SUCode", Value = luSU["SUCode"] });
                                    // This compares the formatted remainder with "0", so only an
                                    // exact zero leaves the display empty.
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "LastBoxQtyDisplay", Value = remainingQty.ToString() == "0" ? "" : String.Format("Last box: {0}", remainingQty) });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "Order", Value = isLastQty ? 1 : 3 });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "Quantity", Value = currentQty });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "OpenQuantity", Value = currentQty });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "Ordered", Value = openInvQty });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "Completed", Value = 0 });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "WhsCode", Value = whsCode });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "UoM", Value = "Box" });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "HiddenRow", Value = false });
                                    aBatchSetProperties.Add(new BusinessProperty { Name = "WMSLineNum", Value = item.Header["WMSLineNum"] });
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
                                    if (remainingQty > 0)
                                    {
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "ExtraFieldOne", Value = "" });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "ExtraFieldTwo", Value = String.Format("{0} {1}", remainingQty, item.Header["UoM"]) });
                                    }
                                    else
                                    {
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "ExtraFieldOne", Value = "" });
                                        aBatchSetProperties.Add(new BusinessProperty { Name = "ExtraFieldTwo", Value = "" });
                                    }
                                    var bc = new SubBusinessItemContainer { Properties = aBatchSetProperties };
                                    var prl = new SubBusinessItemContainer();
                                    prl.Properties.Add(new BusinessProperty { Name = "DistNumber", Value = mainBatchItem.Header["DistNumber"] });
                                    prl.Properties.Add(new BusinessProperty { Name = "Quantity", Value = currentQty });
                                    bc.SubLines.Add(prl);
                                    c.Properties.Add(bc);
                                    ((SubBusinessItem)luSU.Childs[0]).Properties.Add(bc);
                                    value.LicensePlates.Add(luSU);
                                    // Exact double equality ends the loop once the open quantity
                                    // is fully assigned. The same test after the inner loop also
                                    // stops the walk over batches.
                                    if (totalPickedOnHandQty == openInvQty)
                                    {
                                        break;
                                    }
                                }
                                if (totalPickedOnHandQty == openInvQty)
                                {
                                    break;
                                }
                            }
                        }
                        else if (mainItem.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return;
                        }
                    }
                }
            }
        }
    }
}
