/*
 * Saves a pick receipt update inside a connection transaction, held under the lock that LockObject
 * returns for the request, and writes the results back onto the caller's business items. The list
 * overload of UpdatePickReceiptAfterPick resolves a batch or serial AbsEntry for each line and
 * then runs the storage-unit actions. The single-quantity overload does the same for one line,
 * keeps a de-duplicated LastDocEntry list, splits catch-weight quantities into sublines, and may
 * print a goods receipt in the background. Both overloads and ProcessItemWorkflowUpdatePickReceipt
 * roll back when pick.Update returns nonzero or an exception escapes.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.ProcessForce.API.Documents.PickReceipt;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using NLog;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CatchWeight = CylaLia.Base.CatchWeight;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.SpacingRules", "SA1012:OpeningBracesMustBeSpacedCorrectly", Justification = "Reviewed.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.SpacingRules", "SA1009:ClosingParenthesisMustBeSpacedCorrectly", Justification = "Reviewed.")]
    [TimeActionFilter]
    public partial class PickReceiptsController : BaseController
    {
        #region Private Fields

        /// <summary>
        /// One static logger is shared by every instance of this controller and by the background
        /// print task.
        /// </summary>
        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");

        #endregion Private Fields

        #region Private Methods

        /// <summary>
        /// Handles a list of picked lines. Each line's AbsEntry is filled in before HandleSUActions
        /// receives the list, so the storage-unit handling can read those entries.
        /// </summary>
        private void UpdatePickReceiptAfterPick(BusinessItem parent, BusinessItem value, IPickReceipt pick, SubBusinessItemContainer line, System.Collections.Generic.List<SubBusinessItemContainer> lstPickReceipt)
        {
            var connection = (WMSConnection)Connection;

            lock (LockObject(Request))
            {
                try
                {
                    connection.StartTransaction();
                    // The update result is checked only after the storage-unit actions and the
                    // LastDocEntry change have run. The values written to parent therefore stay
                    // set even when the transaction is rolled back.
                    var res = pick.Update();
                    foreach (var pickLine in lstPickReceipt)
                    {
                        int AbsEntry;
                        var distNumber = (string)pickLine["DistNumber"];
                        // A ManageType of None gets AbsEntry -1. BN is looked up as a batch, and
                        // any other value as a serial, both keyed by ItemCode and DistNumber.
                        if (((string)pickLine["ManageType"]).Equals("None", System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            distNumber = ((string)pickLine["ItemCode"]);
                            AbsEntry = -1;
                        }
                        else
                            AbsEntry = ((string)pickLine["ManageType"]).Equals("BN", System.StringComparison.InvariantCultureIgnoreCase) ? connection.BatchAbs((string)pickLine["ItemCode"], distNumber) : connection.SerialAbs(((string)pickLine["ItemCode"]), distNumber);

                        // When several lines are batches, DocumentLastBatch ends up holding the
                        // DistNumber of the last BN line in list order.
                        if (((string)pickLine["ManageType"]).Equals("BN", System.StringComparison.InvariantCultureIgnoreCase))
                            parent["DocumentLastBatch"] = pickLine["DistNumber"];

                        pickLine["AbsEntry"] = AbsEntry;
                    }

                    Tools.DocumentsTools.PFPickReceipt.Manager.HandleSUActions(pick, value, connection, line, lstPickReceipt);
                    // With auto receipt on, the DocEntry of the last created document (0 if none)
                    // is appended with a trailing ';'. For example, created entries 40 and 41
                    // append "41;". Without auto receipt, LastDocEntry is replaced by the pick's
                    // own DocEntry with no separator.
                    if (ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(connection))
                    {
                        var lst = pick.GetCreatedDocumentReferences();
                        var att = 0;
                        foreach (var pickCreated in lst)
                            att = pickCreated.DocEntry;
                        parent["LastDocEntry"] += att + ";";
                    }
                    else
                        parent["LastDocEntry"] = pick.DocEntry.ToString();
                    if (res != 0)
                    {
                        if (connection.InTransaction)
                            connection.EndTransaction(BoWfTransOpt.wf_RollBack);

                        throw new Exception("Error when updating pick");
                    }

                    if (connection.InTransaction)
                        connection.EndTransaction(BoWfTransOpt.wf_Commit);
                    // This flag is set only after the commit step is reached, never on the
                    // rollback paths.
                    parent["AllowLastEntryDelete"] = true;
                }
                catch (Exception ex)
                {
                    if (connection.InTransaction)
                        connection.EndTransaction(BoWfTransOpt.wf_RollBack);
                    _log.Error(ex, "Error when updating pick with batches");
                    throw ex;
                }
            }
        }
        /// <summary>
        /// Runs only when the CatchWeightItem flag on from is true. It splits the header Quantity
        /// into count = ceil(QuantityCatchWeight) sublines. Each subline gets an equal share
        /// rounded to QtyPrecision, and the last one takes the remainder. It then runs the
        /// catch-weight executer against to and prints a label.
        /// </summary>
        private void UpdatePickReceiptCatchWeightItem(WMSConnection conn, BusinessItem from, BusinessItem to, IPickReceipt pick, SubBusinessItemContainer itm, string printerName = "")
        {
            if (from.GetValue("CatchWeightItem", false) == true)
            {
                string mDistNumber = (string)from["DistNumber"];
                Double qtyInBaseUoM = (Double)from.Header["Quantity"];
                Double divider = (Double)from["QuantityCatchWeight"];
                Double value = qtyInBaseUoM;
                // For example, Quantity 10 and QuantityCatchWeight 3 give count 3 and a share of
                // 3.33 at precision 2. The sublines become 3.33, 3.33 and 3.34, so their sum stays
                // exactly 10. A divider of 0 gives count 0, so no sublines are added.
                int count = (int)Math.Ceiling(divider);
                Double qtyToAdd = Math.Round(value / divider, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision);
                from["Quantity"] = qtyToAdd;
                from["QuantityCatchWeight"] = qtyToAdd;
                for (int i = 0; i < count; i++)
                {
                    if ((count - 1) == i)
                    {
                        from["Quantity"] = (value - ((count - 1) * qtyToAdd));
                        from["QuantityCatchWeight"] = (value - ((count - 1) * qtyToAdd));
                    }
                    else
                    {
                        from["Quantity"] = qtyToAdd;
                        from["QuantityCatchWeight"] = qtyToAdd;
                    }
                    var item = new SubBusinessItemContainer();
                    item["Quantity"] = from["Quantity"];
                    item["QuantityCatchWeight"] = from["QuantityCatchWeight"];
                    item["DistNumber"] = mDistNumber;
                    itm.SubLines.Add(item);
                }

                // The executer works from the sublines just added to itm. Clearing them afterwards
                // keeps itm from carrying them into later use.
                var cm = CatchWeight.CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, to, "CT_PF_PickReceipt");
                cm.Execute();
                itm.SubLines.Clear();

                CatchWeight.CatchWeightManager.Manager.PrintingCatchWeightLabel(conn, "CT_PF_PICKRECEIPT_CatchWeight", printerName, from["ItemCode"], value, divider, mDistNumber, udfs: from.UserFields);
                // Checks the company's last error code after execution and printing. A nonzero
                // code rolls back the caller's transaction and throws. Its only caller catches
                // this and just logs it.
                var res = conn.Company.GetLastErrorCode();
                if (res != 0)
                {
                    if (conn.InTransaction)
                        conn.EndTransaction(BoWfTransOpt.wf_RollBack);

                    throw new Exception("Error when updating pick");
                }
            }
        }
        /// <summary>
        /// Handles a single picked quantity. Type in value decides the AbsEntry lookup in the same
        /// way as ManageType does in the list overload, and HandleStorageUnit receives the resolved
        /// distNumber and AbsEntry.
        /// </summary>
        private void UpdatePickReceiptAfterPick(BusinessItem parent, BusinessItem value, IPickReceipt pick, SubBusinessItemContainer line, Double pickedQuantity, string distNumber, string itemCode, string printerName = "")
        {
            var connection = (WMSConnection)Connection;

            lock (LockObject(Request))
            {
                try
                {
                    connection.StartTransaction();
                    var res = pick.Update();

                    var type = value.GetValue<string>("Type");
                    int AbsEntry;
                    // Read once, so the choice of lastDoc and the decision to print use the same
                    // setting.
                    bool autoreceipt = ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(connection);
                    if (type.Equals("None", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        distNumber = itemCode;
                        AbsEntry = -1;
                    }
                    else
                        AbsEntry = type.Equals("BN", System.StringComparison.InvariantCultureIgnoreCase) ? connection.BatchAbs(itemCode, distNumber) : connection.SerialAbs(itemCode, distNumber);

                    Tools.DocumentsTools.PFPickReceipt.Manager.HandleStorageUnit(pick, value, connection, line, pickedQuantity, distNumber, type, AbsEntry, printerName);

                    // lastDoc is the DocEntry of the last created document, or 0 when none were
                    // created. Without auto receipt it is the pick's own DocEntry.
                    int lastDoc = 0;
                    if (autoreceipt)
                    {
                        var lst = pick.GetCreatedDocumentReferences();
                        foreach (var pickCreated in lst)
                            lastDoc = pickCreated.DocEntry;
                    }
                    else
                        lastDoc = pick.DocEntry;

                    // An existing list is parsed and de-duplicated, and lastDoc is moved to the
                    // end. For example, "12;15;" with lastDoc 12 becomes "15;12;". A non-numeric
                    // entry makes int.Parse throw, which leads to rollback in the outer catch.
                    if (((System.Collections.Generic.List<BusinessProperty>)parent.Header).Exists(k => k.Name.EqualsICIC("LastDocEntry")))
                    {
                        var lastDocs = parent.GetValue<string>("LastDocEntry").Split(new char[] { ';' }).Where(f => !string.IsNullOrEmpty(f)).Distinct().Select(w => int.Parse(w)).ToList();
                        lastDocs.RemoveAll(g => g == lastDoc);
                        lastDocs.Add(lastDoc);
                        parent["LastDocEntry"] = string.Join(";", lastDocs) + ";";
                    }
                    else
                        parent["LastDocEntry"] = lastDoc.ToString() + ";";

                    // As in the list overload, storage-unit handling and the LastDocEntry change
                    // have already run before this check.
                    if (res != 0)
                    {
                        if (connection.InTransaction)
                            connection.EndTransaction(BoWfTransOpt.wf_RollBack);

                        throw new Exception("Error when updating pick");
                    }

                    // The catch-weight split runs inside the transaction and under the lock,
                    // before the transaction below is committed, and its exceptions are only logged.
                    {
                        try
                        {
                            // value is passed as the source and parent as the target. Exceptions
                            // are only logged, so a failed catch-weight split does not stop the
                            // rest of this method.
                            this.UpdatePickReceiptCatchWeightItem(connection, value, parent, pick, line, printerName);
                        }
                        catch (Exception ex)
                        {
                            _log.Error(ex, ex.Message);
                        }
                    }

                    if (res != 0)
                    {
                        if (connection.InTransaction)
                            connection.EndTransaction(BoWfTransOpt.wf_RollBack);

                        throw new Exception("Error when updating pick");
                    }
                    // If the catch-weight step already rolled back, InTransaction decides whether
                    // a commit is attempted here.
                    if (connection.InTransaction)
                        connection.EndTransaction(BoWfTransOpt.wf_Commit);
                    // NoOfCreated is always set to 1 by this overload. DocumentLastBatch is set
                    // only for BN items and uses the passed distNumber.
                    parent["AllowLastEntryDelete"] = true;
                    parent["NoOfCreated"] = 1;

                    if (type.Equals("BN", System.StringComparison.InvariantCultureIgnoreCase))
                        parent["DocumentLastBatch"] = distNumber;

                    if (autoreceipt)
                    {
                        // The task is not awaited, so the response does not wait for printing, and
                        // print errors are only logged. It captures connection and lastDoc and may
                        // run after the lock is released.
                        var task = System.Threading.Tasks.Task.Run(() =>
                        {
                            var printer = new Model.Printer.Printer("GoodsReceipt", connection, printerName, false);
                            try
                            {
                                printer.PrintAfterAddDoc(lastDoc);
                            }
                            catch (Exception e)
                            {
                                _log.Error(e, e.Message);
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    if (connection.InTransaction)
                        connection.EndTransaction(BoWfTransOpt.wf_RollBack);

                    _log.Error(ex, "Error when updating pick with batches");
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Unlike the other methods, this one reports a nonzero update result as an error response
        /// with a translated message instead of throwing. On success it marks value as deletable
        /// and returns it as the response. Exceptions are still rolled back, logged and rethrown.
        /// </summary>
        private HttpResponseMessage ProcessItemWorkflowUpdatePickReceipt(BusinessItem value, IPickReceipt pickReceipt)
        {
            var connection = (WMSConnection)Connection;
            lock (LockObject(Request))
            {
                try
                {
                    connection.StartTransaction();

                    var updateResult = pickReceipt.Update();
                    if (updateResult != 0)
                    {
                        if (connection.InTransaction)
                            connection.EndTransaction(BoWfTransOpt.wf_RollBack);

                        return Tools.ResponseTools.GetErrorResponse(Translator.Translate("Error when updating pick"));
                    }

                    if (connection.InTransaction)
                        connection.EndTransaction(BoWfTransOpt.wf_Commit);

                    value["AllowLastEntryDelete"] = true;
                    return Tools.ResponseTools.GetResponse(value);
                }
                catch (Exception ex)
                {
                    if (connection.InTransaction)
                        connection.EndTransaction(BoWfTransOpt.wf_RollBack);

                    _log.Error(ex, "Error when updating pick");
                    throw ex;
                }
            }
        }

        #endregion Private Methods
    }
}
