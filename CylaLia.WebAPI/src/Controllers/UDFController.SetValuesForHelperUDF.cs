/*
 * Maps a table name to a helper UDF type, tagging the business item with its table and, for line
 * tables, the WMS line number, and returns the chosen UDF manager identity and helper type through
 * ref parameters. The owner item's base document type and WMS transaction choose between branches
 * that share a table, such as RPD1, RDR1, PDN1 and DLN1. A second check then overrides the helper
 * type whenever the owner's header uses drafts and has a draft entry. A table that matches nothing
 * leaves both ref values as the caller passed them.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.UI.Workflows;
using Force.DeepCloner;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Owin;
using Newtonsoft.Json;
using NLog;
using System;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class UDFController : BaseController
    {
        
        /// <summary>
        /// The ref values are read-modify-write: each branch sets only some of them, so the
        /// caller's initial values act as defaults.
        /// </summary>
        private void SetValuesForHelperUDF(BusinessItem bi, BusinessItem udfOwner, string table, ref string identityUDFManager,
           ref TypeHelperUDFEnum typeHelperUDFEnum, int wmsLineNum
           )
        {
            // Stored as an int on the owner and cast here. Only the PDN1 and DLN1 branches read
            // it.
            BoObjectTypes baseDocType = (BoObjectTypes)udfOwner.GetValue<int>("BaseDocumentType");
            // Separates return flows from plain RPD1 and RDR1 handling below.
            var transType = udfOwner.GetValue<CylaLia.Tools.Documents.TransactionWMS>("TransactionWMS");
            // Branch order matters: the RPD1 and RDR1 tests with a transaction condition must run
            // before their unconditional forms, or returns would be caught by the plain branches.
            if (table.Equals("WTR1", StringComparison.InvariantCultureIgnoreCase))
            {
                bi["Table"] = "WTR1";
                identityUDFManager = "WTR1";
                typeHelperUDFEnum = TypeHelperUDFEnum.InventoryTransfer;
            }
            else if(table.EqualsICIC("WTQ1"))
            {
                bi["Table"] = "WTQ1";
                identityUDFManager = "WTQ1";
                typeHelperUDFEnum = TypeHelperUDFEnum.InventoryTransferRequest;
            }
            else if (table.EqualsICIC("@CT_WMS_OSTU"))
            {
                bi["Table"] = "@CT_WMS_OSTU";
                // The manager identity is not the table name here, unlike WTR1, WTQ1, RDR1 and
                // RPD1.
                identityUDFManager = "SUInfo";
                typeHelperUDFEnum = TypeHelperUDFEnum.StorageUnitInfo;
            }
            else if (table.EqualsICIC("RPD1") && transType == TransactionWMS.ReturnPurchaseOrder)
            {
                bi["Table"] = "RPD1";
                bi["WMSLineNum"] = wmsLineNum;
                typeHelperUDFEnum = TypeHelperUDFEnum.ReturnPO;
            }
            else if (table.EqualsICIC("RDR1") && transType == TransactionWMS.SalesReturn)
            {
                bi["Table"] = "RDR1";
                bi["WMSLineNum"] = wmsLineNum;
                typeHelperUDFEnum = TypeHelperUDFEnum.Return;
            }else if (table.EqualsICIC("RDR1"))
            {
                // Reached for RDR1 only when the transaction is not SalesReturn. It sets the
                // identity but leaves the helper type as passed.
                bi["Table"] = "RDR1";
                identityUDFManager = "RDR1";
            }
            else if(table.EqualsICIC("RPD1"))
            {
                // Same as RDR1: identity only, helper type unchanged.
                bi["Table"] = "RPD1";
                identityUDFManager = "RPD1";
            }
            
            
            else if (table.EqualsICIC("@CT_PF_PRE1"))
            {
                bi["WMSLineNum"] = wmsLineNum;
                bi["Table"] = "@CT_PF_PRE1";
                typeHelperUDFEnum = TypeHelperUDFEnum.PFPickReceiptLine;
            }
            else if (table.EqualsICIC("PDN1") && baseDocType == BoObjectTypes.oPurchaseOrders)
            {
                // PDN1 with any base type other than purchase orders or invoices matches no
                // branch, so the item and both ref values stay unchanged.
                bi["Table"] = "PDN1";
                bi["WMSLineNum"] = wmsLineNum;
                typeHelperUDFEnum = TypeHelperUDFEnum.GRPOPurchaseOrders;
            }
            else if (table.EqualsICIC("PDN1") && baseDocType == BoObjectTypes.oPurchaseInvoices)
            {
                bi["Table"] = "PDN1";
                bi["WMSLineNum"] = wmsLineNum;
                typeHelperUDFEnum = TypeHelperUDFEnum.GRPOPurchaseInvoices;
            }
            else if (table.EqualsICIC("DLN1") && baseDocType == BoObjectTypes.oOrders &&
                     transType == TransactionWMS.SalesOrder)
            {
                // DLN1 based on sales orders but with another transaction falls through to the
                // invoice test and, failing it too, sets nothing.
                bi["Table"] = "DLN1";
                bi["WMSLineNum"] = wmsLineNum;
                typeHelperUDFEnum = TypeHelperUDFEnum.DeliverySalesOrders;
            }
            else if (table.EqualsICIC("DLN1") && baseDocType == BoObjectTypes.oInvoices)
            {
                bi["Table"] = "DLN1";
                bi["WMSLineNum"] = wmsLineNum;
                typeHelperUDFEnum = TypeHelperUDFEnum.DeliveryInvoices;
            }
            else if (table.EqualsICIC("@CT_PF_OPRE"))
            {
                bi["Table"] = "@CT_PF_OPRE";
                typeHelperUDFEnum = TypeHelperUDFEnum.PFPickReceipt;
            }
            else if (table.EqualsICIC("@CT_PF_OPOR"))
            {
                bi["Table"] = "@CT_PF_OPOR";
                typeHelperUDFEnum = TypeHelperUDFEnum.PFPickOrder;
            }
            else if (table.EqualsICIC("@CT_PF_POR1"))
            {
                bi["Table"] = "@CT_PF_POR1";
                bi["WMSLineNum"] = wmsLineNum;
                typeHelperUDFEnum = TypeHelperUDFEnum.PFPickOrderLine;
            }




            // Runs after the mapping whether or not a table matched. For a draft document it
            // replaces the helper type chosen above.
            if (
                udfOwner.Header.GetValue<bool>("UseDrafts") && !string.IsNullOrEmpty(udfOwner.Header.GetValue<string>("DraftDocEntry"))

                )
            {
                // OSRN and OBTN are absent from the first chain, so they get a helper type only on
                // this draft path.
                if(table.Equals("OSRN", StringComparison.InvariantCultureIgnoreCase) || table.Equals("OBTN", StringComparison.InvariantCultureIgnoreCase))
                {
                    typeHelperUDFEnum = TypeHelperUDFEnum.DraftBatchSerial;
                }
                else
                {
                    // A line number of -1 marks the document header. For example, wmsLineNum 3
                    // gives DraftLine and stores 3 on the item.
                    if (wmsLineNum == -1)
                        typeHelperUDFEnum = TypeHelperUDFEnum.Draft;
                    else
                    {
                        typeHelperUDFEnum = TypeHelperUDFEnum.DraftLine;
                        // Needed for tables such as WTR1 whose branch above did not store the line
                        // number.
                        bi["WMSLineNum"] = wmsLineNum;
                    }
                }
            }
        }
    }
}
