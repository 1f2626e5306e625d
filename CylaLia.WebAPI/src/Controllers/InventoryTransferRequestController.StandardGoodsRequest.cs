/*
 * Handles a POST that turns a posted BusinessItem into stock transfer request documents. Each body
 * row is copied into a line container with fixed property names, and those lines are added to a
 * StockTransferRequest through createLine or createLineWithMassMode. On small business versions, a
 * new item with more than one line runs mass mode: the body lines are repeated numberOfEachItem
 * times and split into a new document every newDocumentEvery passes, each mapped from the header,
 * finalized, given a comment log and saved. Errors and result messages are returned on the same
 * item that was posted.
 */
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SAPbobsCOM;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class InventoryTransferRequestController : BaseController
    {
        [HttpPost]
        public BusinessItem StandardGoodsRequest(BusinessItem item)
        {
            // A null ID becomes 0. In mass mode with newDocumentEvery set, this document is
            // replaced on the first pass.
            var document = new StockTransferRequest(item.ID ?? 0, Company, null);

            // Mass mode needs all three conditions: a small business version, ID exactly 0, and
            // more than one line.
            var isMassMode = Company.IsSmallBusinessVersion() && item.ID == 0 && item.LinesCount > 1;
            if (isMassMode)
            {
                // If the header value is not a string, the result of withExceptionFormated with
                // the translated error text is used instead.
                var massCreationDataJson = item.Header["MassCreationData"] as string ?? withExceptionFormated(Translator.Translate("Wrong Mass Creation Data!"));

                var massCreationData = JsonConvert.DeserializeObject<MassCreationData>(massCreationDataJson);

                // Rejecting newDocumentEvery values of 0 or below also keeps the modulo in the
                // loop from dividing by zero.
                if (massCreationData == null || (massCreationData.newDocumentEvery != null && massCreationData.newDocumentEvery <= 0))
                {
                    item.RaiseException(Translator.Translate("Wrong Mass Creation Data!"));
                    item.ID = 0;
                    return item;
                }

                // When newDocumentEvery is null, the posted line count is used in the license
                // check instead.
                var numberOfDocuments = massCreationData.newDocumentEvery == null ? item.LinesCount : massCreationData.newDocumentEvery;

                // The planned line total is multiplied by numberOfEachItem when that is set. For
                // example, newDocumentEvery 3 with numberOfEachItem 4 gives 12, which is compared
                // with the licensed maximum.
                var isHigherThanAllowedLinesCount = Company.ServerTools().DIAPILicenseCache().MaximalNumberOfLines < (massCreationData.numberOfEachItem == null ? (long?)numberOfDocuments : (long?)numberOfDocuments * massCreationData.numberOfEachItem);

                if (isHigherThanAllowedLinesCount && item.ID == 0)
                {
                    // Over the limit, only a message is posted and nothing is saved; unlike the
                    // error paths, ID is left unchanged.
                    item.RaiseMessage(Translator.Translate("MaxLinesCountExceeded"));
                    item.PostMessage();
                    return item;
                }

                
                    // Each pass adds every body row once more. A null numberOfEachItem makes the
                    // comparison false, so no pass runs.
                    for (int i = 0; i < massCreationData.numberOfEachItem; i++)
                    {
                        var lines = new SubBusinessItem();
                        var runNumber = 0;
                        item.Body.ForEach(x =>
                        {
                            var subBusinessItemContainer = new SubBusinessItemContainer();

                            subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "ItemCode", Value = x.Header["ItemCode"] });
                            subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "ItemName", Value = x.Header["ItemName"] });
                            subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "Quantity", Value = x.Header["Quantity"] });
                            // Base quantity is the posted quantity, which is consistent with the
                            // fixed NumPerMsr of 1.
                            subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = x.Header["Quantity"] });
                            subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "ToWhsCode", Value = x.Header["WhsCode"] });
                            subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "DisplayToWhs", Value = string.Format("{0} {1}", Translator.Translate("To Whs:"), x.Header["WhsCode"]) });
                            subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "MorLineNum", Value = x.Header["MorLineNum"] });
                            subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "UoM", Value = x.Header["UoM"] });
                            subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "NumPerMsr", Value = 1 });
                            subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = x.Header["WMSLineNum"] });
                            lines.Properties.Add(subBusinessItemContainer);
                        });
                        // A pass opens a new document every newDocumentEvery passes. If
                        // newDocumentEvery is null, the modulo yields null, so this branch never
                        // runs and all lines go into the document created at the start.
                        if (i % massCreationData.newDocumentEvery == 0)
                        {
                            if (i > 0)
                            {
                                // The previous document is finished before it is replaced. It is
                                // saved only at the boundary, so pass 0 saves nothing.
                                document.Finalize();
                                // The comment log is written only when a first WMS transaction
                                // exists; the count and null checks guard the index.
                                if (document.TransactionsWMS._TransactionSource.Count > 0 && document.TransactionsWMS._TransactionSource[0] != null)
                                    document.TransactionsWMS._TransactionSource[0]._Transaction.Comments = this._construcCommentLog();
                                document.Save();
                                if (document.HasErrors)
                                {
                                    item.RaiseException(document.ErrorMessage);
                                    item.ID = 0;
                                    // Documents saved before the failing one are not rolled back
                                    // here.
                                    return item;

                                }
                            }
                            document = new StockTransferRequest(item.ID ?? 0, Company, null);
                            // The cast exposes the user fields, so their current values can be
                            // handed to the header mapping.
                            var businessOneDocument = (CylaLia.Core2.IDocuments)document.BusinessOneDocument;
                            var businessOneDocumentUDFValues = businessOneDocument.UserFields.Fields.ToDictionary();
                            item.Header.ForEach(x =>
                            {
                                // The header value is looked up under the upper-cased property
                                // name.
                                this.mapBusinessPropertyInDocument(document,item.Header[x.Name.ToUpper()], x, businessOneDocumentUDFValues);
                            });

                        }

                        createLineWithMassMode(item, 0, document, lines, runNumber);
                    }

                    // The last open document is saved after the loop. When numberOfEachItem is 0
                    // or null, nothing is saved and the message below reports 0, since ceil(0 / 1)
                    // is 0.
                    if (massCreationData.numberOfEachItem > 0)
                    {
                        document.Finalize();
                        if (document.TransactionsWMS._TransactionSource.Count > 0 && document.TransactionsWMS._TransactionSource[0] != null)
                            document.TransactionsWMS._TransactionSource[0]._Transaction.Comments = this._construcCommentLog();
                        document.Save();
                        if (document.HasErrors)
                        {
                            item.RaiseException(document.ErrorMessage);
                            item.ID = 0;
                            return item;
                        }
                    }
                
                // The reported count is the pass count divided by newDocumentEvery, rounded up;
                // without newDocumentEvery all passes share one document.
                // For example, 7 passes with newDocumentEvery 3 gives 3.
                item.RaiseMessage(string.Format(Translator.Translate("{0} Documents created"), Math.Ceiling((double)(massCreationData.numberOfEachItem ?? 0) / (double)(massCreationData.newDocumentEvery ?? Math.Max(massCreationData.numberOfEachItem ?? 0, 1)))));
                item.PostMessage();
            }
            else
            {
                // Outside mass mode the body rows are copied once into a single document.
                var lines = new SubBusinessItem();
                var runNumber = 0;
                item.Body.ForEach(x =>
                {
                    var subBusinessItemContainer = new SubBusinessItemContainer();

                    subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "ItemCode", Value = x.Header["ItemCode"] });
                    subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "ItemName", Value = x.Header["ItemName"] });
                    subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "Quantity", Value = x.Header["Quantity"] });
                    subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "QuantityBaseUnits", Value = x.Header["Quantity"] });
                    subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "ToWhsCode", Value = x.Header["WhsCode"] });
                    subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "DisplayToWhs", Value = string.Format("{0} {1}", Translator.Translate("To Whs:"), x.Header["WhsCode"]) });
                    subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "MorLineNum", Value = x.Header["MorLineNum"] });
                    subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "UoM", Value = x.Header["UoM"] });
                    subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "NumPerMsr", Value = 1 });
                    subBusinessItemContainer.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = x.Header["WMSLineNum"] });
                    lines.Properties.Add(subBusinessItemContainer);
                });
                this.createLine(item, 0, document, lines, runNumber);


                // Any line with quantity 0 turns the response into an exception with ID 0. This
                // check runs after the lines were passed to createLine.
                if (lines.Properties.Exists(prp => prp.Properties["Quantity"] == 0))
                {
                    item.RaiseException("Quantity can not equal 0");
                    item.ID = 0;
                    return item;
                }
            }

            // On success the item goes back with whatever ID and messages the branches set.
            return item;
        }
    }
}
