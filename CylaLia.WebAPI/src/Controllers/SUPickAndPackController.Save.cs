/*
 * Saves a pick-and-pack document together with its storage units (SUs, the license plates), inside
 * one database transaction. For each plate it may save nested plates, move stock held elsewhere
 * into the plate's bin or warehouse with a stock transfer, and save the plate. A plate whose
 * content ends up empty is recorded as a whole-unit outgoing line. Each document sub-line also
 * becomes an outgoing line. These lines replace the document's inventory register rows, units
 * created during the save go into a second register, and after the commit every plate is printed.
 * Any exception rolls the transaction back and is returned as an error response.
 */
using CylaLia.Base.ServiceLayer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Controllers;
using CylaLia.WMS.API;
using CylaLia.Connection;
using System.Web.Http.Filters;
using CylaLia.WebAPI.Tools;
using System.Collections;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.Base.SU;
using System.Data.Common;
using CylaLia.Core2;
using DI = CylaLia.BaseLayer.DI;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base;
using CylaLia.Base.UDF;
using CylaLia.Base.Session;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions.Warehouse;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController : BaseController
    {
        /// <summary>
        /// Takes the document as a BusinessItem whose LicensePlates are the storage units and whose
        /// first child holds the picked lines; printerName is only used for printing after the
        /// commit.
        /// </summary>
        [HttpPut, HttpPost, Route("api/supickandpack/save")]
        public HttpResponseMessage Save(BusinessItem bi, string printerName)
        {

            // At least one picked line must have a positive Quantity, so a document whose lines
            // are all 0 is rejected before any lock or transaction is taken.
            if (bi.Childs[0].Properties.Exists(line => line.GetValue<double>("Quantity") > 0) == false)
            {
                return ResponseTools.GetErrorResponse(Translator.Translate("Cannot save empty document"));
            }

            // Saves that get the same object from LockObject for their request run one at a time,
            // which keeps two saves from writing the same units and register together.
            lock(LockObject(Request))
            {
                try
                {
                    // Everything up to the commit shares this transaction, so a failure at any
                    // step undoes the SU saves, the stock transfer and the register rows together.
                    Connection.StartTransaction();
                    SUTools sUTools = new SUTools();
                    Base.SU.IRManager irManager = new Base.SU.IRManager(Connection);
                    sUTools.Connection = Connection;
                    SUManager suManager = new SUManager(Connection);
                    // Collects the outgoing register lines: one for each emptied SU and one for
                    // each document sub-line.
                    List<SimpleBusinessItem> sus = new List<SimpleBusinessItem>();
                    // Collects what SaveSU returns for units saved with the Save flag, so they can
                    // be registered separately.
                    List<SimpleBusinessItem> newSUs = new List<SimpleBusinessItem>();
                    foreach (var su in bi.LicensePlates)
                    {
                        // Auto-select runs on the whole document bi once per plate, while the
                        // required-field check reads the current plate's own user fields; a
                        // missing required field throws and rolls everything back.
                        UDFAutoSelectManager.Manager.Execute(Request, Connection, bi, SUTools.GetUDFConfigTransactionTypeForSUHeader((CylaLia.Tools.Documents.TransactionWMS)bi["TransactionWMS"]), null, null, UDFAutoSelectManager.ConfigShowType.None);
                        HelperUDF.Manager.CheckRequiredUDF(Connection, SUTools.GetUDFConfigTransactionTypeForSUHeader((CylaLia.Tools.Documents.TransactionWMS)bi["TransactionWMS"]), null, su.UserFields);
                        // The property is looked up first, so su["Save"] is only read when it
                        // exists; a plate without it skips straight to the content check below.
                        if (su.Header.Where(pr => pr.Name.Equals("Save", StringComparison.InvariantCultureIgnoreCase)).Count() > 0 && su["Save"] == true)
                        {
                            List<LicensePlate> lps = new List<LicensePlate>();
                            foreach (LicensePlate lp in su.LicensePlates)
                            {
                                // Only nested plates that still hold content are saved; nested
                                // plates left empty stay in the list.
                                List<SimpleBusinessItem> plateContent = SUPickAndPackTools.RecalculatePartialSU(lp);
                                if (plateContent.Count > 0)
                                {
                                    lps.Add(lp);
                                    suManager.SaveSU(lp);
                                }
                            }
                            // Removing the saved nested plates keeps them out of the transfer
                            // selection that follows.
                            lps.ForEach(lp => su.LicensePlates.Remove(lp));

                            IEnumerable<LicensePlate> lpToTransfer = Enumerable.Empty<LicensePlate>();
                            IEnumerable<SubBusinessItemContainer> lnsToTransfer = Enumerable.Empty<SubBusinessItemContainer>();
                            int suBinAbs = su.Header.GetValue<int>("BinAbs");
                            string suWhsCode = su.Header.GetValue<string>("WhsCode");
                            // With a bin on the SU, anything not in that bin must move; without
                            // one, only warehouse codes are compared.
                            if(su.Header.GetValue<int>("BinAbs") > 0)
                            {
                                // These queries are lazy, so each Count() and the foreach below
                                // run them again over the plate's current collections.
                                lpToTransfer = su.LicensePlates.Where(suToTransfer => suToTransfer.Header["BinAbs"] != suBinAbs);
                                // A line qualifies if any one of its bin allocations lies outside
                                // the SU's bin, even when its other allocations are already there.
                                lnsToTransfer = su.Childs[0].Properties.Where(it => it.BinAllocations.Any(b => b.GetValue<int>("BinAbsEntry") != suBinAbs));
                            }
                            else
                            {
                                lpToTransfer = su.LicensePlates.Where(suToTransfer => suToTransfer.Header["WhsCode"] != su.Header["WhsCode"]);
                                lnsToTransfer = su.Childs[0].Properties.Where(it => it.Properties.GetValue<string>("WhsCode") != suWhsCode);

                            }
                            // Nothing is posted when all content already sits where the SU is.
                            if (lpToTransfer.Count() > 0 || lnsToTransfer.Count() > 0)
                            {
                                BusinessItem strBi = new BusinessItem();
                                strBi.Childs.Add(new SubBusinessItem());
                                // Each plate is tagged with the SU's bin as its destination, and
                                // its content is added to strBi. Lines from plates and loose lines
                                // therefore all end up in the single child that the posting loop
                                // reads.
                                if (lpToTransfer.Count() > 0)
                                {
                                    foreach (LicensePlate strLp in lpToTransfer)
                                    {
                                        ((BusinessItem)strLp)["ToBinAbs"] = suBinAbs;
                                        ((BusinessItem)strLp)["ToBinCode"] = WarehouseExtensions.BinCode(Connection, suBinAbs);
                                        sUTools.AddSUContentToInventoryTransfer(strLp, strBi, suWhsCode, "", Session);
                                    }
                                }
                                if (lnsToTransfer.Count() > 0)
                                    strBi.Childs[0].Properties
                                    .AddRange(lnsToTransfer);
                                
                                // Builds one stock transfer with a row for each collected line;
                                // every row moves stock from the line's own WhsCode into the SU's
                                // warehouse.
                                DI.StockTransfer stockTransfer = Connection.Company.GetBusinessObject(DI.BoObjectTypes.oStockTransfer);
                                DI.StockTransfer_Lines transferLines = stockTransfer.Lines;
                                foreach (SubBusinessItemContainer line in strBi.Childs[0].Properties)
                                {
                                    transferLines.ItemCode = line["ItemCode"]; 
                                    transferLines.FromWarehouseCode =  line["WhsCode"];
                                    transferLines.WarehouseCode = suWhsCode;


                                    DI.BatchNumbers batchNumbers = transferLines.BatchNumbers;
                                    // The row quantity is the sum of the batch sub-lines; for
                                    // example, batches of 3 and 2 give 5.
                                    transferLines.Quantity = line.SubLines.Sum(bt => bt.GetValue<double>("Quantity"));
                                    bool firstBatch = true;
                                    // The first batch fills the row already present, and each
                                    // later batch calls Add first. With batches A(3) and B(2), A
                                    // fills row 0 and B fills row 1.
                                    foreach (SubBusinessItemContainer batchLine in line.SubLines)
                                    {
                                        if (!firstBatch)
                                            batchNumbers.Add();
                                        firstBatch = false;
                                        batchNumbers.BatchNumber = batchLine["DistNumber"];
                                        batchNumbers.Quantity = batchLine["Quantity"];
                                    }
                                    DI.StockTransferLinesBinAllocations stBins = transferLines.BinAllocations;
                                    if (line.BinAllocations.Count() > 0)
                                    {
                                        // Each source bin produces an allocation that takes its
                                        // quantity out of that bin.
                                        line.BinAllocations.ForEach(bin =>
                                        {
                                            DI.StockTransferLinesBinAllocations nb = stBins;
                                            {
                                                nb.BinAbsEntry = bin["BinAbsEntry"];
                                                nb.Quantity = bin["Quantity"];
                                                nb.BinActionType = DI.BinActionTypeEnum.batFromWarehouse;
                                                // The allocation is tied to the batch row at index
                                                // batchNumbers.Count - 1 of the current line.
                                                nb.SerialAndBatchNumbersBaseLine = batchNumbers.Count - 1;
                                            }
                                            stBins.Add();
                                            // When the SU has a bin, a matching allocation of the
                                            // same quantity puts the stock into it; without a bin,
                                            // only the outgoing side is written.
                                            if (suBinAbs > 0)
                                            {
                                                nb.BinAbsEntry = suBinAbs;
                                                nb.Quantity = bin["Quantity"];
                                                nb.BinActionType = DI.BinActionTypeEnum.batToWarehouse;
                                                nb.SerialAndBatchNumbersBaseLine = batchNumbers.Count - 1;
                                                stBins.Add();
                                            }

                                        });
                                    }
                                    // The batch and transfer rows are closed before the next line
                                    // starts writing its own values.
                                    batchNumbers.Add();

                                    transferLines.Add();
                                }


                                // A non-zero result throws with the connection's last error text,
                                // which reaches the catch and undoes every SU save made so far.
                                int result = stockTransfer.Add();
                                string resultString = Connection.Company.GetLastErrorDescription();
                                if (result != 0)
                                    throw new Exception(resultString);
                            }


                            // Units created by this save are kept in newSUs so they can be
                            // registered against the document's register below.
                            newSUs.AddRange(suManager.SaveSU(su));
                        }

                        // Runs for every plate, whether or not the Save flag was set: a plate that
                        // still holds content is saved again, and an empty plate takes the else
                        // branch.
                        List<SimpleBusinessItem> remainingContent = SUPickAndPackTools.RecalculatePartialSU(su);
                        if(remainingContent.Count > 0)
                        {
                            suManager.SaveSU(su);

                        }
                        else
                        {
                            // A plate with serialized items can only be emptied when serialization
                            // is enabled in the custom configuration and the service layer
                            // connection is up; otherwise the whole save fails.
                            if (SUTools.SUContainsSerializedItem(su, Connection, suManager))
                            {
                                if (!CustomConfigurationManager.GetReader(Connection).ReadBoolValue("SerializationEnabled"))
                                    throw new Exception(Translator.Translate("Serialization is disabled"));
                                if (!ServiceLayerConnection.IsServiceLayerConnected(this.Connection, this.Session))
                                    throw new Exception(Translator.Translate("Cannot connect to CylaLia AppEngine"));
                            }

                            // An emptied plate is recorded as one outgoing line for the whole
                            // unit: SUCode identifies it and SULineQty is 1.
                            SimpleBusinessItem slineSU = new SimpleBusinessItem();
                            slineSU.Header.Add(new BusinessProperty { Name = "ItemCode", Value = "" });
                            slineSU.Header.Add(new BusinessProperty { Name = "WhsCode", Value = ((BusinessItem)su).Header.GetValue<string>("WhsCode") });
                            slineSU.Header.Add(new BusinessProperty { Name = "SUCode", Value = ((BusinessItem)su).Header.GetValue<string>("Code") });
                            // The -1 and empty values fill fields that a whole-unit line does not
                            // use, so all register lines have the same set of properties.
                            slineSU.Header.Add(new BusinessProperty { Name = "SULine", Value = -1 });
                            slineSU.Header.Add(new BusinessProperty { Name = "SULineQty", Value = 1 });
                            slineSU.Header.Add(new BusinessProperty { Name = "Direction", Value = "OUT" });
                            slineSU.Header.Add(new BusinessProperty { Name = "DocLineNum", Value = -1 });
                            slineSU.Header.Add(new BusinessProperty { Name = "OriginalSU", Value = "" });
                            slineSU.Header.Add(new BusinessProperty { Name = "OriginalSULn", Value = -1 });
                            slineSU.Header.Add(new BusinessProperty { Name = "OriginalSUQty", Value = -1 });
                            slineSU.Header.Add(new BusinessProperty { Name = "DistNumber", Value = "" });
                            sus.Add(slineSU);
                        }
                    }

                    // Each sub-line of each document line becomes one outgoing line carrying its
                    // own quantity and DistNumber.
                    foreach (SubBusinessItemContainer line in bi.Childs[0].Properties)
                    {
                        foreach (SubBusinessItemContainer subLine in line.SubLines)
                        {
                            SimpleBusinessItem lineSU = new SimpleBusinessItem();
                            string whsCode = line.GetValue<string>("WhsCode");

                            // A bin allocation is matched to the sub-line by LineId. If one is
                            // found, WhsCode holds that bin's code; otherwise it keeps the line's
                            // warehouse code.
                            SubBusinessItemContainer binLine = line.BinAllocations.FirstOrDefault(ln => ln["LineId"] == subLine["LineId"]);
                            if(binLine != null)
                            {
                                whsCode = WarehouseExtensions.BinCode(Connection, binLine.GetValue<int>("BinAbsEntry"));
                            }
                            lineSU.Header.Add(new BusinessProperty { Name = "ItemCode", Value = line.GetValue<string>("ItemCode") });
                            lineSU.Header.Add(new BusinessProperty { Name = "WhsCode", Value = whsCode });
                            lineSU.Header.Add(new BusinessProperty { Name = "SUCode", Value = "" });
                            lineSU.Header.Add(new BusinessProperty { Name = "SULine", Value = -1 });
                            lineSU.Header.Add(new BusinessProperty { Name = "SULineQty", Value = subLine.GetValue<double>("Quantity") });
                            lineSU.Header.Add(new BusinessProperty { Name = "Direction", Value = "OUT" });
                            lineSU.Header.Add(new BusinessProperty { Name = "DocLineNum", Value = line.GetValue<int>("WMSLineNum") });
                            // Sub-lines without the Original fields get "", -1 and -1.0, the same
                            // defaults the whole-unit lines use.
                            lineSU.Header.Add(new BusinessProperty { Name = "OriginalSU", Value = subLine.Properties.Count(ln => ln.Name.Equals("OriginalSU", StringComparison.InvariantCultureIgnoreCase)) > 0 ? subLine.GetValue<string>("OriginalSU") : "" });
                            lineSU.Header.Add(new BusinessProperty { Name = "OriginalSULn", Value = subLine.Properties.Count(ln => ln.Name.Equals("OriginalSULn", StringComparison.InvariantCultureIgnoreCase)) > 0 ? subLine.GetValue<int>("OriginalSULn") : -1 });
                            lineSU.Header.Add(new BusinessProperty { Name = "OriginalSUQty", Value = subLine.Properties.Count(ln => ln.Name.Equals("OriginalSUQty", StringComparison.InvariantCultureIgnoreCase)) > 0 ? subLine.GetValue<double>("OriginalSUQty") : -1.0 });
                            lineSU.Header.Add(new BusinessProperty { Name = "DistNumber", Value = subLine.GetValue<string>("DistNumber") });
                            sus.Add(lineSU);


                        }
                    }
                    // With no lines at all, the register is left as it was.
                    if (sus.Count > 0)
                    {
                        int docType = ((BusinessItem)bi).Header.GetValue<int>("DocType");
                        // DocType 1 and any value other than 3 look up with -4; DocType 3 uses -5.
                        int docTypeToSearch = -4;
                        if (docType == 1)
                            docTypeToSearch = -4;
                        else if (docType == 3)
                            docTypeToSearch = -5;

                        string irCode = irManager.GetIRCode(((BusinessItem)bi).Header.GetValue<int>("DocEntry"), docTypeToSearch);
                        // The register's existing rows are deleted before it is written again, so
                        // repeated saves replace rows rather than adding to them. A null code
                        // becomes an empty string, and single quotes are doubled before the value
                        // goes into the SQL text.
                        Connection.ExecuteQuery("DELETE FROM \"@CT_WMS_IRG1\" WHERE \"Code\" = '" + (irCode ?? string.Empty).Replace("'", "''") + "'");
                        string irCodeResult = irManager.SaveInventoryRegister(sus, ((BusinessItem)bi).Header.GetValue<int>("DocEntry"), docTypeToSearch, false, "","");
                        // New units go into a second register linked to irCodeResult, with -1
                        // entry and type and the flag set to true.
                        if (newSUs.Count > 0)
                            irManager.SaveInventoryRegister(newSUs, -1, -1, true, irCodeResult);
                    }
                    // The commit runs only after every unit, transfer and register write has
                    // succeeded.
                    Connection.EndTransaction(DI.BoWfTransOpt.wf_Commit);
                    // Printing runs after the commit, so an exception here still produces an error
                    // response even though the commit has already run.
                    foreach (var su in bi.LicensePlates)
                        PrintSU(su, printerName);
                }
                catch (Exception ex)
                {
                    // Rolls back only while a transaction is still open, then returns the
                    // exception message as the error response.
                    if (Connection.InTransaction)
                        Connection.EndTransaction(DI.BoWfTransOpt.wf_RollBack);
                    return ResponseTools.GetErrorResponse(ex.Message);
                }

            }
            // Reached only when the try block completes, after the lock has been released.
            return ResponseTools.GetOkMessageResponse(Translator.Translate("SU Pick And Pack successfully saved"));
        }
    }
}
