/*
 * Moves the storage units (SUs) recorded on a business document over to a linked document, for
 * pairs such as sales order to delivery or goods receipt PO to purchase invoice. Each public
 * wrapper fills a SuDocumentTransferParams with a source and a target type string and passes it to
 * SUToDocTransfer. SUToDocTransfer counts the SU-flagged managed items, picks the
 * SUDocumentTargets entry for the document's warehouse and calls SUIsAvailableInWarehouse before
 * anything else. That method edits licence plate weights and warehouse codes in place and checks
 * each managed item against its parent plate, throwing on the first mismatch. SUToDocTransfer
 * validates, auto-creates the SUs and calls SUManager.SUDocumentTransfer3 only when that method
 * returns false. GetSUTransctionForCorresSUSToSAPDocAttach maps similar type pairs to
 * TransactionWMS link records on its own.
 */
using System;
using System.Collections.Generic;
using CylaLia.Base;
using CylaLia.Base.SU;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System.Security.Policy;
using System.Web.Http.Results;
using System.Web.UI.WebControls;
using System.Web.Http;
using System.Web;
using System.Security.Cryptography;
using System.Web.Http.ModelBinding;
using CylaLia.BaseLayer;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        #region Return
        public partial class Return
        {
            /// <summary>
            /// Backing field for Manager: created on the first read of Manager and returned
            /// unchanged on every later read.
            /// </summary>
            static Return _manager;
            public static Return Manager
            {
                get
                {
                    if (_manager == null) _manager = new Return();
                    return _manager;
                }
            }
        }
        #endregion
        public partial class StorageUnit
        {

            /// <summary>
            /// Carries one source/target pair through a transfer. The type fields hold the exact
            /// strings the switches below compare against. No wrapper sets the line numbers, so
            /// they stay at their default of -1. SUToDocTransfer overwrites suCode and quantity
            /// from the document.
            /// </summary>
            public class SuDocumentTransferParams
            {
                public string SourceDocumentType;
                public int SourceDocumentDocEntry;
                public int SourceDocumentLineNumber = -1;
                public string TargetDocumentType;
                public int TargetDocumentDocEntry;
                public int TargetDocumentLineNumber = -1;
                /// <summary>
                /// Document whose header, ManagedItems and SUDocumentTargets are read;
                /// SUIsAvailableInWarehouse uses it only when no specific document is passed.
                /// </summary>
                public BusinessItem _Document;
                public string suCode;
                /// <summary>
                /// Count of managed items flagged IsSU, not a summed item quantity; it becomes
                /// DocQty on each TransactionWMS record.
                /// </summary>
                public double quantity;
            }

            /// <summary>
            /// Turns a source/target type pair into at most one TransactionWMS link record. Source
            /// and Parent fields take the source entry and line. Target and Doc fields both take
            /// the target entry and line. DocQty is the SU count. A pair not listed, such as
            /// SalesOrder to SalesInvoice or a null source type, falls through every switch and
            /// yields an empty list.
            /// </summary>
            static List<TransactionWMS> GetSUTransctionForCorresSUSToSAPDocAttach(SuDocumentTransferParams parameters)
            {

                var transactions = new List<TransactionWMS>();

                // Matching is exact and case-sensitive, so "salesorder" or "Salesorder" produces
                // no record.
                switch (parameters.SourceDocumentType)
                {
                    case "PurchaseOrder":
                        switch (parameters.TargetDocumentType)
                        {
                            case "PurchaseDelivery":
                                {
                                    transactions.Add(new TransactionWMS
                                    {
                                        ParentDocType = TransactionWMS.SAPDocumentType.PurchaseOrder,
                                        ParentDocEntry = parameters.SourceDocumentDocEntry,
                                        ParentLineNum = parameters.SourceDocumentLineNumber,

                                        SourceDocType = TransactionWMS.SAPDocumentType.PurchaseOrder,
                                        SourceDocEntry = parameters.SourceDocumentDocEntry,
                                        SourceLineNum = parameters.SourceDocumentLineNumber,
                                        TargetDocType = TransactionWMS.SAPDocumentType.PurchaseDelivery,
                                        TargetDocEntry = parameters.TargetDocumentDocEntry,
                                        TargetLineNum = parameters.TargetDocumentLineNumber,
                                        DocType = TransactionWMS.SAPDocumentType.PurchaseDelivery,
                                        DocEntry = parameters.TargetDocumentDocEntry,
                                        LineNum = parameters.TargetDocumentLineNumber,
                                        DocQty = parameters.quantity,
                                    });
                                }
                                break;
                            case "GoodsReceiptPO":
                                {

                                    transactions.Add(new TransactionWMS
                                    {
                                        ParentDocType = TransactionWMS.SAPDocumentType.PurchaseOrder,
                                        ParentDocEntry = parameters.SourceDocumentDocEntry,
                                        ParentLineNum = parameters.SourceDocumentLineNumber,

                                        SourceDocType = TransactionWMS.SAPDocumentType.PurchaseOrder,
                                        SourceDocEntry = parameters.SourceDocumentDocEntry,
                                        SourceLineNum = parameters.SourceDocumentLineNumber,
                                        TargetDocType = TransactionWMS.SAPDocumentType.GoodsReceiptPO,
                                        TargetDocEntry = parameters.TargetDocumentDocEntry,
                                        TargetLineNum = parameters.TargetDocumentLineNumber,
                                        DocType = TransactionWMS.SAPDocumentType.GoodsReceiptPO,
                                        DocEntry = parameters.TargetDocumentDocEntry,
                                        LineNum = parameters.TargetDocumentLineNumber,
                                        DocQty = parameters.quantity,
                                    });
                                }
                                break;
                        }
                        break;
                    case "SalesOrder":
                        switch (parameters.TargetDocumentType)
                        {

                            case "Delivery":
                                {
                                    transactions.Add(new TransactionWMS
                                    {
                                        ParentDocType = TransactionWMS.SAPDocumentType.SalesOrder,
                                        ParentDocEntry = parameters.SourceDocumentDocEntry,
                                        ParentLineNum = parameters.SourceDocumentLineNumber,

                                        SourceDocType = TransactionWMS.SAPDocumentType.SalesOrder,
                                        SourceDocEntry = parameters.SourceDocumentDocEntry,
                                        SourceLineNum = parameters.SourceDocumentLineNumber,
                                        TargetDocType = TransactionWMS.SAPDocumentType.Delivery,
                                        TargetDocEntry = parameters.TargetDocumentDocEntry,
                                        TargetLineNum = parameters.TargetDocumentLineNumber,
                                        DocType = TransactionWMS.SAPDocumentType.Delivery,
                                        DocEntry = parameters.TargetDocumentDocEntry,
                                        LineNum = parameters.TargetDocumentLineNumber,
                                        DocQty = parameters.quantity,
                                    });
                                }
                                break;
                            case "Invoice":
                                {
                                    transactions.Add(new TransactionWMS
                                    {
                                        ParentDocType = TransactionWMS.SAPDocumentType.SalesOrder,
                                        ParentDocEntry = parameters.SourceDocumentDocEntry,
                                        ParentLineNum = parameters.SourceDocumentLineNumber,

                                        SourceDocType = TransactionWMS.SAPDocumentType.SalesOrder,
                                        SourceDocEntry = parameters.SourceDocumentDocEntry,
                                        SourceLineNum = parameters.SourceDocumentLineNumber,
                                        TargetDocType = TransactionWMS.SAPDocumentType.Invoice,
                                        TargetDocEntry = parameters.TargetDocumentDocEntry,
                                        TargetLineNum = parameters.TargetDocumentLineNumber,
                                        DocType = TransactionWMS.SAPDocumentType.Invoice,
                                        DocEntry = parameters.TargetDocumentDocEntry,
                                        LineNum = parameters.TargetDocumentLineNumber,
                                        DocQty = parameters.quantity,
                                    });
                                }
                                break;
                        }
                        break;
                    case "InventoryTransferRequest":
                        switch (parameters.TargetDocumentType)
                        {
                            case "InventoryTransfer":
                                {
                                    transactions.Add(new TransactionWMS
                                    {
                                        ParentDocType = TransactionWMS.SAPDocumentType.InventoryTransferRequest,
                                        ParentDocEntry = parameters.SourceDocumentDocEntry,
                                        ParentLineNum = parameters.SourceDocumentLineNumber,

                                        SourceDocType = TransactionWMS.SAPDocumentType.InventoryTransferRequest,
                                        SourceDocEntry = parameters.SourceDocumentDocEntry,
                                        SourceLineNum = parameters.SourceDocumentLineNumber,
                                        TargetDocType = TransactionWMS.SAPDocumentType.InventoryTransfer,
                                        TargetDocEntry = parameters.TargetDocumentDocEntry,
                                        TargetLineNum = parameters.TargetDocumentLineNumber,
                                        DocType = TransactionWMS.SAPDocumentType.InventoryTransfer,
                                        DocEntry = parameters.TargetDocumentDocEntry,
                                        LineNum = parameters.TargetDocumentLineNumber,
                                        DocQty = parameters.quantity,
                                    });
                                }
                                break;
                        }
                        break;
                    case "GoodsReceiptPO":
                        switch (parameters.TargetDocumentType)
                        {
                            case "PurchaseInvoice":
                                {
                                    // The parent type here is PurchaseOrder, while the parent
                                    // entry and line are still taken from the source goods receipt
                                    // parameters.
                                    transactions.Add(new TransactionWMS
                                    {
                                        ParentDocType = TransactionWMS.SAPDocumentType.PurchaseOrder,
                                        ParentDocEntry = parameters.SourceDocumentDocEntry,
                                        ParentLineNum = parameters.SourceDocumentLineNumber,

                                        SourceDocType = TransactionWMS.SAPDocumentType.GoodsReceiptPO,
                                        SourceDocEntry = parameters.SourceDocumentDocEntry,
                                        SourceLineNum = parameters.SourceDocumentLineNumber,

                                        TargetDocType = TransactionWMS.SAPDocumentType.PurchaseInvoice,
                                        TargetDocEntry = parameters.TargetDocumentDocEntry,
                                        TargetLineNum = parameters.TargetDocumentLineNumber,

                                        DocType = TransactionWMS.SAPDocumentType.PurchaseInvoice,
                                        DocEntry = parameters.TargetDocumentDocEntry,
                                        LineNum = parameters.TargetDocumentLineNumber,
                                        DocQty = parameters.quantity,
                                    });
                                }
                                break;
                        }
                        break;
                    case "Delivery":
                        switch (parameters.TargetDocumentType)
                        {
                            case "SalesInvoice":
                                {
                                    // As in the goods receipt case, the parent type is SalesOrder,
                                    // while the parent entry and line come from the source
                                    // delivery parameters.
                                    transactions.Add(new TransactionWMS
                                    {
                                        ParentDocType = TransactionWMS.SAPDocumentType.SalesOrder,
                                        ParentDocEntry = parameters.SourceDocumentDocEntry,
                                        ParentLineNum = parameters.SourceDocumentLineNumber,

                                        SourceDocType = TransactionWMS.SAPDocumentType.Delivery,
                                        SourceDocEntry = parameters.SourceDocumentDocEntry,
                                        SourceLineNum = parameters.SourceDocumentLineNumber,
                                        TargetDocType = TransactionWMS.SAPDocumentType.SalesInvoice,
                                        TargetDocEntry = parameters.TargetDocumentDocEntry,
                                        TargetLineNum = parameters.TargetDocumentLineNumber,
                                        DocType = TransactionWMS.SAPDocumentType.SalesInvoice,
                                        DocEntry = parameters.TargetDocumentDocEntry,
                                        LineNum = parameters.TargetDocumentLineNumber,
                                        DocQty = parameters.quantity,
                                    });
                                }
                                break;
                        }
                        break;
                }

                // Empty unless the pair is one of the seven handled combinations.
                return transactions;
            }

            /// <summary>
            /// The target string is "InventoryTransfer", the one the InventoryTransferRequest
            /// branch of SUToDocTransfer matches. No IRManager is passed, and that branch calls
            /// SUDocumentTransfer3 only when one is, so this route makes no transfer call after the
            /// SUs are created.
            /// </summary>
            public static void InventoryTransferRequestToGoodsIssueForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    SourceDocumentType = "InventoryTransferRequest",
                    TargetDocumentType = "InventoryTransfer",
                    _Document = Document
                };
                SUToDocTransfer(parameters);
            }
            /// <summary>
            /// The reverse pair, source "InventoryTransfer" and target "InventoryTransferRequest",
            /// ends in the InventoryTransfer branch of SUToDocTransfer, which uses the default
            /// SUManager.
            /// </summary>
            public static void GoodsIssueToInventoryTransferRequestForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    TargetDocumentType = "InventoryTransferRequest",
                    SourceDocumentType = "InventoryTransfer",
                    _Document = Document
                };
                SUToDocTransfer(parameters);
            }
            /// <summary>
            /// Ends in the GoodsReceiptPO branch with target "PurchaseInvoice".
            /// </summary>
            public static void GoodsReceiptPOToPurchaseInvoiceForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    TargetDocumentType = "PurchaseInvoice",
                    SourceDocumentType = "GoodsReceiptPO",
                    _Document = Document
                };
                SUToDocTransfer(parameters);

            }
            /// <summary>
            /// Ends in the PurchaseInvoice branch, the only one that reads GoodsReceiptPOIterator
            /// without first moving it.
            /// </summary>
            public static void PurchaseInvoiceToGoodsReceiptPOForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    SourceDocumentType = "PurchaseInvoice",
                    TargetDocumentType = "GoodsReceiptPO",
                    _Document = Document
                };
                SUToDocTransfer(parameters);
            }
            /// <summary>
            /// Ends in the PurchaseOrder branch with target "PurchaseDelivery".
            /// </summary>
            public static void PurchaseOrderToPurchaseDeliveryForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    SourceDocumentType = "PurchaseOrder",
                    TargetDocumentType = "PurchaseDelivery",
                    _Document = Document
                };
                SUToDocTransfer(parameters);
            }
            /// <summary>
            /// The PurchaseDelivery branch has no inner switch, so the "PurchaseOrder" target
            /// string is never compared there.
            /// </summary>
            public static void PurchaseDeliveryToPurchaseOrderForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    TargetDocumentType = "PurchaseOrder",
                    SourceDocumentType = "PurchaseDelivery",
                    _Document = Document
                };
                SUToDocTransfer(parameters);
            }
            /// <summary>
            /// Ends in the PurchaseOrder branch with target "GoodsReceiptPO".
            /// </summary>
            public static void PurchaseOrderToGoodsReceiptPOForSU(BusinessItem Document)
            {

                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    SourceDocumentType = "PurchaseOrder",
                    TargetDocumentType = "GoodsReceiptPO",
                    _Document = Document
                };
                SUToDocTransfer(parameters);

            }
            /// <summary>
            /// Same type pair as the three-argument overload further down, but SUToDocTransfer
            /// creates its own SUManager here and receives no IRManager.
            /// </summary>
            public static void GoodsReceiptPOToPurchaseOrderForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    TargetDocumentType = "PurchaseOrder",
                    SourceDocumentType = "GoodsReceiptPO",
                    _Document = Document
                };
                SUToDocTransfer(parameters);

            }
            /// <summary>
            /// Ends in the Delivery branch with target "SalesOrder".
            /// </summary>
            public static void DeliveryToSalesOrderForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    TargetDocumentType = "SalesOrder",
                    SourceDocumentType = "Delivery",
                    _Document = Document

                };
                SUToDocTransfer(parameters);
            }
            /// <summary>
            /// "Delivery" is not named in the SalesOrder branch; any target other than "Invoice"
            /// takes its default case.
            /// </summary>
            public static void SalesOrderToDeliveryForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    SourceDocumentType = "SalesOrder",
                    TargetDocumentType = "Delivery",
                    _Document = Document
                };
                SUToDocTransfer(parameters);

            }
            /// <summary>
            /// Ends in the SalesInvoice branch with target "Delivery".
            /// </summary>
            public static void SalesInvoiceToDeliveryForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    SourceDocumentType = "SalesInvoice",
                    TargetDocumentType = "Delivery",
                    _Document = Document
                };
                SUToDocTransfer(parameters);
            }
            /// <summary>
            /// Ends in the Delivery branch with target "SalesInvoice".
            /// </summary>
            public static void DeliveryToSalesInvoiceForSU(BusinessItem Document)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    TargetDocumentType = "SalesInvoice",
                    SourceDocumentType = "Delivery",
                    _Document = Document
                };
                SUToDocTransfer(parameters);
            }
            /// <summary>
            /// The target type string is "Invoice", not "SalesInvoice". For this target,
            /// SUToDocTransfer's SalesOrder case moves to the first linked invoice.
            /// </summary>
            public static void SalesOrderToSalesInvoiuceForSU(BusinessItem _Document)
            {

                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    SourceDocumentType = "SalesOrder",
                    TargetDocumentType = "Invoice",
                    _Document = _Document
                };
                SUToDocTransfer(parameters);
            }
            /// <summary>
            /// The source type string is "SalesInvoice", as in SalesInvoiceToDeliveryForSU. As for
            /// a delivery back to its order, the target is the invoice's own entry, with -1 as the line.
            /// </summary>
            public static void SalesInvoiuceToSalesOrderForSU(BusinessItem _Document)
            {

                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    TargetDocumentType = "SalesOrder",
                    SourceDocumentType = "SalesInvoice",
                    _Document = _Document
                };
                SUToDocTransfer(parameters);

            }
            /// <summary>
            /// The only wrapper that forwards an SUManager and an IRManager. A null manager is
            /// replaced inside SUToDocTransfer. irmanager is read only by the
            /// InventoryTransferRequest branch, which this GoodsReceiptPO source does not reach.
            /// </summary>
            public static void GoodsReceiptPOToPurchaseOrderForSU(BusinessItem Document, SUManager manager, IRManager irmanager)
            {
                SuDocumentTransferParams parameters = new SuDocumentTransferParams()
                {
                    TargetDocumentType = "PurchaseOrder",
                    SourceDocumentType = "GoodsReceiptPO",
                    _Document = Document
                };
                SUToDocTransfer(parameters, manager, irmanager);


            }
            /// <summary>
            /// Adds one to quantity for each ManagedItems entry whose IsSU property equals "Y". The
            /// count is added to whatever quantity already holds, which is why SUToDocTransfer
            /// zeroes it first. For three items flagged Y, N and Y, quantity goes from 0 to 2.
            /// </summary>
            private static void Quantity(ref double quantity, BusinessItem document)
            {
                for (int i = 0; i < document.SubBusinessItems["ManagedItems"].Count; i++)
                {
                    var managedItem = document.SubBusinessItems["ManagedItems"][i];

                    bool containSU = managedItem.Properties["IsSU"] == "Y";
                    if (containSU)
                        quantity++;
                }
            }

            /// <summary>
            /// Runs one transfer. It reads the SU code and count from the document, defaults the
            /// SUManager and calls SUIsAvailableInWarehouse on the document. Only when that returns
            /// false does it validate the managed items, create their SUs and call
            /// SUManager.SUDocumentTransfer3 for the matching type pair. Pairs that the switch
            /// below does not handle stop after SU creation with no transfer call.
            /// </summary>
            private static void SUToDocTransfer(SuDocumentTransferParams parameters, SUManager manager = null, IRManager irmanager = null)
            {

                BusinessItem Document = parameters._Document;
                // Empty string when the header has no SUCode. This value becomes the code and
                // serial number of the auto-created SU set and the second and third arguments of
                // each transfer call, while the first argument rereads the header SUCode without a
                // default.
                parameters.suCode = Document.Header.GetValue<string>("SUCode", "");
                // Reset before counting, because Quantity only adds.
                parameters.quantity = 0;
                Quantity(ref parameters.quantity, Document);
                // Used by every branch except InventoryTransferRequest, which takes irmanager
                // instead.
                if (manager == null) manager = new SUManager();


                // First SUDocumentTargets entry whose WhsCode equals the document's WhsCode,
                // ignoring case, or null when none matches. The licence plate lookups below read
                // from it.
                var _fromValue = Document.SubBusinessItems["SUDocumentTargets"].Where(prp => prp.Properties["WhsCode"]
                .Equals(Document["WhsCode"], StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault() as BusinessItem;
                // Carries only the warehouse entry and no source type, so the
                // InventoryTransferRequest path inside SUIsAvailableInWarehouse never applies.
                // Document is passed as the specific document, so that method works on Document
                // and recomputes this same warehouse entry.
                SuDocumentTransferParams duplicateParam = new SuDocumentTransferParams() { _Document = _fromValue };
                // SUIsAvailableInWarehouse returns false only when Document["ManagedItems"] is
                // null; otherwise it returns true after its checks or throws. The block below
                // therefore runs only in that null case.
                if (!SUIsAvailableInWarehouse(duplicateParam, Document))
                {
                    // Code and serial number both take the header SU code read above.
                    var roleCreating = new CylaLia.Base.SU.Roles.SUAutoCreateSUSetProperties
                    {
                        SUCode = parameters.suCode,
                        SerialNo = parameters.suCode,
                    };
                    // When the key is absent, validation and SU creation are skipped and the
                    // transfer switch still runs.
                    if (Document.SubBusinessItems.ContainsKey("ManagedItems"))
                    {
                        // This first pass only validates, so a missing item throws before the
                        // second pass creates any SU.
                        foreach (var managedItem in Document.SubBusinessItems["ManagedItems"])
                        {
                            // Looked up per item the same way as _fromValue, by WhsCode ignoring
                            // case.
                            var su = Document.SubBusinessItems["SUDocumentTargets"].Where(ln => ln["WhsCode"]
                                .Equals(_fromValue["WhsCode"], StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault() as BusinessItem;

                            string suCode = managedItem.Properties["SUCode"];
                            // Licence plate in that entry whose header SUCode matches the managed
                            // item's SUCode, ignoring case.
                            var lpl = su.SubBusinessItems["LicensePlates"].Where(prp => prp.Header.GetValue<string>("SUCode")
                            .Equals(suCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                            // The plate's WMSLineNum selects the target entry with the same
                            // WMSLineNum. In that entry, the first licence plate that has an Items
                            // collection supplies the parent line number.
                            int LinNum = lpl.Properties.GetValue<int>("WMSLineNum");
                            var items = (Document.SubBusinessItems["SUDocumentTargets"].Where(p => p.Properties.GetValue<int>("WMSLineNum") == LinNum).First().SubBusinessItems["LicensePlates"]
                                .Where(p => p.SubBusinessItems.ContainsKey("Items"))).First();

                            string itemCode = managedItem.Properties["ItemCode"];
                            int parentWMSLineNum = items.GetValue<int>("WMSLineNum");
                            BusinessItem lp;
                            // Takes the plate in su that has the parent's WMSLineNum. One of its
                            // Items must have the managed item's ItemCode and the WhsCode of the
                            // plate found above, both compared ignoring case. Otherwise the
                            // transfer stops with an exception naming the item and the SU.
                            if (su.SubBusinessItems.ContainsKey("LicensePlates"))
                            {
                                lp = su.SubBusinessItems["LicensePlates"].Where(pp => pp.GetValue<int>("WMSLineNum") == parentWMSLineNum).First() as BusinessItem;
                                if (!lp.SubBusinessItems["Items"].Where(pp => pp.GetValue<string>("ItemCode").EqualsICIC(itemCode) && pp.GetValue<string>("WhsCode").EqualsICIC(lpl.GetValue<string>("WhsCode", ""))).Any())
                                {
                                    throw new Exception(string.Format("Item {0} in {1} was not found in Target Document", itemCode, suCode));
                                }
                            }
                        }
                        // Second pass: runs once per managed item, so an SU code shared by two
                        // items is passed to the creation call twice.
                        foreach (var managedItem in Document.SubBusinessItems["ManagedItems"])
                        {
                            string suCode = managedItem.Properties["SUCode"];
                            roleCreating.AutoCreateSUCreateAndSetProperties(suCode);
                        }



                    }
                    // Dispatch on the exact source type string. Each call passes the header SU
                    // code, the document's DocEntry with line -1, the SU code twice and a target
                    // entry. Source types not listed end the method here.
                    switch (parameters.SourceDocumentType)
                    {
                        #region SO
                        case "SalesOrder":
                            // Sales orders move the SU to the first invoice when the target is
                            // "Invoice", and to the first outbound delivery otherwise.
                            switch (parameters.TargetDocumentType)
                            {
                                case "Invoice":
                                    // When there is no InvoiceIterator this case does nothing.
                                    if (Document.InvoiceIterator != null)
                                    {
                                        Document.InvoiceIterator.MoveToFirst();
                                        SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                         parameters.suCode, parameters.suCode, Document.InvoiceIterator.DocEntry, manager);
                                    }
                                    break;
                                // Every target string other than "Invoice" lands here, including
                                // "Delivery".
                                default:
                                    if (Document.OutDeliveryIterator != null)
                                    {
                                        Document.OutDeliveryIterator.MoveToFirst();
                                        SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                         parameters.suCode, parameters.suCode, Document.OutDeliveryIterator.DocEntry, manager);
                                    }
                                    break;
                            }
                            break;
                        #endregion
                        #region Delivery
                        case "Delivery":
                            switch (parameters.TargetDocumentType)
                            {
                                // The target is the delivery's own DocEntry, passed with an
                                // explicit -1 line through the eight-argument overload.
                                case "SalesOrder":
                                    SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                        parameters.suCode, parameters.suCode, Document.DocEntry, -1, manager);
                                    break;
                                case "SalesInvoice":
                                    {
                                        // MoveToFirst picks the first linked invoice as the
                                        // target; when the iterator is null nothing is
                                        // transferred.
                                        if (Document.InvoiceIterator != null)
                                        {
                                            Document.InvoiceIterator.MoveToFirst();
                                            SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                             parameters.suCode, parameters.suCode, Document.InvoiceIterator.DocEntry, manager);
                                        }
                                    }
                                    break;
                            }
                            break;
                        #endregion
                        #region SalesInvoice
                        case "SalesInvoice":
                            switch (parameters.TargetDocumentType)
                            {
                                case "Delivery":
                                    {

                                        // The target entry is DeliveryIterator's DocEntry at its
                                        // current position, with no MoveToFirst call.
                                        SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                         parameters.suCode, parameters.suCode, Document.DeliveryIterator.DocEntry, manager);
                                    }
                                    break;
                                case "SalesOrder":
                                    // As with a delivery going back to its order, the target is
                                    // this document's own entry.
                                    SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                        parameters.suCode, parameters.suCode, Document.DocEntry, -1, manager);
                                    break;
                            }
                            break;
                        #endregion
                        #region IRT
                        case "InventoryTransferRequest":
                            switch (parameters.TargetDocumentType)
                            {
                                case "InventoryTransfer":
                                    {
                                        // irmanager replaces the SUManager in this case; when it
                                        // is null, this pair makes no transfer call.
                                        if (irmanager != null)
                                        {
                                            SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                             parameters.suCode, parameters.suCode, Document.DocEntry, -1, irmanager);
                                        }
                                    }
                                    break;
                            }
                            break;
                        case "InventoryTransfer":
                            switch (parameters.TargetDocumentType)
                            {
                                case "InventoryTransferRequest":
                                    {
                                        // Targets the transfer's own DocEntry with line -1 and
                                        // uses the regular manager.
                                        SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                        parameters.suCode, parameters.suCode, Document.DocEntry, -1, manager);
                                    }
                                    break;
                            }
                            break;
                        #endregion
                        #region PO
                        case "PurchaseOrder":
                            switch (parameters.TargetDocumentType)
                            {
                                case "PurchaseDelivery":

                                    // MoveToFirst makes the first inbound delivery the target; a
                                    // null iterator skips the call.
                                    if (Document.InDeliveryIterator != null)
                                    {
                                        Document.InDeliveryIterator.MoveToFirst();
                                        SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                         parameters.suCode, parameters.suCode, Document.InDeliveryIterator.DocEntry, manager);
                                    }

                                    break;
                                case "GoodsReceiptPO":
                                    // MoveToFirst makes the first goods receipt the target; a null
                                    // iterator skips the call.
                                    if (Document.GoodsReceiptPOIterator != null)
                                    {
                                        Document.GoodsReceiptPOIterator.MoveToFirst();
                                        SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                         parameters.suCode, parameters.suCode, Document.GoodsReceiptPOIterator.DocEntry, manager);
                                    }
                                    break;
                            }
                            break;
                        #endregion
                        #region PDN
                        case "PurchaseDelivery":
                            // No inner switch here: any target string with this source transfers
                            // onto the document's own DocEntry, through the seven-argument
                            // overload.
                            SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                             parameters.suCode, parameters.suCode, Document.DocEntry, manager);
                            break;
                        #endregion
                        #region GRPO

                        case "GoodsReceiptPO":
                            switch (parameters.TargetDocumentType)
                            {
                                case "PurchaseOrder":
                                    // Targets the goods receipt's own DocEntry through the
                                    // seven-argument overload, without the extra -1 line.
                                    SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                     parameters.suCode, parameters.suCode, Document.DocEntry, manager);
                                    break;
                                case "PurchaseInvoice":
                                    // MoveToFirst makes the first linked invoice the target; a
                                    // null iterator skips the call.
                                    if (Document.InvoiceIterator != null)
                                    {
                                        Document.InvoiceIterator.MoveToFirst();
                                        SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                             parameters.suCode, parameters.suCode, Document.InvoiceIterator.DocEntry, manager);
                                    }
                                    break;
                            }
                            break;
                        #endregion
                        #region PurchaseInvoice
                        case "PurchaseInvoice":
                            switch (parameters.TargetDocumentType)
                            {
                                case "GoodsReceiptPO":
                                    {
                                        // The target is GoodsReceiptPOIterator's DocEntry at its
                                        // current position, with no MoveToFirst call.
                                        SUManager.SUDocumentTransfer3(Document.Header.GetValue<string>("SUCode"), Document.DocEntry, -1,
                                             parameters.suCode, parameters.suCode, Document.GoodsReceiptPOIterator.DocEntry, manager);
                                    }
                                    break;
                            }
                            break;
                            #endregion
                    }

                }
            }
            /// <summary>
            /// Prepares and checks the licence plates behind a document's managed items. Plates
            /// come from the SUDocumentTargets entry for the document's warehouse, or from the
            /// document itself when the source type is InventoryTransferRequest. The result is
            /// false only when ManagedItems is null. Otherwise the method edits the plates in
            /// place, checks every item and returns true, even for an empty list, or throws on the
            /// first plate or item not found.
            /// </summary>
            private static bool SUIsAvailableInWarehouse(SuDocumentTransferParams parameters, BusinessItem specificDocument = null)
            {
                // A given specificDocument takes precedence over parameters._Document;
                // ManagedItems is also read from it below.
                var _Document = specificDocument == null ? parameters._Document : specificDocument;
                var _fromValue = _Document;
                // Source type compared ignoring case; a null source type counts as not equal and
                // takes the warehouse entry.
                if (!string.Equals(parameters.SourceDocumentType, "InventoryTransferRequest", StringComparison.InvariantCultureIgnoreCase))
                    _fromValue = _Document.SubBusinessItems["SUDocumentTargets"].Where(prp => prp.Properties["WhsCode"]
                    .Equals(_Document["WhsCode"], StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault() as BusinessItem;
                // Shared by all the lambdas below; each one assigns it before use.
                string suCode;
                var managedItems = specificDocument == null ? parameters._Document["ManagedItems"] : specificDocument["ManagedItems"];
                if (managedItems != null)
                {
                    // Flags are gathered over every plate in the first pass and applied to all
                    // plates in later passes, so one plate's data changes how the others are
                    // edited.
                    bool showWhsCode = false;
                    bool showNetWeight = false;
                    bool showGrossWeight = false;
                    bool showBinCode = false;
                    managedItems.ForEach((Action<dynamic>)(managedItem =>
                    {
                        suCode = managedItem.Properties["SUCode"];
                        var lpl = _fromValue.SubBusinessItems["LicensePlates"].Where(prp => prp.Header.GetValue<string>("SUCode").Equals(suCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                        // Any managed item without a matching plate aborts here, before any plate
                        // has been edited.
                        if (lpl == null)
                        {
                            throw new Exception(String.Format("Storage Unit {0} was not found in current transaction", suCode));
                        }

                        // A plate with a positive header NetWeight turns on all four flags, which
                        // leaves every plate's weights untouched later.
                        if (lpl.Header != null && lpl.Header.GetValue<double>("NetWeight") > 0)
                        {
                            showWhsCode = true;
                            showNetWeight = true;
                            showGrossWeight = true;
                            showBinCode = true;
                        }
                        // Bin data turns on only the warehouse and bin flags. If no plate had a
                        // positive NetWeight, the next pass zeroes every plate's weights. Example:
                        // two plates with NetWeight 0, one with a BinCode, end with NetWeight and
                        // GrossWeight "0" on both.
                        if (lpl.HasValue("BinCode") || lpl.HasValue("BinAbsEntry"))
                        {
                            showWhsCode = true;
                            showBinCode = true;
                        }

                    }));
                    if (showWhsCode)
                    {
                        // Repeats the same plate lookup, which the first pass has already shown
                        // finds a plate for each item.
                        managedItems.ForEach((Action<dynamic>)(managedItem =>
                        {
                            suCode = managedItem.Properties["SUCode"];
                            var lpl = _fromValue.SubBusinessItems["LicensePlates"].Where(prp => prp.Header.GetValue<string>("SUCode").Equals(suCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                            if (!showNetWeight) lpl.Properties["NetWeight"] = "0";
                            if (!showGrossWeight) lpl.Properties["GrossWeight"] = "0";
                        }));

                    }

                    if (showBinCode)
                    {
                        managedItems.ForEach((Action<dynamic>)(managedItem =>
                        {
                            suCode = managedItem.Properties["SUCode"];
                            var lpl = _fromValue.SubBusinessItems["LicensePlates"].Where(prp => prp.Header.GetValue<string>("SUCode").Equals(suCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                            // For a non-blank BinCode, the part before the first '-' becomes
                            // WhsCode and BinCode is removed. "A01-R3" yields "A01", and a code
                            // with no '-' is copied whole.
                            if (lpl.Properties.HasValue("BinCode") && lpl.Properties["BinCode"] != null && !string.IsNullOrWhiteSpace(lpl.Properties["BinCode"]))
                            {
                                lpl.Properties["WhsCode"] = ((string[])lpl.Properties["BinCode"].Split('-')).First();
                                lpl.Properties.RemoveProperty("BinCode");
                            }
                        }));
                    }
                    // Runs after the bin rewrite, so the WhsCode compared below is the one taken
                    // from BinCode where there was one. Skipped for InventoryTransferRequest
                    // sources.
                    managedItems.ForEach((Action<dynamic>)(managedItem =>
                    {
                        suCode = managedItem.Properties["SUCode"];
                        if (!string.Equals(parameters.SourceDocumentType, "InventoryTransferRequest", StringComparison.InvariantCultureIgnoreCase))
                        {
                            var lpl = _fromValue.SubBusinessItems["LicensePlates"].Where(prp => prp.Header.GetValue<string>("SUCode").Equals(suCode, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                            string itemCode = managedItem.Properties["ItemCode"];
                            // Follows ParentWMSLineNum here, where SUToDocTransfer follows
                            // WMSLineNum, to reach the target entry whose first Items-bearing
                            // plate names the parent SU.
                            int parentWMSLineNum = lpl.GetValue<int>("ParentWMSLineNum");
                            var items = (_Document.SubBusinessItems["SUDocumentTargets"].Where(p => p.Properties.GetValue<int>("WMSLineNum") == parentWMSLineNum).First().SubBusinessItems["LicensePlates"]
                                .Where(p => p.SubBusinessItems.ContainsKey("Items"))).First();

                            string suCodeParent = items.Properties["SUCode"];
                            // Compared with ==, so this SUCode match is case-sensitive, unlike the
                            // other SUCode comparisons here.
                            var pplpl = _Document.SubBusinessItems["SUDocumentTargets"].Where(p => p.Properties.GetValue<string>("SUCode") == suCodeParent).First();
                            // Needs an item in the parent entry with the same ItemCode and
                            // WhsCode, both ignoring case; a plate without WhsCode is compared as
                            // an empty string.
                            if (!pplpl.SubBusinessItems["Items"].Where(pp => pp.GetValue<string>("ItemCode").EqualsICIC(itemCode) && pp.GetValue<string>("WhsCode").EqualsICIC(lpl.GetValue<string>("WhsCode", ""))).Any())
                            {
                                throw new Exception(string.Format("Item {0} in {1} was not found in Target Document", itemCode, suCode));
                            }
                        }
                    }));
                    // Reached for any non-null ManagedItems, including an empty one, once every
                    // check has passed.
                    return true;
                }
                // ManagedItems was null, so nothing was edited or checked.
                return false;
            }
        }
    }
}
