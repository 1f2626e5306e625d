/*
 * Copies user-defined field values from a BusinessProperties collection onto a pick receipt
 * document and its lines, and finds or creates a child line of a business item by its WMS line
 * number. For lines, three fixed names go to typed properties, and other names are matched against
 * the line's UDF items with or without a "U_" prefix. For the document, every name gets the
 * prefix. Both methods log errors to the shared logger instead of throwing. GetLineFromParent
 * searches the first child container, and when nothing matches and both item and warehouse are
 * given, it asks a manager chosen by the transaction type to add a line, then searches again.
 */
using CylaLia.Base.Session;
using CylaLia.WebAPI.Model.BusinessItem;
using static CylaLia.WebAPI.Tools.ControllerTools;
using System.Net.Http;
using System.Linq;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using System;
using CylaLia.ProcessForce.API.Documents.PickReceipt;

namespace CylaLia.WebAPI.Model.Helper
{
    public partial class HelperUDF
    {
        /// <summary>
        /// Shared by both save methods, which log exceptions here and swallow them.
        /// </summary>
        private NLog.Logger _logger = NLog.LogManager.GetLogger("WMS");

        /// <summary>
        /// Names are compared case-insensitively, and one try wraps the whole loop, so an exception
        /// on one field leaves the fields after it unset.
        /// </summary>
        public void SaveUDFForPickReceiptLine(IPickReceiptRequiredItems requiredLine, BusinessProperties udfs)
        {
            try
            {
                foreach (var udf in udfs)
                {
                    // Null values are skipped, so a value already on the line is not overwritten.
                    if (udf.Value == null) continue;
                    if (udf.Name.Equals("Price", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        requiredLine.U_Price = udf.Value;
                    }
                    else if (udf.Name.Equals("Classification", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        requiredLine.U_Classification = udf.Value;
                    }
                    else if (udf.Name.Equals("SuppRef", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        requiredLine.U_SuppRef = udf.Value;
                    }
                    else
                    {
                        // The prefixed form is tried first: a name "Batch" sets "U_Batch" if
                        // present, otherwise "Batch"; names matching neither are ignored without
                        // logging.
                        if (requiredLine.UDFItems.Contains("U_" + udf.Name))
                        {
                            requiredLine.UDFItems.Item("U_" + udf.Name).Value = udf.Value;
                        }
                        else if (requiredLine.UDFItems.Contains(udf.Name))
                        {
                            requiredLine.UDFItems.Item(udf.Name).Value = udf.Value;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }


        /// <summary>
        /// There is no Contains check here; the try sits inside the loop, so a missing field is
        /// logged and the remaining fields are still set.
        /// </summary>
        public void SaveUDFForPickReceiptDoc(IPickReceipt pickReceiptDoc, BusinessProperties udfs)
        {
            foreach (var udf in udfs)
            {
                if (udf.Value == null) continue;

                try
                {
                    pickReceiptDoc.UDFItems.Item("U_" + udf.Name).Value = udf.Value;
                }
                catch (System.Exception ex)
                {
                    _logger.Error(ex, ex.Message);

                }
            }
        }




        /// <summary>
        /// Returns the matching line, or null when none matches and itemCode or whsCode is empty,
        /// or when the second search also finds nothing.
        /// </summary>
        public SubBusinessItemContainer GetLineFromParent(HttpRequestMessage request, BusinessItem.BusinessItem parent, WMSConnection conn,
        int wmsLineNum, string itemCode, string whsCode, WMSSession session)
        {
            // Guarantees Childs[0] exists so the indexing below works on a parent with no lines
            // yet.
            if (parent.Childs.Count == 0) parent.Childs.Add(new SubBusinessItem());
            SubBusinessItemContainer childLine = parent.Childs[0].Properties.FirstOrDefault(ln => ln.GetValue<int>("WMSLineNum") == wmsLineNum);
            if (childLine == null && !string.IsNullOrEmpty(itemCode) && !string.IsNullOrEmpty(whsCode))
            {
                // The parent's "TransactionWMS" entry decides which manager adds the new line.
                TransactionWMS docType = (TransactionWMS)parent["TransactionWMS"];
                switch (docType)
                {
                    case TransactionWMS.GoodsReceiptPO:
                    case TransactionWMS.PickReceiptPO:
                        // Most managers return the new line number through out wmsLineNum, and the
                        // second search uses that number.
                        parent = GoodsReceiptPO.Manager.AddNewItem(request, parent, itemCode, whsCode, conn, out wmsLineNum, "");
                        break;
                    case TransactionWMS.GoodsReceipt:
                        parent = GoodsReceipt.Manager.AddNewItem(request, parent, itemCode, whsCode, conn, out wmsLineNum);
                        break;
                    case TransactionWMS.InventoryTransfer:
                        parent = InventoryTransfer.Manager.AddNewItem(request, parent, itemCode, whsCode, conn, null, null);
                        break;
                    case TransactionWMS.InventoryTransferRequest:
                        parent = InventoryTransferRequest.Manager.AddNewItem(request, parent, itemCode, whsCode, conn, null);
                        break;
                    case TransactionWMS.Return:
                        parent = Return.Manager.AddNewItem(request, parent, itemCode, whsCode, conn, out wmsLineNum, session);
                        break;
                    case TransactionWMS.ReturnPO:
                        parent = ReturnPO.Manager.AddNewItem(request, parent, itemCode, whsCode, conn, out wmsLineNum, session);
                        break;
                    case TransactionWMS.InventoryOut:
                        parent = GoodsIssue.Manager.AddNewItem(request, parent, itemCode, whsCode, conn, out wmsLineNum, null);
                        break;
                    // Production types add nothing, so the second search runs on the unchanged
                    // parent.
                    case TransactionWMS.Production:
                        break;
                    case TransactionWMS.ProductionIssue:
                        break;
                    case TransactionWMS.ProductionReceipt:
                        break;
                }
                // Searches the parent returned by the manager, not the original one.
                childLine = parent.Childs[0].Properties.FirstOrDefault(ln => ln["WMSLineNum"] == wmsLineNum);
            }
            return childLine;

        }
    }
}
