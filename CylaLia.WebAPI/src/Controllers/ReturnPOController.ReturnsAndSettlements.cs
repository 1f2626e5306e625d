/*
 * Serves Web API endpoints for purchase returns and settlement invoices. The three GET actions
 * check their query arguments and reject status filters, then read documents either through a WMS
 * receipt reader or through BusinessItemReceiver, depending on the WMS license found on conn.
 * ReturnsReceipt builds a document through BusinessItemData. ReturnReceived creates a receipt
 * through WMSReceiptPurchase. SettlementInvoice adds a purchase invoice through the DI API, then
 * adds a stock transfer and posts serialization data. Every action that reads or writes data calls
 * ChangesDatabaseConnection first, and the write paths wrap their work in conn.StartTransaction
 * and Commit, rolling back in a catch only while conn still reports an open transaction.
 */
using CylaLia.Base;
using CylaLia.Base.ServiceLayer;
using CylaLia.Core2.DI.Database;
using CylaLia.SAP;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.WebAPI.Model;

namespace CylaLia.WebAPI.Controllers
{
    /// <summary>
    /// Api Controller that manages all methods related to Returns operations
    /// </summary>
    [TimeActionFilter]
    public partial class ReturnPOController : CylaLia.Base.BaseController
    {
        #region public
        #region GET

        /// <summary>
        /// Gets Returns
        /// </summary>
        /// <param name="docKey">Internal key of created document</param>
        /// <param name="docNum">Numbering series DocNum of created document </param>
        /// <param name="orderBy">Sort Criteria
        ///For example:  orderBy= "DocNum asc", orderBy= "Header_CardCode desc, Header_CardName asc", orderBy="SubLines_cust.field_Value asc"
        /// </param>
        /// <param name="filterBy">Filter Criteria
        ///For example:  filterBy= "DocNum eq '100'"
        ///For example:  filterBy= equality operators 'eq', 'ne', 'ge', 'gt', 'le', and 'lt' 
        /// </param>
        /// <param name="skip">The number of items in the queried collection that are to be skipped</param>
        /// <param name="limit">The number of items in the queried collection to be included in the result</param>
        public HttpResponseMessage GetConfirmedReturns(string docKey = "", string docNum = "", string orderBy = "", string filterBy = "", int skip = 0, int limit = int.MaxValue)
        {
            // docKey and docNum are alternative ways to pick one document. Sending both, for
            // example docKey "12" with docNum "100", throws IncorrectRequest before any database
            // call is made.
            if (!string.IsNullOrEmpty(docKey) && !string.IsNullOrEmpty(docNum))
            {
                throw new WebAPIException() { ErrorCode = CylaLia.WebAPI.Model.Errors.ErrorCode.IncorrectRequest, ErrorMessage = "Both docKey and docNum can't be sent at the same time" };
            }

            // This runs before conn is used below by the receiver and by the license lookup, so
            // any connection switch it makes applies to the whole query.
            ChangesDatabaseConnection();

            //HANDLE FILTER
            if (!string.IsNullOrEmpty(filterBy))
            {
                // Only the parsed property names are checked here; the values and operators in
                // filterBy are not inspected at this step.
                var filterPropertiesDictionary = DeterminateFilterByPropertyName(filterBy);
                // FindIndex returns -1 when no key equals the document status property name, so an
                // index of zero or more means the caller tried to filter on status.
                var documentStatusIndex = filterPropertiesDictionary.Keys.ToList().FindIndex(x => x == CylaLia.WebAPI.Model.DocumentStatus.DocumentStatusConstants.DocumentStatusName);
                if (documentStatusIndex >= 0)
                {
                    // Status filters are rejected outright, so a filterBy naming the status
                    // property with any operator fails here with IncorrectRequest.
                    throw new WebAPIException() { ErrorCode = CylaLia.WebAPI.Model.Errors.ErrorCode.IncorrectRequest, ErrorMessage = "Filtering orders by document status is not possible" };
                }
            }


            // Built with nameof, so the text is exactly "Header.CardType eq 'cSupplier'" and
            // changes if either member is renamed. It limits the listing to supplier documents.
            var mainFilter = string.Concat("Header.", nameof(SAPbobsCOM.BusinessPartners.CardType), " eq '", nameof(CylaLia.WebAPI.Model.BusinessItem.CardType.cSupplier), "'");

            // CombineFilters joins the fixed supplier condition with the caller's filterBy. The
            // receiver also carries the key selectors, sort order, skip and limit for the None
            // license path.
            CylaLia.WebAPI.Model.BusinessItem.BusinessItemReceiver receiver = new BusinessItemReceiver(conn, Session,
                CylaLia.WebAPI.Model.BusinessItem.BusinessProperties.FullSubLines, false, docKey, docNum, orderBy, CombineFilters(mainFilter, filterBy), skip, limit);
            // WMS-specific fields are left out of the receiver's result for this listing.
            receiver.WMSFields = false;
            var result = new BusinessItemList();
            // WMS and Newbie licenses read through the WMS receipt core, and None uses the
            // receiver's own query. A license value not listed leaves result as the empty list
            // created above, which is still serialized and returned.
            switch (MigrationUtils.GetWMSLicense(conn))
            {
                case MigrationUtils.WMSLicenseType.WMS:
                case MigrationUtils.WMSLicenseType.Newbie:
                    // Only receiver.Filter and the fixed InProgress status are passed to the WMS
                    // reader. orderBy, skip and limit are used here only to the extent that Filter
                    // includes them.
                    using (CylaLia.WMS.API.ReceiptPurchase.WMSReceiptPurchase GetDeliverySalesCore = new CylaLia.WMS.API.ReceiptPurchase.WMSReceiptPurchase(conn))
                    {
                        result.Items = GetDeliverySalesCore.GetReturns(receiver.Filter, CylaLia.WMS.API.ReceiptPurchase.WMSReceiptPurchaseStatus.InProgress).ToList();
                        // The count is read through the IWMSCoreLists interface on the Items
                        // object. This has to happen before the next line disposes that same
                        // object.
                        result.ItemCount = ((WMS.API.ReceiptPurchase.IWMSCoreLists<WMS.API.ReceiptPurchase.ReceiveCore>)result.Items).ItemCount;
                        ((IWMSCoreLists<CylaLia.WMS.API.ReceiptPurchase.ReceiveCore>)result.Items).Dispose();
                    }
                    break;
                case MigrationUtils.WMSLicenseType.None:
                    // Without a WMS license, the receiver runs its own query and its result
                    // replaces the empty list.
                    result = receiver.GetConfirmedReturns();
                    break;
            }

            // GetContent serializes the list, and the text is sent as StringContent, whose default
            // media type is text/plain, with status 200.
            var content = GetContent(result);
            var response = Request.CreateResponse();
            response.Content = new StringContent(content);
            response.StatusCode = HttpStatusCode.OK;
            return response;
        }

        /// <summary>
        /// Gets Returns Received
        /// </summary>
        /// <param name="docKey">Internal key of created document</param>
        /// <param name="docNum">Numbering series DocNum of created Return Received</param>
        /// <param name="orderBy">Sort Criteria
        ///For example:  orderBy= "DocNum asc", orderBy= "Header_CardCode desc, Header_CardName asc", orderBy="SubLines_cust.field_Value asc"
        /// </param>
        /// <param name="filterBy">Filter Criteria
        ///For example:  filterBy= "DocNum eq '100'"
        ///For example:  filterBy= equality operators 'eq', 'ne', 'ge', 'gt', 'le', and 'lt' 
        /// </param>
        /// <param name="skip">The number of items in the queried collection that are to be skipped</param>
        /// <param name="limit">The number of items in the queried collection to be included in the result</param>


        public HttpResponseMessage GetCreatedReturnsReceived(string docKey = "", string docNum = "",  string orderBy = "", string filterBy = "", int skip = 0, int limit = int.MaxValue)
        {
            // Same rule as in GetConfirmedReturns: sending both selectors throws IncorrectRequest
            // before the connection is touched.
            if (!string.IsNullOrEmpty(docKey) && !string.IsNullOrEmpty(docNum))
            {
                throw new WebAPIException() { ErrorCode = CylaLia.WebAPI.Model.Errors.ErrorCode.IncorrectRequest, ErrorMessage = "Both docKey and docNum can't be sent at the same time" };
            }

            // Must run before conn is read below by the receiver and the license lookup.
            ChangesDatabaseConnection();

            //HANDLE FILTER
            if (!string.IsNullOrEmpty(filterBy))
            {
                // As in GetConfirmedReturns, only the parsed property names are checked, so a
                // status condition anywhere in filterBy is refused.
                var filterPropertiesDictionary = DeterminateFilterByPropertyName(filterBy);
                var documentStatusIndex = filterPropertiesDictionary.Keys.ToList().FindIndex(x => x == CylaLia.WebAPI.Model.DocumentStatus.DocumentStatusConstants.DocumentStatusName);
                if (documentStatusIndex >= 0)
                {
                    throw new WebAPIException() { ErrorCode = CylaLia.WebAPI.Model.Errors.ErrorCode.IncorrectRequest, ErrorMessage = "Filtering orders by document status is not possible" };
                }
            }


            // No fixed condition is added here, so CombineFilters receives an empty first part and
            // only the caller's filterBy restricts the result.
            var mainFilter = "";

            CylaLia.WebAPI.Model.BusinessItem.BusinessItemReceiver receiver = new BusinessItemReceiver(conn, Session,
                CylaLia.WebAPI.Model.BusinessItem.BusinessProperties.FullSubLines, false, docKey, docNum, orderBy, CombineFilters(mainFilter, filterBy), skip, limit);
            receiver.WMSFields = false;
            // Unlike GetConfirmedReturns, this listing sets UDfields to true on the receiver.
            receiver.UDfields = true;
            var result = new BusinessItemList();
            // The WMS and Newbie branch is the same call as in GetConfirmedReturns (GetReturns
            // with InProgress). Only the None branch differs, calling the receiver's
            // GetCreatedReturnsReceived.
            switch (MigrationUtils.GetWMSLicense(conn))
            {
                case MigrationUtils.WMSLicenseType.WMS:
                case MigrationUtils.WMSLicenseType.Newbie:
                    using (CylaLia.WMS.API.ReceiptPurchase.WMSReceiptPurchase GetDeliverySalesCore = new CylaLia.WMS.API.ReceiptPurchase.WMSReceiptPurchase(conn))
                    {
                        result.Items = GetDeliverySalesCore.GetReturns(receiver.Filter, CylaLia.WMS.API.ReceiptPurchase.WMSReceiptPurchaseStatus.InProgress).ToList();
                        // ItemCount is read before the Items object is disposed on the following
                        // line.
                        result.ItemCount = ((WMS.API.ReceiptPurchase.IWMSCoreLists<WMS.API.ReceiptPurchase.ReceiveCore>)result.Items).ItemCount;
                        ((IWMSCoreLists<CylaLia.WMS.API.ReceiptPurchase.ReceiveCore>)result.Items).Dispose();
                    }
                    break;
                case MigrationUtils.WMSLicenseType.None:
                    result = receiver.GetCreatedReturnsReceived();
                    break;
            }

            // Serialized list returned as plain StringContent with status 200.
            var content = GetContent(result);
            var response = Request.CreateResponse();
            response.Content = new StringContent(content);
            response.StatusCode = HttpStatusCode.OK;
            return response;
        }


        /// <summary>
        /// Gets Returns Stock Transfer
        /// </summary>
        /// <param name="docKey">Internal key of created document</param>
        /// <param name="docNum">Numbering series DocNum of created Return Stock Transfer</param>
        /// <param name="orderBy">Sort Criteria
        ///For example:  orderBy= "DocNum asc", orderBy= "Header_CardCode desc, Header_CardName asc", orderBy="SubLines_cust.field_Value asc"
        /// </param>
        /// <param name="filterBy">Filter Criteria
        ///For example:  filterBy= "DocNum eq '100'"
        ///For example:  filterBy= equality operators 'eq', 'ne', 'ge', 'gt', 'le', and 'lt' 
        /// </param>
        /// <param name="skip">The number of items in the queried collection that are to be skipped</param>
        /// <param name="limit">The number of items in the queried collection to be included in the result</param>


        public HttpResponseMessage GetCreatedReturnsStockTransfer(string docKey = "", string docNum = "", string orderBy = "", string filterBy = "", int skip = 0, int limit = int.MaxValue)
        {
            // Passing both docKey and docNum is refused with IncorrectRequest.
            if (!string.IsNullOrEmpty(docKey) && !string.IsNullOrEmpty(docNum))
            {
                throw new WebAPIException() { ErrorCode = CylaLia.WebAPI.Model.Errors.ErrorCode.IncorrectRequest, ErrorMessage = "Both docKey and docNum can't be sent at the same time" };
            }

            // Runs before conn is used for the receiver and the license query.
            ChangesDatabaseConnection();

            //HANDLE FILTER
            if (!string.IsNullOrEmpty(filterBy))
            {
                // Refuses any filter whose parsed property names include the document status name.
                var filterPropertiesDictionary = DeterminateFilterByPropertyName(filterBy);
                var documentStatusIndex = filterPropertiesDictionary.Keys.ToList().FindIndex(x => x == CylaLia.WebAPI.Model.DocumentStatus.DocumentStatusConstants.DocumentStatusName);
                if (documentStatusIndex >= 0)
                {
                    throw new WebAPIException() { ErrorCode = CylaLia.WebAPI.Model.Errors.ErrorCode.IncorrectRequest, ErrorMessage = "Filtering orders by document status is not possible" };
                }
            }


            // Empty fixed condition, so the caller's filterBy is the only restriction.
            var mainFilter = "";

            CylaLia.WebAPI.Model.BusinessItem.BusinessItemReceiver receiver = new BusinessItemReceiver(conn, Session,
                CylaLia.WebAPI.Model.BusinessItem.BusinessProperties.FullSubLines, false, docKey, docNum, orderBy, CombineFilters(mainFilter, filterBy), skip, limit);
            receiver.WMSFields = false;
            // User-defined fields are turned on, as in GetCreatedReturnsReceived.
            receiver.UDfields = true;
            var result = new BusinessItemList();
            // The WMS and Newbie branch reads GetReturns with InProgress. Only the None branch
            // calls the receiver's GetCreatedReturnsStockTransfer.
            switch (MigrationUtils.GetWMSLicense(conn))
            {
                case MigrationUtils.WMSLicenseType.WMS:
                case MigrationUtils.WMSLicenseType.Newbie:
                    using (CylaLia.WMS.API.ReceiptPurchase.WMSReceiptPurchase GetDeliverySalesCore = new CylaLia.WMS.API.ReceiptPurchase.WMSReceiptPurchase(conn))
                    {
                        result.Items = GetDeliverySalesCore.GetReturns(receiver.Filter, CylaLia.WMS.API.ReceiptPurchase.WMSReceiptPurchaseStatus.InProgress).ToList();
                        // Count taken through IWMSCoreLists before the list object is disposed.
                        result.ItemCount = ((WMS.API.ReceiptPurchase.IWMSCoreLists<WMS.API.ReceiptPurchase.ReceiveCore>)result.Items).ItemCount;
                        ((IWMSCoreLists<CylaLia.WMS.API.ReceiptPurchase.ReceiveCore>)result.Items).Dispose();
                    }
                    break;
                case MigrationUtils.WMSLicenseType.None:
                    result = receiver.GetCreatedReturnsStockTransfer();
                    break;
            }

            // Serialized result sent with status 200.
            var content = GetContent(result);
            var response = Request.CreateResponse();
            response.Content = new StringContent(content);
            response.StatusCode = HttpStatusCode.OK;
            return response;
        }
        #endregion
        #region POST

        /// <summary>
        /// Creates Returns (inventory delivery) document
        /// </summary>
        /// <param name="businessItem">Json representation of document</param>
        /// <param name="printerName">Name of WEB API printer to print document </param>
        [HttpPost]
        public HttpResponseMessage ReturnsReceipt([FromBody]BusinessItem businessItem, string printerName = "")
        {
                
                    // The before-hook runs ahead of any database work. When a handler sets Cancel,
                    // the unchanged item is returned through GetResponse and nothing is written.
                    CylaLia.WebAPI.Model.ModelEventArgs.ModelEventArgs eventArgs = OnBeforeReturnPO(businessItem);
                    if (eventArgs.Cancel)
                    {
                        return GetResponse(businessItem);
                    }

                    var docKey = "";
                    // Called before the transaction starts, so StartTransaction and the document
                    // creator use the connection as it is after this call.
                    ChangesDatabaseConnection();
                    // Declared outside the try so the variable exists before the transaction
                    // opens.
                    BusinessItemData xmlDocCreator = default(BusinessItemData);
                    try
                    {
                        // The transaction opens before the document is built, so AddDocument and
                        // Commit form one unit. Any exception up to Commit is rolled back by the
                        // catch below.
                        this.conn.StartTransaction();

                        // The creator takes the incoming item as is; the loop below adds
                        // SimpleLines to its lines before the document is added.
                        xmlDocCreator = new BusinessItemData(conn, Session, SboGuiApi);
                        xmlDocCreator.BusinessItem = businessItem;
             // For each line, sublines with a WMSLineNum custom property of zero or more are
             // copied into the line's SimpleLines. For example, sublines with WMSLineNum 0, -1 and
             // 2 add two entries, and the -1 subline is skipped.
             foreach ( var line   in xmlDocCreator.BusinessItem.Lines)
            {
                     // Every SimpleLines entry added here gets No = 1, whatever line or subline it
                     // comes from.
                     const int No = 1; 
                foreach (var pr in line.SubLines)
                {
                    if (pr.CustomProperties.GetValue<int>("WMSLineNum")>=0)
                    {
                           line.SimpleLines.Add(new Model.BusinessItem.SimpleBusinessItem
                            {
                            ItemCode = pr.CustomProperties.GetValue<string>("ItemCode"),
                            Quantity = pr.CustomProperties.GetValue<double>("Quantity"),
                            SerialBatch = pr.CustomProperties.GetValue<string>("DistNumber"),
                            ExpiryDate = pr.CustomProperties.GetValue<DateTime?>("ExpiryDate"),
                            Location = pr.CustomProperties.GetValue<string>("Location" ),
                            ManualLine = pr.CustomProperties.GetValue<bool?>("ManualLine"),
                            WMSLineNum = pr.CustomProperties.GetValue<int>("WMSLineNum"),
                            No = No
                            });
                    }
                }

            } 
                        // The XML is logged before AddDocument, so it is recorded even when the
                        // add then fails.
                        xmlDocCreator.LogXML();
                        xmlDocCreator.AddDocument();
                        // DocKey is read only after AddDocument has run, and is kept as text for
                        // the print call.
                        docKey = xmlDocCreator.DocKey.ToString();

                        // Commit comes before printing and the after-hook. A failure in either of
                        // those reaches the catch with no open transaction, so the added document
                        // stays and the exception is rethrown.
                        this.conn.Commit();
                        if ((docKey != null) && (!string.IsNullOrEmpty(printerName)))
                        {
                            // The printer is set up for the InventoryPosting document type and
                            // receives the business item; the key is parsed back from the DocKey
                            // text.
                            Model.Printer.Printer printer = new Model.Printer.Printer(PrintableDocumentTypeConstans.InventoryPosting, this.conn, printerName, false, PrinterDataType.NoSet, businessItem);
                            printer.PrintAfterAddDoc(int.Parse(docKey), "", 1, true);
                        }

                        // The after-hook runs only once commit and any requested print have
                        // finished without throwing.
                        OnAfterReturnPO(businessItem);
                    }
                    catch (System.Exception e)
                    {
                        // Rollback depends on InTransaction because the exception may come from
                        // printing or the after-hook, after Commit has already closed the
                        // transaction.
                        if (this.conn.Database.InTransaction)
                        {
                            this.conn.Rollback();
                        }


                        throw;
                    }

                    // The response is built from the item passed in, which now includes the
                    // SimpleLines added above.
                    return GetResponse(businessItem);
                
         
        }
        /// <summary>
        /// Creates Returns Received(ReceiptPurchase) document
        /// </summary>
        /// <param name="receiveCore">Header of document</param>
        /// <param name="content">Json representation of document lines</param>
        /// <param name="printerName">Name of WEB API printer to print document </param>
        [HttpPost]
        public HttpResponseMessage ReturnReceived(WMS.API.ReceiptPurchase.ReceiveCore receiveCore, [FromBody] List<WMS.API.ReceiptPurchase.ReceiveLineCore> content, string printerName = "")
        {
            // The provider is used only in the None license branch, to read confirmed returns.
            ReceiptPurchaseProvider receiptProvider = new ReceiptPurchaseProvider();
            ChangesDatabaseConnection();
            int lineNum = 0;
            // A null or empty list of lines is refused with IntermediateDocumentWithoutLines
            // before the license is checked or any transaction opens.
            if (content == null || content.Count == 0)
            {
                throw new WebAPIException() { ErrorCode = CylaLia.WebAPI.Model.Errors.ErrorCode.IntermediateDocumentWithoutLines, ErrorMessage = WebAPIErrorConstants.MessageIntermediateDocumentWithoutLines };
            }
            WMS.API.ReceiptPurchase.ReceiveCore newCore = null;
            switch (MigrationUtils.GetWMSLicense(conn))
            {
                 case MigrationUtils.WMSLicenseType.WMS:
                 case MigrationUtils.WMSLicenseType.Newbie:
                      try
                        {
                             // Content lines are numbered from 0 in list order. For example, three
                             // content lines get LineNum 0, 1 and 2.
                             content.ForEach(x => { x.LineNum = lineNum; lineNum++; });
                            // Receiving lines continue the same counter, so after three content
                            // lines two receiving lines get 3 and 4. The Where predicate renumbers
                            // as a side effect, and ToList forces it to run.
                            if(receiveCore!=null)
                                 receiveCore.ReceivingLines.Where(x => {
                                                       x.LineNum = lineNum; lineNum++;
                                                       return true;
                                }).ToList();
                             // The transaction opens only after renumbering, and covers just
                             // ReceiveReturnedPO. StartSerializationActionSave runs after Commit,
                             // outside that transaction.
                             conn.StartTransaction();
                            using (WMSReceiptPurchase prep = new WMSReceiptPurchase(conn))
                            {
                                newCore = prep.ReceiveReturnedPO(receiveCore, (List<WMS.API.ReceiptPurchase.ReceiveLineCore>)content);
                            }
                            conn.Commit();
                            StartSerializationActionSave(newCore.DocEntry);
                        }
                        catch (System.Exception)
                        {
                            // Guarded because the exception may come from
                            // StartSerializationActionSave after Commit has already ended the
                            // transaction.
                            if (conn.Database.InTransaction)
                            {
                                this.conn.Rollback();
                            }
                            throw;
                        }
                        break;

                    case CylaLia.WebAPI.Model.Utils.MigrationUtils.WMSLicenseType.None:
                        // Without a WMS license, the confirmed returns are read first, and
                        // CreateAndMapDocumentData picks the one matching
                        // receiveCore.PurchaseDocEntry to build newCore and set isNoWMS.
                        var confirmedReturns = receiptProvider.GetConfirmedReturnsDictionary(conn, Session);
                        using (WMSReceiptPurchase prep = new WMSReceiptPurchase(conn))
                        {
                            // The flag is OR'ed in, so validation modes already set on prep are
                            // kept.
                            prep.DataValidation.ValidationMode |= DataValidationMode.IgnoreNotSerializedLines;
                            // The stock transfer in SettlementInvoice sets this to true; here it
                            // is false.
                            prep.AllowAllSubLinesReceive = false;
                            bool isNoWMS;
                            newCore = new ReceiveProvider().CreateAndMapDocumentData(confirmedReturns, receiveCore.PurchaseDocEntry, prep, out isNoWMS);


                            // Header values from the caller overwrite the values mapped from the
                            // confirmed return.
                            newCore.Comments = receiveCore.Comments;
                            newCore.U_DocDate = receiveCore.U_DocDate;
                            newCore.U_DocNum = receiveCore.U_DocNum;
                            newCore.U_NumAtCard = receiveCore.U_NumAtCard;
                            newCore.U_PriceType = receiveCore.U_PriceType;
                            newCore.U_TaxDate = receiveCore.U_TaxDate;
                            newCore.BALGroupCode = receiveCore.BALGroupCode;
                            newCore.BillAccountCode = receiveCore.BillAccountCode;
                            newCore.DeliveryBranch = receiveCore.DeliveryBranch;
                            newCore.Owner = receiveCore.Owner;
                            newCore.Printed = receiveCore.Printed;
                            newCore.Project = receiveCore.Project;
                            newCore.ReceiptType = receiveCore.ReceiptType;


                            newCore.U_DocDate = receiveCore.U_DocDate;
                            newCore.U_DocNum = receiveCore.U_DocNum;
                            newCore.U_NumAtCard = receiveCore.U_NumAtCard;
                            newCore.U_PriceType = receiveCore.U_PriceType;
                            newCore.U_TaxDate = receiveCore.U_TaxDate;

                            // FillDocumentData gets the posted content plus the caller's receiving
                            // lines, or an empty list when receiveCore has none.
                            if ((receiveCore != null) && (receiveCore.ReceivingLines != null))
                            {
                                FillDocumentData(content, receiveCore.ReceivingLines, receiveCore.PurchaseDocEntry, newCore);
                            }
                            else
                            {
                                FillDocumentData(content, new List<WMS.API.ReceiptPurchase.ReceiveLineCore>(), receiveCore.PurchaseDocEntry, newCore);
                            }

                            // The transaction opens only right before prep.Add. Commit runs only
                            // when CreateAndMapDocumentData reported isNoWMS as false.
                            conn.StartTransaction();

                            prep.Add();
                            if (!isNoWMS)
                            {
                                conn.Commit();
                            }
                        }
                        // Started after the using block has disposed prep, with the DocEntry of
                        // the core built in this branch.
                        StartSerializationActionSave(newCore.DocEntry);
                        break;
                }
     

          
                // Printing is skipped when no printer name is given; the receipt is still created.
                if (!string.IsNullOrEmpty(printerName))
                {
                    // A fresh item flagged ContentOmmitedDuringPrint is handed to the printer
                    // instead of the posted lines.
                    BusinessItem businessItem = new BusinessItem();
                    businessItem.CustomProperties.SetOrAddValue(BusinessItemConstants.ContentOmmitedDuringPrint, true);
                    Model.Printer.Printer printer = new Model.Printer.Printer(PrintableDocumentTypeConstans.InventoryPosting, this.conn, printerName, false, PrinterDataType.NoSet, businessItem);
                
                       
                        // The numeric key is 0 and the document is named by _prefix followed by
                        // the DocEntry. For DocEntry 57 that is _prefix plus "57".
                        printer.PrintAfterAddDoc(0,_prefix+ newCore.DocEntry.ToString(),1,true);
                        

                           _log.Info(string.Concat(newCore.DocEntry, " PRINTED"));
                }
       

            // CreateResponse with no arguments returns status 200 with no body.
            return Request.CreateResponse();
        }

        [HttpPost]
        public HttpResponseMessage SettlementInvoice([FromBody]BusinessItem businessItem, string printerName = "")
        {

                
                    // Same before-hook as ReturnsReceipt. Cancelling returns the item unchanged
                    // and adds no invoice.
                    CylaLia.WebAPI.Model.ModelEventArgs.ModelEventArgs eventArgs = OnBeforeReturnPO(businessItem);
            if (eventArgs.Cancel)
            {
                return GetResponse(businessItem);
            }

            ChangesDatabaseConnection();
           
            // The invoice is built through the DI API Company object taken from the connection,
            // not through BusinessItemData.
            SAPbobsCOM.Company company = ((SAPbobsCOM.Company)conn.Database.GetDICompany());

            SAPbobsCOM.Documents doc1 = (SAPbobsCOM.Documents)company.GetBusinessObject(BoObjectTypes.oPurchaseInvoices);

          
            // The user field is set from the custom property with no presence check.
            doc1.UserFields.Fields.Item(BusinessItemConstants.U_NumAtCard).Value = businessItem.CustomProperties.GetValue<string>("U_NumAtCard");
           
            // The custom date is applied only when it differs from default(DateTime), so an absent
            // date leaves DocDate to the DI API.
            if (businessItem.CustomProperties.GetValue<DateTime>("U_DocDate") != default(DateTime))
            {
                doc1.DocDate = businessItem.CustomProperties.GetValue<DateTime>("U_DocDate");
            }
            // Series and CardCode are set only when the header holds a non-null value under that
            // key.
            if (businessItem.Header[BusinessItemConstants.Series] != null)
            {
             doc1.Series = businessItem.Header.GetValue<int>(BusinessItemConstants.Series);
            }
            if (businessItem.Header[BusinessItemConstants.CardCode] != null)
            {
             doc1.CardCode = businessItem.Header.GetValue<string>(BusinessItemConstants.CardCode);
            }
            // The branch ID is read from the header and set with no presence check.
            doc1.BPL_IDAssignedToInvoice= businessItem.Header.GetValue<int>(BusinessItemConstants.BPL_IDAssignedToInvoice);
                if (businessItem.Header[BusinessItemConstants.DocCur] != null)
                {
                    doc1.DocCurrency = businessItem.Header.GetValue<string>(BusinessItemConstants.DocCur);
                }

            // The header TaxDate follows the same default(DateTime) rule as DocDate. Lines below
            // may overwrite it.
            if (businessItem.CustomProperties.GetValue<DateTime>("U_TaxDate") != default(DateTime))
            {
                    doc1.TaxDate = businessItem.CustomProperties.GetValue<DateTime>("U_TaxDate");
            }

            doc1.Comments = businessItem.CustomProperties.GetValue<string>("Comments");

            // Counts the lines added to doc1 and is used as the BaseLineNumber of each line's
            // batch rows. The first line's batches point to 0, the second's to 1.
            int lineIndex = 0;
            foreach (var line in businessItem.Lines)
            {
                    // Each invoice line is based on an earlier document line. BaseType is fixed at
                    // 21, BaseLine is taken from position 0 of the line body, and BaseEntry comes
                    // from the BaseEntry body value.
                    doc1.Lines.BaseType = 21;

                    doc1.Lines.UserFields.Fields.Item("U_PriceType").Value = line.CustomProperties.GetValue<string>("U_PriceType");
                    doc1.Lines.BaseLine = (int)line.Body[0];
                    doc1.Lines.BaseEntry = line.Body.GetValue<int>("BaseEntry");
                   
                    // Line dates overwrite the header TaxDate and DocDate, so the last line
                    // carrying a date wins. For example, lines with TaxDate A and then B leave B
                    // on the invoice.
                    if (line.CustomProperties.GetValue<DateTime>("TaxDate") != default(DateTime))
                    {
                        doc1.TaxDate = line.CustomProperties.GetValue<DateTime>("TaxDate");
                    }
                    
                    if (line.CustomProperties.GetValue<DateTime>("DocumentDate") != default(DateTime))
                    {
                        doc1.DocDate = line.CustomProperties.GetValue<DateTime>("DocumentDate");
                    }
                    // Optional line values are copied only when present. Quantity is copied only
                    // when it is non-zero, so 0 leaves the DI API value.
                    if (line.Body.GetValue<string>("ItemCode" ) != null)
                    {
                        doc1.Lines.ItemCode = line.Body.GetValue<string>("ItemCode");
                    }

                if (line.Body.GetValue<Double>("Quantity") != default(double))
                {
                    doc1.Lines.Quantity = line.Body.GetValue<double>("Quantity");
                    }
                if (line.Body.GetValue<string>("ProjectCode") != null)
                {
                     doc1.Lines.ProjectCode = line.Body.GetValue<string>("ProjectCode");
                }
                  if (line.Body.GetValue<string>("WhsCode") != null)
                    {
                     doc1.Lines.WarehouseCode = line.Body.GetValue<string>("WhsCode");
                    }
                if (line.Body.GetValue<string>("OcrCode") != null)
                    {
                     doc1.Lines.CostingCode = line.Body.GetValue<string>("OcrCode");
                    }
                if (line.Body.GetValue<string>("OcrCode2") != null)
                 {
                     doc1.Lines.CostingCode2 = line.Body.GetValue<string>("OcrCode2");
                 }
                if (line.Body.GetValue<string>("OcrCode3") != null)
                 {
                     doc1.Lines.CostingCode3 = line.Body.GetValue<string>("OcrCode3");
                 }
                if (line.Body.GetValue<string>("OcrCode4") != null)
                 {
                     doc1.Lines.CostingCode4 = line.Body.GetValue<string>("OcrCode4");
                 }
                if (line.Body.GetValue<string>("OcrCode5") != null)
                 {
                     doc1.Lines.CostingCode5 = line.Body.GetValue<string>("OcrCode5");
                 }
                // AccountCode is read as an int and passed on as its decimal text; 0 means no
                // account is set.
                if (line.Body.GetValue<int>("AccountCode") != default(int))
                {
                     doc1.Lines.AccountCode = line.Body.GetValue<int>("AccountCode").ToString();
                }
                  
                // LinePrice becomes UnitPrice, and PriceAfterVAT is set as well, both without a
                // presence check.
                doc1.Lines.UnitPrice = line.Body.GetValue<double>("LinePrice");
                doc1.Lines.PriceAfterVAT = line.Body.GetValue<double>("PriceAfterVAT");
                
                // Only sublines without a LineId property become batch rows on the current invoice
                // line; the others are skipped here.
                foreach(var subline in line.SubLines)
                {
                    if (subline.Properties["LineId"] == null)
                    {
                        // Each batch row is tied to the current invoice line by that line's
                        // index in this document.
                        doc1.Lines.BatchNumbers.BaseLineNumber = lineIndex;
                        doc1.Lines.BatchNumbers.Quantity = subline.Properties.GetValue<double>("Quantity");
                        doc1.Lines.BatchNumbers.BatchNumber = subline.Properties.GetValue<string>("DistNumber");
                        // A missing admission or expiry date is sent as default(DateTime).
                        doc1.Lines.BatchNumbers.AddmisionDate = subline.Properties.GetValue<DateTime?>("AddmisionDate")??default(DateTime);
                        doc1.Lines.BatchNumbers.ManufacturerSerialNumber = subline.Properties.GetValue<string>("MnfSerial");
                        doc1.Lines.BatchNumbers.Location = subline.Properties.GetValue<string>("Location");
                        doc1.Lines.BatchNumbers.ExpiryDate = subline.Properties.GetValue<DateTime?>("ExpiryDate") ?? default(DateTime);
                        // Each Add appends the batch row just filled, so every qualifying subline
                        // adds one row.
                        doc1.Lines.BatchNumbers.Add();

                    }
                    
                }

                // Adding the line after its batch rows keeps those rows attached to it; lineIndex
                // then advances for the next line.
                doc1.Lines.Add();
                lineIndex++;

            }

            // The DI API Add returns 0 on success. Any other value is turned into an exception
            // carrying the company's last error code and description, before any print or
            // transfer.
            int error = doc1.Add();

            if (error != 0)
            {
                throw new Exception($"{company.GetLastErrorCode()} | {company.GetLastErrorDescription()}");
            }

            doc1 = null;

            // GetNewObjectKey returns the new invoice key as text, parsed into f for printing, the
            // stock transfer and the serialization posting.
            int f = int.Parse(company.GetNewObjectKey());



                     
                        // Printing uses the "ReturnPO" type and the new invoice key when a printer
                        // name is given.
                        if ((f != null) && (!string.IsNullOrEmpty(printerName)))
                        {
                            Model.Printer.Printer printer = new Model.Printer.Printer("ReturnPO", conn, printerName,
                        false, PrinterDataType.NoSet, businessItem);
                            printer.PrintAfterAddDoc(f, "", 1, true);

                        }

                        // The stock transfer and serialization steps run only when some line has
                        // sublines; otherwise the response is returned right after the add.
                        if (businessItem.Lines.Exists(x => x.SubLines.Count > 0))
                        {
                             // One entry is added per subline. No and Quantity come from the
                             // parent line, not the subline. For example, line LineNum 2 with
                             // Quantity 5 and two sublines gives two entries, each with No 2 and
                             // Quantity 5.
                             List<SimpleBusinessItem> irLines = new List<SimpleBusinessItem>();
                        foreach (var line in businessItem.Lines)
                        {
                            foreach (var subline in line.SubLines)
                            {
                                irLines.Add(new SimpleBusinessItem()
                                {
                                    ItemCode = subline.Properties.GetValue<string>("ItemCode"),
                                    No = line.Body.GetValue<int>("LineNum"),
                                    Quantity = line.Body.GetValue<double>("Quantity"),
                                    SerialBatch = subline.Properties.GetValue<string>("DistNumber")
                                });

                            };
                        }



                            // Runs after the invoice is already added and is waited for before the
                            // response is built; any failure inside is only logged, so the caller never
                            // sees errors from the stock transfer or serialization save.
                            System.Threading.Tasks.Task.Run(() =>
                        {
                            try
                            {

  
                                // The stock transfer is built from the invoice key f and irLines:
                                // suggested allocation first, then validation flags and
                                // fulfilment, then Add inside a new transaction.
                                using (CylaLia.WMS.API.StockTransfers.WMSStockTransfer wmsst = new WMS.API.StockTransfers.WMSStockTransfer(conn))
                                {
                                    wmsst.GetSuggestedAllocation(f, irLines);
                                    wmsst.DataValidation.ValidationMode |= CylaLia.Base.DataValidationMode.IgnoreNotSerializedLines;
                                    wmsst.AllowAllSubLinesReceive = true;
                                    wmsst.SetLinesFulfillment();
                                    conn.StartTransaction();

                                   
                                    int DocKey_ = wmsst.Add();
                                    // The serialization save runs only when the connection reports
                                    // no requested rollback; otherwise the transaction opened above
                                    // is left to the outer code.
                                    if(!conn.Database.RollbackRequested)
                                        { 
                                        #region SNSeriesDataSave

                                        // Same condition as the outer check, so the commit here
                                        // follows the transfer add on this path.
                                        if (businessItem.Lines.Exists(x => x.SubLines.Count() > 0))
                                        {
                                            
                                                conn.Commit();

                                                ///Save SN Series Data

                                                System.Threading.Tasks.Task.Run(() => {
                                                    // Polls the OWTQ table for DocKey_ for up to 60
                                                    // seconds, waiting WebAPIConfiguration.WaitTime
                                                    // seconds between tries. The event is never set, so
                                                    // Wait acts as a delay. With WaitTime 5, that is
                                                    // about 12 queries; the save is attempted even if no
                                                    // row appears.
                                                    using (var mre = new System.Threading.ManualResetEventSlim(false))
                                                    {
                                                        DateTime executionTime = DateTime.Now;
                                                    while (true && DateTime.Now.Subtract(executionTime).TotalSeconds < 60)
                                                    {
                                                        var number = conn.ExecuteScalar<int?>("SELECT 1 FROM OWTQ WHERE DocEntry = '" + DocKey_ + "'");
                                                            if (number.HasValue)
                                                            {
                                                                break;
                                                            }
                                                            mre.Wait(TimeSpan.FromSeconds(WebAPIConfiguration.WaitTime));
                                                    }

                                                        try
                                                        {

                                                            SerializationStorage storage = new SerializationStorage(conn);
                                                            _log.Debug($"Gather storage data for {DocKey_}");
                                                            // Storage rows for the transfer key are mapped to
                                                            // serialization objects and logged with their count
                                                            // before use.
                                                            var storageData = storage.GetStorageData(DocKey_);
                                                            var serializationData = storageData
                                                                .Select(x => new BusinessItemSerializationDataMapping(x).MappedObject)
                                                                .ToList();
                                                            _log.Debug($"Serialization data: {serializationData.Count}, {Newtonsoft.Json.JsonConvert.SerializeObject(serializationData)}");
                                                            // The action is built from the first line's
                                                            // BaseDocEntry, BaseLine and ObjType body values, so
                                                            // all lines are posted against the first line's
                                                            // base.
                                                            var actionWithSerialization =
                                                                companyActionCore.CreateActionWithSerializationObject((int)businessItem.Lines.FirstOrDefault().Body["BaseDocEntry"],
                                                                    (int)businessItem.Lines.FirstOrDefault().Body["BaseLine"],
                                                                    (int)businessItem.Lines.FirstOrDefault().Body["ObjType"]);

                                                            var snSerializationData = serializationData.Select(sn => new CylaLia.AppEngine.SerializationPlugin.Models.Models.SerializationMasterData.SerializationMasterData()
                                                            {
                                                                U_BatchFlag = sn.U_BatchFlag,
                                                                U_SysNumber = sn.U_SysNumber,
                                                                U_ItemCode = sn.U_ItemCode,
                                                                U_DistNumber = sn.U_DistNumber,
                                                                U_MnfSerial = sn.U_MnfSerial,
                                                                U_Quantity = sn.U_Quantity,
                                                                U_AdmissionDate = sn.U_AdmissionDate,
                                                                U_ExpirationDate = sn.U_ExpirationDate,
                                                                U_WhsCode = sn.U_WhsCode,
                                                                U_Location = sn.U_Location
                                                            }).ToList();

                                                            // Finds the first subline of the first line whose
                                                            // ItemCode matches the first serialized item without
                                                            // regard to case, then compares the two codes with
                                                            // case-sensitive !=. "abc" against "ABC" therefore
                                                            // throws the mismatch error.
                                                            if (snSerializationData[0].U_ItemCode != businessItem.Lines[0].SubLines.FirstOrDefault(p => p.Properties.GetValue<string>("ItemCode").Equals(snSerializationData[0].U_ItemCode, StringComparison.InvariantCultureIgnoreCase)).Properties.GetValue<string>("ItemCode"))
                                                            {
                                                                throw new WebAPIException()
                                                                {
                                                                    ErrorCode = CylaLia.WebAPI.Model.Errors.ErrorCode.ProcessingError,
                                                                    ErrorMessage = $"Serialized data of document was mismatch"
                                                                };
                                                            }

                                                            using (var sAction = new CylaLia.AppEngine.SerializationPlugin.Models.Models.Core.SerializationAction(conn))
                                                            {
                                                                // The action is loaded from the XML built above; its
                                                                // lines are then checked one by one before anything
                                                                // is saved.
                                                                sAction.InitializeFromXml(actionWithSerialization);

                                                                foreach (var line in sAction.Lines)
                                                                {
                                                                    // The document type is taken from the first
                                                                    // serialization line of each action line.
                                                                    var sDocType = line.SerializationLines.FirstOrDefault().U_SDocType.ToSerializationDocumentType();

                                                                    var serializableObjectType =
                                                                        sDocType.GetSerializableObjectTypeBySerializationActionLine(line);
                                                                    #region AppEngine

                                                                    var typeName = sDocType.ToString();
                                                                    // The AppEngine data type is looked up by the
                                                                    // document type's name, created with conn, and its
                                                                    // CustomData is enumerated; only the first header
                                                                    // decides whether data exists.
                                                                    var serDataType = Model.Utils.SerializationMasterDataAppEngine.GetQueryResult(conn, typeName);
                                                                    var serData = System.Activator.CreateInstance(serDataType, conn);
                                                                    var headers = (System.Collections.IEnumerable)serDataType.GetProperty("CustomData").GetValue(serData);
                                                                    var serDataObject = (CylaLia.AppEngine.SerializationPlugin.Models.Models.Core.SerializedDataHeader)System.Linq.Enumerable.FirstOrDefault((dynamic)headers);

                                                                    bool dataHasBeenFoundInTheSystem = serDataObject != null;

                                                                    #endregion AppEngine

                                                                    // Missing data is accepted only for QualityChecks.
                                                                    // Any other type without data throws, which the
                                                                    // catch below logs.
                                                                    if (!dataHasBeenFoundInTheSystem
                                                                        && sDocType == AppEngine.SerializationPlugin.Models.Models.Core.SerializationDocumentType.QualityChecks)
                                                                    {
                                                                        //no need to handle.. cause Quality checks number (key) will be created after successful save
                                                                    }
                                                                    else
                                                                    {
                                                                        if (!dataHasBeenFoundInTheSystem)
                                                                        {
                                                                            throw new WebAPIException()
                                                                            {
                                                                                ErrorCode = CylaLia.WebAPI.Model.Errors.ErrorCode.ProcessingError,
                                                                                ErrorMessage = $"Serialized data of document was not found"
                                                                            };
                                                                        }
                                                                    }
                                                                }

                                                                // The save runs in its own transaction, committed
                                                                // only if the connection still reports one open.
                                                                conn.StartTransaction();

                                                                sAction.Save();
                                                                

                                                                if (conn.Database.InTransaction)
                                                                {
                                                                    conn.Commit();
                                                                }
                                                            }
                                                        }
                                                        catch (System.Exception e)
                                                        {
                                                            // Failures of the serialization save are logged at
                                                            // Info level and are not rethrown, so they do not
                                                            // fail the invoice request.
                                                            _log.Info($"Exception occurred with message : {e.Message}\n {Newtonsoft.Json.JsonConvert.SerializeObject(e.StackTrace)}");
                                                        }
                                                    }
                                                }).Wait();
                                            }
                                        #endregion SNSeriesDataSave
}
                                    // Logged when no rollback was requested, including when the
                                    // serialization save logged a failure.
                                    _log.Info(" S/T added, key: "+DocKey_);
                                
                                }
                            }

                            catch (System.Exception e)
                            {
                                // Errors from the transfer are logged and not rethrown, so the
                                // posting below still runs.
                                _log.Error(e, e.Message);
                            }
                        }).Wait();
                            int localF = f;
                            int docKey = localF;
                       
                            // A new transaction opens only when none is open, so an earlier open
                            // one is reused and committed by this block.
                            if(!conn.Database.InTransaction)
                            conn.StartTransaction();
                            try
                            {


                            // The user id is looked up in OUSR by the connection's user name,
                            // passed as a parameter built by ParamBuilder.
                            CylaLia.Base.ServiceLayer.ServiceLayerConnection slc = CylaLia.Base.ServiceLayer.ServiceLayerConnection.GetSericeLayerConnection(conn, Session);
                        int uid = conn.ExecuteScalar<int>(@"SELECT ""USERID"" FROM ""OUSR"" WHERE ""USER_CODE"" = " + ParamBuilder.ParseParameter(conn.UserName));
                            // The posting receives the invoice key, the fixed type text "21", the
                            // user id, and the No of the first irLines entry, which is the first
                            // subline's parent LineNum.
                            SerializationExtensions.Manager.PostSerializationDataForST(slc, businessItem, irLines, docKey, "21", uid,irLines[0].No);

                        conn.Commit();
                            }
                            catch (System.Exception)
                            {
                                // Rollback only if a transaction is still open, then the exception
                                // goes back to the caller.
                                if (conn.Database.InTransaction)
                                {
                                    conn.Rollback();
                                }
                                throw;
                            }
                        }                        
                    
              
              // Returned after the optional print and, when lines had sublines, after both awaited
              // tasks and the posting have finished.
              return GetResponse(businessItem);
            }
        #endregion
        #endregion

        #region SB1
        #region GET

               
        /// <summary>
        /// Gets Settlement invoice(Only serial and batch data
        /// </summary>
       
        public HttpResponseMessage GetReturnsWithUnfinishedSettlementSB1([FromUri]string itemCode, [FromUri]string batchNumber, string skip = "0", string limit = "10")
        {
           
                return new HttpResponseMessage(HttpStatusCode.OK);
            
           
             }
            #endregion
        #region POST
        [HttpPost]
        public HttpResponseMessage SettlementInvoiceB1([FromBody] BusinessItem businessItem)
        {
                    return new HttpResponseMessage(HttpStatusCode.OK);
                
            
            }
        #endregion
        #endregion
        #region SB2
        #region GET
        /// <summary>
        /// Gets Settlement invoice(Only serial and batch data
        /// </summary>
        public HttpResponseMessage GetReturnsWithUnfinishedSettlementSB2([FromUri]string itemCode, [FromUri]string batchNumber, string skip = "0", string limit = "10")
        {

            return new HttpResponseMessage(HttpStatusCode.OK);


        }
        #endregion
        #region POST
        [HttpPost]
        public HttpResponseMessage SettlementInvoiceB2([FromBody] BusinessItem businessItem)
        {
            ChangesDatabaseConnection();
           
            return Request.CreateResponse();
        }
        #endregion
        #endregion

    }
}
