/*
 * Turns picked production quantities into pick receipt updates and goods receipts, and switches
 * storage-unit (SU) options on single request lines. Post either hands the whole request to
 * UpdatePickReceipt when auto receipt is enabled, or takes a per-request lock and opens a
 * transaction. It then updates the pick receipts or just their user fields, creates a goods
 * receipt and catch-weight data per pick receipt entry, commits, and prints in the background.
 * Post and UpdatePickReceipt choose target entries the same way: DocEntry, else the
 * semicolon-separated LastDocEntry, else the distinct DocEntry of child lines with positive
 * Quantity. The open transaction on the shared Connection ties the two methods together, because
 * UpdatePickReceipt commits only a transaction it started itself.
 */
using CylaLia.Base;
using CylaLia.Base.CatchWeight;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.BaseLayer.DI;
using CylaLia.Core2;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : BaseController
    {
        public HttpResponseMessage Post(BusinessItem value, string printerName = "")
        {
            PostUpdateValidation(value);
            HttpResponseMessage response;
            // With auto receipt on, only the pick receipt update runs here, and its reply lists
            // the documents that the pick receipt itself reports as created.
            if (CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(Connection))
                response = UpdatePickReceipt(value);
            else
            {
                // Later calls to UpdatePickReceipt pass createLock false, so the nested update
                // does not take its own LockObject and this lock covers the whole post.
                lock (LockObject(this.Request))
                {
                    var company = Connection;
                    // Because a transaction is open before UpdatePickReceipt runs, that method
                    // sees InTransaction and leaves the commit to this method. The pick updates
                    // and the goods receipts are therefore committed or rolled back together.
                    if (!company.InTransaction) company.StartTransaction();

                    try
                    {
                        // When true, the full pick update (lines, user fields, storage units) runs
                        // inside this post. When false, only the header user fields are written to
                        // the pick receipts.
                        bool dontUpdateEveryPick = CustomConfiguration.ReadBoolValue("PFPickReceiptDontUpdatePickListEachTimeWhenItemIsPicked");
                        if (dontUpdateEveryPick)
                        {
                            var updateResponse = UpdatePickReceipt(value, createLock: false, printerName: printerName);
                            // A failed update rolls back the shared transaction, so its reply is returned.
                            if (!company.InTransaction) return updateResponse;
                        }
                        else UpdateUDFForPickReceiptDocument(value);

                        // Read as a string only to test for emptiness; the entry is then read
                        // again as an int.
                        string docEntry = value.GetValue<string>("DocEntry");

                        List<int> docEntriesToProceed = new List<int>();
                        if (!String.IsNullOrEmpty(docEntry))
                            docEntriesToProceed.Add(value.GetValue<int>("DocEntry"));
                        else
                        {
                            // Example: LastDocEntry "12;15;12;" splits to "12","15","12","" and
                            // filters and de-duplicates to [12, 15]. A non-numeric token makes
                            // Int32.Parse throw, which the catch below turns into a rollback.
                            docEntriesToProceed = value.GetValue<string>("LastDocEntry").Split(';').Where(f => !String.IsNullOrEmpty(f)).Distinct().Select(w => Int32.Parse(w)).ToList();
                            // The last fallback reads Childs[0], so the request must carry at
                            // least one child collection when no entries are given.
                            if (docEntriesToProceed.Count == 0)
                                docEntriesToProceed = value.Childs[0].Properties.Where(pp => pp.GetValue<Double>("Quantity") > 0).Select(p => p.GetValue<int>("DocEntry")).Distinct().ToList();
                        }
                        List<Int32> docNumbersToMessage = new List<int>();
                        StringBuilder sr = new StringBuilder();
                        bool wasCreatedSuccessfully = true;

                        // Typed object because it is filled through an out parameter; it holds the
                        // created goods receipt key and is cast to int where used.
                        object grEntry = 0;
                        foreach (var pickReceiptDocEntry in docEntriesToProceed)
                        {
                            // Each pick receipt entry gets its own goods receipt in the same
                            // transaction; grEntry is overwritten on each pass.
                            wasCreatedSuccessfully = CylaLia.WebAPI.Tools.DocumentsTools.PFPickReceipt.Manager.CreateGoodsReceiptFromPickReceiptBasedOnProductionReceipt(company, value, pickReceiptDocEntry, out grEntry);
                            if (wasCreatedSuccessfully)
                                CylaLia.WebAPI.Tools.DocumentsTools.PFPickReceipt.Manager.SaveStorageUnitsForPickReceiptOnPost(company, (int)BoObjectTypes.oInventoryGenEntry, (int)grEntry, pickReceiptDocEntry);

                            // The boolean from the creation call only decides whether storage
                            // units are saved; success is then judged by the company's last error
                            // code being zero.
                            wasCreatedSuccessfully = company.Company.GetLastErrorCode() == 0;
                            if (wasCreatedSuccessfully)
                            {
                                // The flag is set on the request item before the catch-weight
                                // executer is built from it for the pick receipt object type.
                                value["UpdateStatusCatchWeightItem"] = true;
                                var grCatchWeightExecuter = CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(company, value, "CT_PF_PickReceipt");
                                grCatchWeightExecuter.Execute();
                                wasCreatedSuccessfully = company.Company.GetLastErrorCode() == 0;
                            }

                            // Rolling back here also undoes the goods receipts already created for
                            // earlier entries in this loop. The company error description is
                            // logged and sent back as the error reply.
                            if (!wasCreatedSuccessfully)
                            {
                                if (company.InTransaction) company.EndTransaction(BoWfTransOpt.wf_RollBack);
                                _log.Error("Error when saving production receipt. SAP Code: {0}, SAP Message: {1}", company.Company.GetLastErrorCode(),
                                    company.Company.GetLastErrorDescription());
                                return ResponseTools.GetErrorResponse(company.Company.GetLastErrorDescription());
                            }
                            // SU status is updated only after creation and catch weight have both
                            // succeeded. The goods receipt key is then kept for the reply and for
                            // printing, in loop order.
                            CylaLia.WebAPI.Tools.DocumentsTools.PFPickReceipt.Manager.UpdateStorageUnitsStatus(company, pickReceiptDocEntry);
                            docNumbersToMessage.Add((int)grEntry);
                        }

                        // Committing before printing means the printer reads documents that are
                        // already stored.
                        if (company.InTransaction) company.EndTransaction(BoWfTransOpt.wf_Commit);
                        // The task is not awaited, so the reply goes out while printing is still
                        // running. Each document's print error is logged on its own, so one failed
                        // print does not stop the others.
                        var task = Task.Run(() =>
                        {
                            var printer = new Printer("GoodsReceipt", company, printerName);
                            foreach (int val in docNumbersToMessage)
                            {
                                try
                                {
                                    printer.PrintAfterAddDoc(val);
                                }
                                catch (Exception ex)
                                {
                                    _log.Error(ex, ex.Message);
                                }
                            }
                            
                        });
                        // One entry gives the singular message. Otherwise the keys are joined with
                        // ", ", for example [101, 102] becomes "101, 102". No entries at all reach
                        // the plural message with an empty list.
                        if (docNumbersToMessage.Count == 1)
                        {
                            return ResponseTools.GetMessageAndContinueResponse(string.Format(Translator.Translate("Production receipt {0} was successfully created"), docNumbersToMessage.First()));
                            
                        }
                        else
                        {
                            string joinedDocNums = string.Join(", ", docNumbersToMessage.ToArray());
                            
                            return ResponseTools.GetMessageAndContinueResponse(string.Format(Translator.Translate("Production receipts {0} were successfully created"), joinedDocNums));
                        }
                        
                    }
                    catch (Exception ex)
                    {

                        // Any exception, including a parse failure or the exception thrown by
                        // UpdateUDFForPickReceiptDocument, rolls back all work in the transaction
                        // before being rethrown.
                        if (company.InTransaction) company.EndTransaction(BoWfTransOpt.wf_RollBack);
                        throw ex;
                    }
                }
            }

            return response;
        }       

        /// <summary>
        /// Loads each target ProcessForce pick receipt and applies to it every request line with
        /// that DocEntry and a positive Quantity. It then saves the header user fields and updates
        /// the document, and saves storage units unless the request opts out. For the reply it
        /// collects either the created document entries (auto receipt) or the pick receipt entries.
        /// It is called directly by Post with createLock false.
        /// </summary>
        [HttpPut]
        [Route("api/PickReceipts/UpdatePickReceipt")]
        public HttpResponseMessage UpdatePickReceipt(BusinessItem value, bool createLock = true, string printerName = "")
        {
            this.PostUpdateValidation(value);
            var company = this.Connection;
            List<string> pickListDocEntries = new List<string>();
            string docEntry = value.GetValue<string>("DocEntry");
            if (String.IsNullOrEmpty(docEntry))
            {
                // Entries stay strings here and are parsed one at a time in the loop. Example:
                // "7;9;7;" trims to "7;9;7" and de-duplicates to "7","9".
                var lastDocEntries = value.GetValue<string>("LastDocEntry").TrimEnd(';').Split(';').ToList();
                pickListDocEntries = lastDocEntries.Where(f => !String.IsNullOrEmpty(f)).Distinct().ToList();
                if (pickListDocEntries.Count == 0)
                    pickListDocEntries = value.Childs[0].Properties.Where(pp => pp.GetValue<Double>("Quantity") > 0).Select(p => p.GetValue<int>("DocEntry").ToString()).Distinct().ToList();

            }
            else pickListDocEntries.Add(docEntry);
            // Keeps the int.Parse in the loop from meeting an empty entry, whichever of the three
            // sources the list came from.
            pickListDocEntries.RemoveAll(k => String.IsNullOrEmpty(k));
            // DoNotCreateGoodsReceipt defaults to false, so storage units are saved unless the
            // request sets it.
            var createGoodsReceipt = !value.GetValue<bool>("DoNotCreateGoodsReceipt", false);
            var autoReceipt = CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(company);
            // With createLock false, a new object is locked that no other caller can see, so the
            // lock taken by the caller is the only one in force.
            object locker = createLock ? LockObject(this.Request) : new object();
            lock (locker)
            {
                // ownsTransaction makes the commit below happen only when this call opened the
                // transaction. The rollbacks below end any open transaction, including one started
                // by Post, which Post detects through InTransaction.
                bool ownsTransaction = !company.InTransaction;
                if (ownsTransaction) company.StartTransaction();

                try
                {
                    var cursPickListEntriesList = new List<int>();
                    StringBuilder sb = new StringBuilder();
                    bool wasCreatedSuccessfully = true;
                    foreach (var pickListEntry in pickListDocEntries)
                    {
                        // A new pick receipt object is created for each entry, so no state from
                        // one entry carries over to the next.
                        var udo = (company.PFCompany as CylaLia.ProcessForce.API.IProcessForceCompany).CreatePFObject(CylaLia.ProcessForce.API.Core.ObjectTypes.pf_PickReceipt) as CylaLia.ProcessForce.API.Documents.PickReceipt.IPickReceipt;

                        udo.GetByKey(pickListEntry);
                        int entry = int.Parse(pickListEntry);
                        // Only request lines for this pick receipt with a positive Quantity are
                        // applied; PickItem writes each one onto the loaded document.
                        var items = value.Childs[0].Properties.Where(p => p.GetValue<int>("DocEntry") == entry && p.GetValue<Double>("Quantity") > 0);
                        foreach (var item in items)
                            PickItem(item, udo);
                        Model.Helper.HelperUDF.Manager.SaveUDFForPickReceiptDoc(udo, value.UserFields);
                        // The first failed Update stops the loop. Updates from earlier entries are
                        // still inside the transaction and are rolled back below.
                        wasCreatedSuccessfully &= udo.Update() == 0;
                        if (!wasCreatedSuccessfully) { break; }
                        if (createGoodsReceipt)
                            CylaLia.WebAPI.Tools.DocumentsTools.PFPickReceipt.Manager.SaveStorageUnits(udo, company, value, printerName);
                        // The loop keeps only the DocEntry of the last created document reference,
                        // or 0 if there is none. For example, references 501 and 502 record 502.
                        if (autoReceipt)
                        {
                            var lines = udo.GetCreatedDocumentReferences();
                            int cursPickListEntry = 0;
                            foreach (var docLine in lines)
                                cursPickListEntry = (int)docLine.DocEntry;
                            cursPickListEntriesList.Add(cursPickListEntry);
                        }
                        else cursPickListEntriesList.Add(entry);
                    }

                    if (!wasCreatedSuccessfully)
                    {
                        if (company.InTransaction) company.EndTransaction(BoWfTransOpt.wf_RollBack);
                        return ResponseTools.GetErrorResponse(Translator.Translate("Error when updating pick"));
                    }
                    if (ownsTransaction && company.InTransaction) company.EndTransaction(BoWfTransOpt.wf_Commit);
                    // TryParse leaves 0 when the request had no DocEntry, so line labels are
                    // printed only for a single-DocEntry request and only after the commit.
                    int docEntryAfterCommit; int.TryParse(docEntry, out docEntryAfterCommit);
                    if (docEntryAfterCommit > 0)
                        PrinterTools.Manager.PrintLabelsTask(company, "PickReceiptLine", (string)printerName, docEntryAfterCommit);

                    // The flag travels back to the client on the item returned in the plain OK
                    // reply.
                    value["AllowLastEntryDelete"] = true;

                    string autoReceiptDocuments = string.Join(", ", cursPickListEntriesList.ToArray());

                    // UpdatePickListLastWorkflow chooses between a message reply and returning the
                    // updated item. In the message, auto receipt lists the created document
                    // entries and otherwise lists the pick receipt entries.
                    if (value.GetValue<bool>("UpdatePickListLastWorkflow", false) == true)
                    {
                        if (autoReceipt == true)
                        {
                            if (cursPickListEntriesList.Count == 1)
                            {
                                return ResponseTools.GetMessageAndContinueResponse(String.Format(Translator.Translate("Production receipt {0} was successfully created"),
                                    cursPickListEntriesList.First()));
                            }
                            return ResponseTools.GetMessageAndContinueResponse(String.Format(Translator.Translate("Production receipts {0} were successfully created"), autoReceiptDocuments));                            
                        }
                        else
                        {
                            if (cursPickListEntriesList.Count == 1)
                                return ResponseTools.GetMessageAndContinueResponse(String.Format(Translator.Translate("Pick Receipt {0} was successfully updated"), cursPickListEntriesList.First()));
                            return ResponseTools.GetMessageAndContinueResponse(String.Format(Translator.Translate("Pick Receipts {0} were successfully updated"),autoReceiptDocuments));

                        }
                    }
                    else
                        return ResponseTools.GetResponse(value, HttpStatusCode.OK);

                    
                }
                catch (Exception e)
                {

                    if (company.InTransaction) company.EndTransaction(BoWfTransOpt.wf_RollBack);
                    throw e;
                }
            }
        }

        /// <summary>
        /// Expects BusinessItems[0] to be the header and [1] the line. It rejects catch-weight
        /// items and builds a new SU from the line and the given SSCC. For ContinueSU it reuses an
        /// existing SU instead. Any action other than NewSUForEachPick is then refused when auto
        /// receipt is on and the pick list is updated on every pick. The resulting SU is attached
        /// to the line and the line is returned.
        /// </summary>
        [HttpPut]
        [Route("api/PickReceipts/CheckPFSettingsForSUAvailability", Name = "CheckPFSettingsForSUAvailability")]
        public HttpResponseMessage CheckPFSettingsForSUAvailability(BusinessItemPlaceholder items, string suAction, string suSSCC = "")
        {
            var header = items.BusinessItems[0];
            var line = items.BusinessItems[1];

            var itemCode = line.Header.GetValue<string>("ItemCode");
            var isCWItem = this.Connection.IsCatchWeightItem(itemCode);
            if (isCWItem) //nothing for CW items
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden - (" + itemCode + ")"));

            // The new SU is built first so that NewSUForEachPick can use it directly; ContinueSU
            // replaces it below.
            var newLp = GetNewStorageUnit(line, suSSCC);
            if (!suAction.Equals("NewSUForEachPick", StringComparison.InvariantCultureIgnoreCase))
            {
                var body = items.BusinessItems[0];

                var company = this.Connection;
        
                var irManager = new IRManager(company);
                if (suAction.Equals("ContinueSU", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Takes the first SU already on the header whose Status is CR or O, compared
                    // without regard to case.
                    var lp = header.LicensePlates.FirstOrDefault(lpl => lpl.GetValue<string>("Status").Equals("CR", StringComparison.InvariantCultureIgnoreCase) ||
                                                                 lpl.GetValue<string>("Status").Equals("O", StringComparison.InvariantCultureIgnoreCase));
                    if (lp == null)
                    {
                        // If the header has none, looks up the last SU code for the line's pick
                        // receipt with status CR, then with status O, and loads that SU when a
                        // code is found.
                        var sscc = irManager.GetLastSUCodeForPickReceipt(line.GetValue<int>("DocEntry"), -3, "CR");
                        if (String.IsNullOrEmpty(sscc))
                            sscc = irManager.GetLastSUCodeForPickReceipt(line.GetValue<int>("DocEntry"), -3, "O");
                        var suManager = new SUManager(this.Connection);
                        if (!String.IsNullOrEmpty(sscc))
                            lp = suManager.GetSU(sscc, false, false);
                    }

                    if (lp == null)
                        return ResponseTools.GetErrorResponse(Translator.Translate("No available SU to continue"));

                    newLp = lp;
                    // When bin selection is shown, the reused SU's bin is copied onto the line and
                    // the bin box is disabled, so picks go to the SU's bin.
                    if (line.GetValue<bool>("ShowBinSelection", false))
                    {
                        line["BinCode"] = newLp.GetValue<string>("BinCode");
                        line["BinAbsEntry"] = newLp.GetValue<int>("BinAbs");
                        line["BinLocationTbxDisabled"] = true;
                    }

                }

                // This check also runs after ContinueSU has found an SU, so auto receipt combined
                // with per-pick updates refuses every action except NewSUForEachPick.
                // SkipSUOptions only changes which error text is returned.
                if (CylaLia.WebAPI.Tools.ControllerTools.PFPickReceipt.Manager.AutoReceiptEnabled(company))
                {
                    if (this.CustomConfiguration
                        .ReadBoolValue("PFPickReceiptDontUpdatePickListEachTimeWhenItemIsPicked") == false)
                    {
                        if (line.GetValue<bool>("SkipSUOptions", false))
                            return ResponseTools.GetErrorResponse(Translator.Translate("Current default SU Action must be changed in order to work with ProcessForce Auto Receipt"));
                        return ResponseTools.GetErrorResponse(Translator.Translate("This SU options cannot be choosen when Auto receipt is enabled in ProcessForce settings"));
                    }
                }

            }
            // The SU is tagged with the line's pick receipt entry before being added; LplEnabled
            // false closes the SU options on the line.
            newLp["DocEntry"] = line.GetValue<int>("DocEntry");
            line.LicensePlates.Add(newLp);
            line["SUAction"] = suAction;
            line["LplEnabled"] = false;
            return ResponseTools.GetResponse(line, HttpStatusCode.OK);
        }

        /// <summary>
        /// Finds the pick receipt entry from the child line matching WMSLineNum, which defaults to
        /// 0, or from the header when WMSLineNum is negative. If an open IR exists for that entry,
        /// its last SU with status CR is saved with status PR. The reply is always No Content.
        /// </summary>
        [HttpPut]
        [Route("api/PickReceipts/CloseLastSUWithOpenStatus", Name = "CloseLastSUWithOpenStatus")]
        public HttpResponseMessage CloseLastSUWithOpenStatus(BusinessItem value)
        {
            int pickReceiptDocEntry = 0;
            int wmsLineNum = value.GetValue<int>("WMSLineNum", 0);

            if (wmsLineNum > -1)
            {
                var line = value.Childs[0].Properties.FirstOrDefault(ln => ln.GetValue<int>("WMSLineNum") == wmsLineNum);
                pickReceiptDocEntry = line.GetValue<int>("DocEntry");
            }
            else pickReceiptDocEntry = value.Header.GetValue<int>("DocEntry");

            var irManager = new IRManager(this.Connection);
            if (irManager.ExistsOpenedIR(pickReceiptDocEntry, -3))
            {
                var sscc = irManager.GetLastSUCodeForPickReceipt(pickReceiptDocEntry, -3, "CR");
                if (!String.IsNullOrEmpty(sscc))
                {
                    var suManager = new SUManager(this.Connection);
                    Model.BusinessItem.LicensePlate lp = suManager.GetSU(sscc, false, false);
                    lp["Status"] = "PR";
                    suManager.SaveSU(lp);
                }
            }
            return ResponseTools.GetNoContentResponse();
        }

        /// <summary>
        /// Changes only the item in the request: the first SU with status CR gets status PR,
        /// nothing is saved, and the item is returned with SU options turned off.
        /// </summary>
        [HttpPut]
        [Route("api/PickReceipts/ChangeSUStatusToProduction")]
        public HttpResponseMessage ChangeSUStatusToProduction(BusinessItem value)
        {
            var newLp = value.LicensePlates.FirstOrDefault(lpl => lpl.GetValue<string>("Status").Equals("CR", StringComparison.InvariantCultureIgnoreCase));
            if (newLp != null)
                newLp["Status"] = "PR";
            value["LplEnabled"] = false;
            return ResponseTools.GetResponse(value, HttpStatusCode.OK);
        }

        /// <summary>
        /// LplEnabled is set before the catch-weight check, but a catch-weight item gets the error
        /// reply and the changed line is not returned. When BinEnabled is true, the full
        /// placeholder is passed on to CheckBin for its reply.
        /// </summary>
        [HttpPut]
        [Route("api/PickReceipts/EnableSU")]
        public HttpResponseMessage EnableSU(BusinessItemPlaceholder items)
        {
            
            var line = items.BusinessItems[1];
            line["LplEnabled"] = true;
            var header = items.BusinessItems[0];

            var itemCode = line.Header.GetValue<string>("ItemCode");
            var isCWItem = this.Connection.IsCatchWeightItem(itemCode);

            if (isCWItem) //nothing for CW items
                return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden - (" + itemCode + ")"));


            if (line.GetValue<bool>("BinEnabled", false) == true)
            {
                return CheckBin(items);
            }
            else return ResponseTools.GetResponse(line, HttpStatusCode.OK);
            
        }

        
        /// <summary>
        /// Clearing SUAction along with LplEnabled means a later CheckPFSettingsForSUAvailability
        /// call must choose the action again.
        /// </summary>
        [HttpPut]
        [Route("api/PickReceipts/DisableSU")]
        public HttpResponseMessage DisableSU(BusinessItemPlaceholder items)
        {
            var line = items.BusinessItems[1];
            line["LplEnabled"] = false;
            line["SUAction"] = "";
            return ResponseTools.GetResponse(line, HttpStatusCode.OK);
            
        }

        /// Saves the header user fields onto each pick receipt of the request (its DocEntry, else those listed in LastDocEntry).
        private void UpdateUDFForPickReceiptDocument(BusinessItem value)
        {
            string docEntry = value.GetValue<string>("DocEntry");
            // Unlike Post, there is no fallback to child lines here: with no DocEntry and an empty
            // LastDocEntry, no document is touched.
            var entries = String.IsNullOrEmpty(docEntry) ? value.GetValue("LastDocEntry", "").Split(';').Where(f => !String.IsNullOrEmpty(f)).Distinct() : new[] { docEntry };
            foreach (var entry in entries)
            {
                var udo = (Connection.PFCompany as CylaLia.ProcessForce.API.IProcessForceCompany).CreatePFObject(CylaLia.ProcessForce.API.Core.ObjectTypes.pf_PickReceipt) as CylaLia.ProcessForce.API.Documents.PickReceipt.IPickReceipt;
                udo.GetByKey(entry);
                HelperUDF.Manager.SaveUDFForPickReceiptDoc(udo, value.UserFields);
                // Throwing here, instead of returning an error reply, sends control to Post's
                // catch, which rolls back the transaction.
                if (udo.Update() != 0) throw new Exception(Connection.Company.GetLastErrorDescription());
            }
        }
    }
}
