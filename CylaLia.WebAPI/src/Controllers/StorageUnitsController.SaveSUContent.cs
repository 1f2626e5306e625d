/*
 * Merges one storage unit sent by the client into a cached warehouse document, recalculates line
 * quantities, stores the document back in the cache and returns it as JSON. The request supplies
 * two business items: the document, which is swapped for its cached copy, and the storage unit
 * (the child), which is used as sent. For three workflows the child's SSCC, bin, weight and user
 * field values are first copied onto a matching license plate. When the child is typed SU, it then
 * passes UDF and checkpoint steps, gets an SSCC if it has none, and is added to the document or
 * replaces or refills its existing plate. Line quantities are recalculated for some workflows, and
 * the document is cached with UpdateBO before ThinnerBO is applied to the returned copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using CylaLia.Tools.Documents;
using System.Collections.Generic;
using CylaLia.WebAPI.Model.Helper;

using CylaLia.Base.Managers;
using CylaLia.Base.UDF;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.Tools.SSCC;
namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : Base.BaseController
    {
        /// <summary>
        /// The first business item is the document and the second is the storage unit being saved;
        /// the method reads both by index.
        /// </summary>
        [HttpPut, Route("api/su/savecontent", Name = "susavecontent")]
        public HttpResponseMessage SaveSUContent(BusinessItemPlaceholder bis)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            var conn = Connection;
            var doc = bis.BusinessItems[0];
            var service = RootWorkItem.Services.Get<IBOCacheService>();
            // From here on, every change goes to the cached document, not to the copy the client
            // sent.
            doc = service.GetCachedBO(doc);
            var child = bis.BusinessItems[1];

            // Workflow IDs are compared ignoring case, so "delivery" and "Delivery" both take this
            // branch.
            if (string.Equals(doc.WorkflowID, @"GoodsReceiptPO", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(doc.WorkflowID, @"INVENTORYTRANSFER", StringComparison.InvariantCultureIgnoreCase)
                || string.Equals(doc.WorkflowID, @"Delivery", StringComparison.InvariantCultureIgnoreCase))
            {
                var suTools = new SUTools();
                // This runs before the fields are copied below, so the bin values moved to the
                // plate are whatever this call leaves on the child.
                suTools.CopyBinAbsFromParentToChildSU(child);

                if (child.Header.Exists(k => k.Name.EqualsICIC("SUCode")))
                {
                    var su = (CylaLia.WebAPI.Model.BusinessItem.LicensePlate)Tools.DocumentsTools.FindLicencePlate(doc, child["SUCode"]);

                    if (su != null)
                    {
                        su["SSCC"] = child["SSCC"];
                        su["BinAbs"] = child["BinAbs"];
                        su["BinCode"] = child["BinCode"];
                        su["GrossWgt"] = child["GrossWgt"];
                        su["NetWgt"] = child["NetWgt"];

                        // User fields are matched by name, ignoring case. A match only has its
                        // value overwritten. A missing field is added as the child's own field
                        // object, after an empty collection is created if the plate has none.
                        child.UserFields.ForEach(c =>
                        {
                            var f = su.UserFields?.FirstOrDefault(k => k.Name.EqualsICIC(c.Name));
                            if (f != null)
                                f.Value = c.Value;
                            else
                            {
                                if (su.UserFields == null)
                                    su.UserFields = new BusinessProperties();
                                su.UserFields.Add(c);
                            }

                        });
                    }
                }
            }

            // The save and validation block runs only when the child declares DocumentType "SU"
            // (any case). Otherwise execution goes straight to the quantity pass.
            if (child.Header.Exists(k => k.Name.EqualsICIC("DocumentType")) && child["DocumentType"].ToString().Equals("SU", StringComparison.InvariantCultureIgnoreCase))
            {
                // The UDF config type comes from the document's TransactionWMS, while the
                // checkpoint validation below uses the child's TransactionWMS.
                UDFAutoSelectManager.Manager.Execute(Request, Connection, child, SUTools.GetUDFConfigTransactionTypeForSUHeader((TransactionWMS)doc["TransactionWMS"]));

                HelperUDF.Manager.CheckRequiredUDF(Connection, SUTools.GetUDFConfigTransactionTypeForSUHeader((TransactionWMS)doc["TransactionWMS"]), null, child.UserFields);

                // Validation runs before the child is flagged with Save and before any SSCC is
                // generated.
                CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)child["TransactionWMS"], CheckPointTypeEnum.GENERAL_BEFORE_SAVE_SU, child, null, null, doc.UserFields);
                child["Save"] = true;

                var ssccTools = new SSCCTools();
                // An SSCC is generated only when the child has none. BaseDocEntry and CardCode are
                // passed when the document header holds them and as empty strings otherwise.
                if (string.IsNullOrEmpty(child["SSCC"]))
                {
                    var docType = "";

                    if (doc.Header.Exists(prp => prp.Name.Equals("BaseDocEntry", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        docType = doc["BaseDocEntry"];
                    }

                    var cardCode = "";

                    if (doc.Header.Exists(prp => prp.Name.Equals("CardCode", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        cardCode = doc["CardCode"];
                    }

                    child["SSCC"] = ssccTools.GenerateSSCC(Connection, "CT_WMS_OSTU", docType, cardCode, child["WhsCode"]);
                }

                if (child.Header.Exists(prp => prp.Name.Equals("DocumentLastBatch", StringComparison.InvariantCultureIgnoreCase)))
                    doc["DocumentLastBatch"] = child["DocumentLastBatch"];

                var docNo = child["SUCode"];

                LicensePlate su = (LicensePlate)Tools.DocumentsTools.FindLicencePlate(doc, docNo);

                // No plate with this SUCode exists yet: the child becomes a new plate, and the SU
                // gets its own document line in the first child container, which is created if the
                // document has none.
                if (su == null)
                {
                    doc.LicensePlates.Add(new Model.BusinessItem.LicensePlate(child));
                    SubBusinessItem bi = null;
                    if (doc.Childs.Count == 0)
                        doc.Childs.Add(new SubBusinessItem());
                    bi = doc.Childs[0];

                    var c = string.Empty;
                    if (child.Header.Count(pr => pr.Name.Equals("CardCode", StringComparison.InvariantCultureIgnoreCase)) > 0)
                        c = child["CardCode"];

                    var parent = string.Empty;
                    if (child.Header.Count(pr => pr.Name.Equals("Parent", StringComparison.InvariantCultureIgnoreCase)) > 0)
                        parent = child["Parent"];

                    // When the child names a parent SU, that parent's display quantity in the
                    // document lines is set to "1".
                    if (!string.IsNullOrEmpty(parent))
                        Tools.DocumentsTools.EditSUDisplayQtyInDocumentLines(doc, parent, "1");

                    // The line's item code is the SSCC. It falls back to SUCode only if the SSCC
                    // is still empty after the generation step above.
                    BusinessItemTools.AddLineToBusinessItem(
                        bi,
                        (string.IsNullOrEmpty(child["SSCC"]) ? child["SUCode"] : child["SSCC"]),
                        child["WhsCode"],
                        child["WhsCode"],
                        c,
                        "0",
                        "STU",
                        "SU",
                        -1, -1, 1, -1, 1, "0", "1");
                    // The new line is looked up by the child's Code, while the existing-plate path
                    // below looks it up by SUCode.
                    CopyLocationDataFromChild(child, doc.Childs[0].Properties.Where(k => k["ItemCode"] == child["Code"]).FirstOrDefault());

                    ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(Connection, doc, udf: child.UserFields, itemCode: child["Code"]);
                }
                else
                {
                    // Delivery and other workflows replace the whole plate with one built from the
                    // child. goodsReceiptPO and inventoryTransfer keep the plate and swap only the
                    // content of its first child for the child's first content list.
                    if (!string.Equals(doc.WorkflowID, "goodsReceiptPO", StringComparison.InvariantCultureIgnoreCase) && !string.Equals(doc.WorkflowID, "inventoryTransfer", StringComparison.InvariantCultureIgnoreCase))
                    {
                        doc.LicensePlates.Remove(su);
                        doc.LicensePlates.Add(new CylaLia.WebAPI.Model.BusinessItem.LicensePlate(child));
                    }
                    else
                    {
                        su.Childs[0].Properties.Clear();
                        su.Childs[0].Properties.AddRange(child.Childs[0].Properties);
                    }
                    CopyLocationDataFromChild(child, doc.Childs[0].Properties.Where(k => k["ItemCode"] == child["SUCode"]).FirstOrDefault());

                    ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(Connection, doc, udf: child.UserFields, itemCode: child["SUCode"]);
                }


                // The plate is looked up again because the branch above may have replaced the
                // object, so the header copied here is the current one.
                var docLicensePlate = DocumentsTools.FindLicencePlate(doc, child.GetValue<string>("SUCode"));
                SubBusinessItemContainer headerContainer = new SubBusinessItemContainer();

                headerContainer.Properties.AddRange(docLicensePlate.Header);

                // TransactionWMS is read as an int here, while earlier it was cast straight from
                // the header value.
                var transactionType = (TransactionWMS)doc.Header.GetValue<int>("TransactionWMS");
                NewSUHeaderConfigReader.LoadNewSUHeaderValueToHeader(transactionType, doc, headerContainer, Connection, docLicensePlate.UserFields);
            }

            // deliveryNeed is assigned inside the || chain. For "GoodsReceiptPO" short-circuiting
            // skips the assignment, so it stays false. For "delivery" it becomes true; for
            // "SUPICKANDPACK" it stays false, since that operand evaluates to false.
            var deliveryNeed = false;
            var canAddLine = string.Equals(doc.WorkflowID, "GoodsReceiptPO", StringComparison.InvariantCultureIgnoreCase)
                || (deliveryNeed = string.Equals(doc.WorkflowID, "delivery", StringComparison.InvariantCultureIgnoreCase))
                || string.Equals(doc.WorkflowID, "SUPICKANDPACK", StringComparison.InvariantCultureIgnoreCase);

            if (canAddLine)
            {
                // Each content line of the child is matched against the document's lines, and the
                // quantities of the matching document line are recalculated.
                foreach (var item in child.Childs[0].Properties)
                {
                    SubBusinessItemContainer bisContainer = null;

                    // For delivery lines that carry BaseDocEntry, the match needs the same
                    // ItemCode (ignoring case) and the same BaseDocEntry, so one item drawn from
                    // two base documents stays on separate lines.
                    if (deliveryNeed && item.Properties.Exists(k => k.Name.EqualsICIC("BaseDocEntry")))
                    {
                        bisContainer = doc.Childs[0].Properties.FirstOrDefault(prp =>
                         {
                             var sameItemCode = prp.Properties["ItemCode"].Equals(item.Properties["ItemCode"], StringComparison.InvariantCultureIgnoreCase);
                             var sameBaseDocEntry = sameItemCode && prp.Properties["BaseDocEntry"].Equals(item.Properties["BaseDocEntry"]);
                             return sameBaseDocEntry;
                         });
                    }
                    else
                    {
                        bool hasWMSLineNum = item.Properties.Exists(k => k.Name.EqualsICIC("WMSLineNum"));
                        // A WMSLineNum below zero, such as -1, does not count as a line number,
                        // and the match falls back to the first line with the same ItemCode.
                        var byLineNum = hasWMSLineNum && item.Properties["WMSLineNum"] >= 0;
                        if (byLineNum)
                            bisContainer = doc.Childs[0].Properties.FirstOrDefault(prp =>
                        {
                            var b = prp.Properties["WMSLineNum"] == item.Properties["WMSLineNum"];
                            return b;
                        });
                        else
                            bisContainer = doc.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(item.Properties["ItemCode"], StringComparison.InvariantCultureIgnoreCase));
                    }


                    // Content lines with no matching document line are skipped without error.
                    if (bisContainer != null)
                    {
                        HelperQty helperQty = null;
                        if (deliveryNeed)
                        {
                            var suTools = new SUTools();
                            // The delivery variant also passes -1 and the license plate resolved
                            // from the document's plates.
                            helperQty = new HelperQty(doc, bisContainer.Properties, Connection, bisContainer["ItemCode"], -1, suTools.GetLicensePlateFromShortValue(Connection, doc.LicensePlates, true), doNotUseSelected: true);
                        }
                        else
                            helperQty = new HelperQty(doc, bisContainer.Properties, Connection, bisContainer["ItemCode"], doNotUseSelected: true);
                        helperQty.SetQuantityProperty();
                    }
                }
            }
            // The title is set before caching, so the stored document and the response both carry
            // it.
            Tools.DocumentsTools.SetTitleInfo(doc);
            service.UpdateBO(doc);
            // The cache already received the document through UpdateBO, and only the copy returned
            // by ThinnerBO is serialized into the response.
            doc = service.ThinnerBO(doc);

            response.Content = new ObjectContent(typeof(BusinessItem), doc, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }


    }
}
