/*
 * Saves user-defined field values sent by the client onto a cached business object and, for some
 * tables, writes them through to the database. The request holds two items: the first names the
 * cached object and the second carries the edited values together with Table, ObjectCode and Id
 * keys. After the required-field and validity checks, matching UDFs replace the user fields of the
 * cached header, or of one of its lines. The Table value then picks one write-through path:
 * storage unit info, additional batch details, serial numbers or batches, with a label print after
 * the last three, and pick-list header UDFs are saved on their own. The cache is updated last and
 * a thinned copy is returned.
 */
using System;
using System.Linq;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.UDF;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Core;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WMS.API.BOCache;
using CylaLia.WMS.API.Services.PickAndPack.UDF;

namespace CylaLia.WebAPI.Controllers
{
    public partial class UDFController : BaseController
    {
        /// <summary>
        /// A wmsLineNum of -1 means the header is edited; any other value picks a line of the
        /// parent. printerName is handed to the Printer used by the batch and serial paths.
        /// </summary>
        [HttpPut, Route("api/udf/save", Name = "saveudf")]
        public IHttpActionResult SaveUdf(BusinessItemPlaceholder items, int wmsLineNum = -1, string printerName = "")
        {
            var connection = this.Request.GetWMSConnection();
            // BusinessItems needs at least two entries. The first is swapped for the cached
            // instance, so every later change lands on the object that UpdateBO stores at the end.
            var businessItem = items.BusinessItems[0];
            var boCacheService = OpenNETCF.IoC.RootWorkItem.Services.Get<IBOCacheService>();
            businessItem = boCacheService.GetCachedBO(businessItem);

            var tmp = items.BusinessItems[1];

            string objectCode = tmp["ObjectCode"];
            string id = tmp["Id"];
            // The config type comes from the Table and ObjectCode values and is only used by the
            // required-field check below.
            string udfFunctionName = UDFConfigReader.Manager.GetUDFTransactionConfigType(tmp["Table"], tmp["ObjectCode"]);

            // Both checks run before any field is copied or written anywhere.
            HelperUDF.Manager.CheckRequiredUDFSave(connection, tmp, udfFunctionName);
            UDFChecking.Manager.CheckingValidData(connection, tmp);
            if (wmsLineNum == -1)
            {
                businessItem.UserFields.Clear();
                // Keeps only those properties of tmp.Header whose name matches,
                // case-insensitively, a property of tmp.BusinessObject.Header that is flagged
                // IsUdf; for example Table is not a UDF and is dropped. Clear followed by AddRange
                // replaces the whole set, so a UDF left out of the request is removed from the
                // cached object.
                businessItem.UserFields.AddRange(tmp.Header.Where(pr => tmp.BusinessObject.Header.Count(boP => boP.Name.Equals(pr.Name, StringComparison.InvariantCultureIgnoreCase) && boP.IsUdf) > 0));
            }
            else
            {
                // The line is found by line number, item code and warehouse. When none is found,
                // no user fields change and this method raises no error.
                var itm = HelperUDF.Manager.GetLineFromParent(this.Request, businessItem, connection, wmsLineNum, tmp["ItemCode"], tmp["WhsCode"], this.Session);
                if (itm != null)
                {
                    itm.UserFields.Clear();
                    itm.UserFields.AddRange(tmp.Header.Where(pr => tmp.BusinessObject.Header.Count(boP => boP.Name.Equals(pr.Name, StringComparison.InvariantCultureIgnoreCase) && boP.IsUdf) > 0));
                }
            }

            // This Table value picks at most one branch of the else-if chain. The pick-list check
            // further down is a separate if.
            var autoselectUDF = tmp.Header["Table"].ToString();

            // Requests whose Id is getudfForNewSU skip this branch, so nothing is written to the
            // storage unit table for them.
            if (autoselectUDF.Equals("@CT_WMS_OSTU", StringComparison.InvariantCultureIgnoreCase) && objectCode.Equals("SUInfo", StringComparison.InvariantCultureIgnoreCase) && !id.EqualsICIC("getudfForNewSU"))
            {
                UDFAutoSelectManager.Manager.Execute(Request, connection, tmp, UDFConfigReader.ConfigTransactionType.SuInfo);
                // Finds the row Code whose U_Code equals the cached SUCode. Single quotes are
                // doubled so the value can sit inside the N'...' literal.
                string su = this.Connection.ExecuteScalar<string>(String.Format(
                    "SELECT \"Code\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = N'{0}'", Convert.ToString((object)businessItem.Header["SUCode"]).Replace("'", "''")));
                HelperUDFStorageUnit.SaveInDataBaseUDFStorageUnitInfo(connection, tmp, su);
            }
            else if (tmp.Header["Table"].ToString().Equals("@CT_PF_OABT", StringComparison.InvariantCultureIgnoreCase) && objectCode.Equals("BatchInfo"))
            {
                string code = "";
                // Locking on the object returned by LockObject(Request) serializes this load, edit
                // and update with other code that locks on the same object.
                lock (LockObject(Request))
                {
                    IAdditionalBatchDetails oabt =
    (this.Connection.PFCompany as IProcessForceCompany).CreatePFObject(ObjectTypes.AdditionalBatchDetails);
                    var itemCode = (string)businessItem.Header["ItemCode"];
                    var distNr = (string)tmp.Header["DistNumber"];
                    var sysNumber = (int)tmp.Header["SysNumber"];
                    oabt.GetByItemCodeAndSysNumber(itemCode, sysNumber);
                    // Status fields change only when this setting is on. Incoming text is compared
                    // with the translated labels, so the client sends the display text. Text that
                    // matches no label leaves the field as it was.
                    if (CustomConfiguration.ReadBoolValue("BatchesEnableChangeStatusBatchInBatchInfo"))
                    {
                        var status = (string)tmp.Header["BnStatus"];
                        var qcstatus = (string)tmp.Header["BnQCStatus"];

                        if (Translator.Translate("Locked").Equals(status, StringComparison.InvariantCultureIgnoreCase))
                            oabt.U_Status = CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails
                                                               .BatchStatus.Locked;
                        else if (Translator.Translate("NotAccesible").Equals(status, StringComparison.InvariantCultureIgnoreCase))
                            oabt.U_Status = CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails
                                                               .BatchStatus.NotAccesible;
                        else if (Translator.Translate("Released").Equals(status, StringComparison.InvariantCultureIgnoreCase))
                            oabt.U_Status = CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails
                                                               .BatchStatus.Released;


                        // The QC status maps the same way across six values. An unmatched value
                        // keeps the stored status.
                        if (Translator.Translate("Failed").Equals(qcstatus, StringComparison.InvariantCultureIgnoreCase))
                            oabt.U_QCStatus = CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails
                                                              .QCStatus.Failed;
                        else if (Translator.Translate("Inspection").Equals(qcstatus, StringComparison.InvariantCultureIgnoreCase))
                            oabt.U_QCStatus = CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails
                                                              .QCStatus.Inspection;
                        else if (Translator.Translate("OnHold").Equals(qcstatus, StringComparison.InvariantCultureIgnoreCase))
                            oabt.U_QCStatus = CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails
                                                              .QCStatus.OnHold;
                        else if (Translator.Translate("Passed").Equals(qcstatus, StringComparison.InvariantCultureIgnoreCase))
                            oabt.U_QCStatus = CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails
                                                              .QCStatus.Passed;
                        else if (Translator.Translate("QCTesting").Equals(qcstatus, StringComparison.InvariantCultureIgnoreCase))
                            oabt.U_QCStatus = CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails
                                                              .QCStatus.QCTesting;
                        else if (Translator.Translate("ToBeDetermined").Equals(qcstatus, StringComparison.InvariantCultureIgnoreCase))
                            oabt.U_QCStatus = CylaLia.ProcessForce.API.Documents._Other_.AdditionalBatchDetails
                                                              .QCStatus.ToBeDetermined;
                    }

                    // Each header property whose name with a "U_" prefix exists in UDFItems is
                    // copied across, so Color goes to U_Color. Null values are skipped, so they
                    // never clear a stored field.
                    foreach (var pr in tmp.Header)
                    {
                        if (oabt.UDFItems.Contains("U_" + pr.Name))
                        {
                            if (pr.Value != null) oabt.UDFItems.Item("U_" + pr.Name).Value = pr.Value;
                        }
                    }
                    // Code is read after Update and used outside the lock to find the DocEntry to
                    // print.
                    oabt.Update();
                    code = oabt.Code;
                }
                // A null code is turned into an empty string before the lookup.
                var oabtAbsEntry = connection.ExecuteScalar<int>(String.Format("SELECT \"DocEntry\" FROM \"@CT_PF_OABT\" WHERE \"Code\" = '{0}' ", (code ?? "").Replace("'", "''")));


                // Prints one copy for the saved record.
                var printer = new Printer("AdditonalBatchDetails", connection, printerName);
                printer.PrintAfterAddDoc(oabtAbsEntry, "", 1);
            }
            else if (tmp.Header["Table"].ToString().Equals("OSRN", StringComparison.InvariantCultureIgnoreCase) && businessItem.GetValue("AbsEntry", 0) > 0)
            {
                // Starts at -1 and is set to the AbsEntry before printing. This branch runs only
                // when AbsEntry is above zero.
                var wmsAbsEntry = -1;
                lock (LockObject(Request))
                {
                    var oCompany = connection.Company.GetCompany();
                    var snDetailsService = (SAPbobsCOM.SerialNumberDetailsService)oCompany.GetCompanyService().GetBusinessService(SAPbobsCOM.ServiceTypes.SerialNumberDetailsService);
                    var snParams = (SAPbobsCOM.SerialNumberDetailParams)snDetailsService.GetDataInterface(SAPbobsCOM.SerialNumberDetailsServiceDataInterfaces.sndsSerialNumberDetailParams);
                    snParams.DocEntry = businessItem.GetValue("AbsEntry", 0);
                    wmsAbsEntry = snParams.DocEntry;
                    var snDetails = snDetailsService.Get(snParams);
                    for (var i = 0; i < snDetails.UserFields.Count; i++)
                    {
                        // Substring(2) strips the two-character prefix, turning U_Color into
                        // Color. The first header property matching that name case-insensitively
                        // supplies the value.
                        var fieldName = snDetails.UserFields.Item(i).Name.Substring(2);
                        var prp = tmp.Header.Where(p => p.Name.EqualsICIC(fieldName)).FirstOrDefault();
                        if (prp != null && prp.Value != null)
                        {
                            var field = snDetails.UserFields.Item(i);
                            // Only fields that have a matching property are written. All values
                            // are sent as strings, and a null value is skipped.
                            field.Value = prp.Value.ToString();
                        }
                    }
                    // A single Update call writes every field changed in the loop.
                    snDetailsService.Update(snDetails);
                }

                // The serial-number print uses the same layout name as the batch paths.
                var printer = new Printer("AdditonalBatchDetails", connection, printerName);
                printer.PrintAfterAddDoc(wmsAbsEntry, "", 1);
            }
            else if (tmp.Header["Table"].ToString().Equals("OBTN", StringComparison.InvariantCultureIgnoreCase) && objectCode.Equals("BatchInfo") && businessItem.GetValue("AbsEntry", 0) > 0)
            {
                // Works like the serial branch but on batch details, and it also needs ObjectCode
                // BatchInfo and an AbsEntry above zero.
                var wmsAbsEntry = -1;
                lock (LockObject(Request))
                {
                    var oCompany = connection.Company.GetCompany();
                    var batchDetailsService = (SAPbobsCOM.BatchNumberDetailsService)oCompany.GetCompanyService().GetBusinessService(SAPbobsCOM.ServiceTypes.BatchNumberDetailsService);
                    var batchParams = (SAPbobsCOM.BatchNumberDetailParams)batchDetailsService.GetDataInterface(SAPbobsCOM.BatchNumberDetailsServiceDataInterfaces.bndsBatchNumberDetailParams);
                    batchParams.DocEntry = businessItem.GetValue("AbsEntry", 0);
                    wmsAbsEntry = batchParams.DocEntry;
                    var batchDetails = batchDetailsService.Get(batchParams);
                    for (var i = 0; i < batchDetails.UserFields.Count; i++)
                    {
                        // The same name mapping is used here: strip the prefix, then take the
                        // first case-insensitive match.
                        var fieldName = batchDetails.UserFields.Item(i).Name.Substring(2);
                        var prp = tmp.Header.Where(p => p.Name.EqualsICIC(fieldName)).FirstOrDefault();
                        if (prp != null && prp.Value != null)
                        {
                            var field = batchDetails.UserFields.Item(i);
                            field.Value = prp.Value.ToString();
                        }
                    }
                    batchDetailsService.Update(batchDetails);
                }

                var printer = new Printer("AdditonalBatchDetails", connection, printerName);
                printer.PrintAfterAddDoc(wmsAbsEntry, "", 1);
            }

            // Because the Table value differs from every earlier branch, this runs only when none
            // of them did.
            if (tmp.Header["Table"].ToString().Equals("OPKL", StringComparison.InvariantCultureIgnoreCase))
            {
                UDFAutoSelectManager.Manager.Execute(Request, connection, tmp, UDFConfigReader.ConfigTransactionType.PickList);
                // Same UDF filter as for the header. The query is lazy: Any evaluates it, and
                // SaveHeaderUDF evaluates it again.
                var udfProperties = tmp.Header.Where(pr => tmp.BusinessObject.Header.Count(boP => boP.Name.Equals(pr.Name, StringComparison.InvariantCultureIgnoreCase) && boP.IsUdf) > 0);
                // The pick list entry is read from the cached object, not from the edited values.
                int pickAbsEntry = businessItem["PickAbsEntry"];
                if (udfProperties.Any())
                {
                    // The lock is taken and the save runs only when at least one UDF property was
                    // sent.
                    lock (LockObject(Request))
                    {
                        PickAndPackUDFManager.SaveHeaderUDF(connection, udfProperties, pickAbsEntry);
                    }
                }
            }

            // The full object is stored in the cache first. Only the thinned copy built from it
            // goes back to the client.
            boCacheService.UpdateBO(businessItem);
            businessItem = boCacheService.ThinnerBO(businessItem);
            return Ok(businessItem);
        }
    }
}
