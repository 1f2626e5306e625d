/*
 * Builds or posts inventory transfers from a request that carries a "from" business item (the
 * lines) and a "to" business item (the header and destination data). PostDocumentAsNew either
 * assembles an unposted draft response, with lines built from the "to" items, a stored temp
 * document and a derived header, or posts through ITWHManager and wraps the returned messages. The
 * scheduler and pick-list actions first copy each "to" item's BinCode onto the "from" line with
 * the same WMSLineNum and send any line still lacking a target to the header's ToWhsCode, then
 * post. Controller-level values such as conn, logger, postWholeDocument and
 * pickListOnlyCompletedRows steer every path.
 */
using CylaLia.Core;
using CylaLia.Base.Managers;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.ProcessForce.API;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController : BaseController
    {
        [HttpPost, ValidateModel, RequestRequired("from", "to")]
        [AOFFilter(Order = 3, DocumentTypes = new[] { DocumentTypeEnum.InventoryTransfer })]
        [UseDocSeriesAttribute(0, "documentSeries")]
        public BusinessItem PostDocumentAsNew(ReqType value)
        {
            // Both parts must bind as BusinessItem; if either is missing or of another type, the
            // action returns null and nothing is built or posted.
            var from = value["from"] as BusinessItem;
            var to = value["to"] as BusinessItem;
            if (from == null || to == null) return null;
            var transactionWMS = TransactionWMS.twmsInventoryTransfer;
            // CanCreateDraft chooses the path: true builds a draft response without posting to
            // SAP, and false posts the transfer at once.
            if(CanCreateDraft(value))
            {
                // Counter captured by the lambda, so the lines get WMSLineNum 0, 1, 2… in the
                // order of the "to" items; the bin mapping further down matches on this number.
                var i = 0;
                to.Cast<SimpleBusinessItem>().ToList().ForEach(item =>
                {
                    // Completed compares Quantity with OpenQuantity: 5 against 5 gives "1" and 3
                    // against 5 gives "0". DisplayQty renders the same pair as "3/5" using the SAP
                    // quantity number format. QuantityBaseUnits copies Quantity, and OpenQuantity
                    // is taken from Ordered.
                    var itemProperties = new BusinessProperties
                        {
                            new BusinessProperty { Name = "ItemCode", Value = item.Header["ItemCode"] },
                            new BusinessProperty { Name = "ItemName", Value = item.Header["ItemName"] },
                            new BusinessProperty { Name = "UseBaseUnits", Value = item.Header["UseBaseUn"] },
                            new BusinessProperty { Name = "NumPerMsr", Value = item.Header["NumPerMsr"] },
                            new BusinessProperty { Name = "Quantity", Value = item.Header["Quantity"] },
                            new BusinessProperty { Name = "QuantityBaseUnits", Value = item.Header["Quantity"] },
                            new BusinessProperty { Name = "OpenQuantity", Value = item.Header["Ordered"] },
                            new BusinessProperty { Name = "OpenQuantityBaseUnits", Value = item.Header["OrderedBaseDoc"] },
                            new BusinessProperty { Name = "Ordered", Value = item.Header["Ordered"] },
                            new BusinessProperty { Name = "OrderedBaseUnits", Value = item.Header["OrderedBaseDoc"] },
                            new BusinessProperty { Name = "Completed", Value = item.Header["Quantity"] >= item.Header["OpenQuantity"] ? "1" : "0"},
                            new BusinessProperty{ Name = "DisplayQty" , Value=$"{item.Header["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}/{item.Header["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo)}" },
                            new BusinessProperty { Name = "WhsCode", Value = item.Header["WhsCode"] },
                            new BusinessProperty { Name = "ToWhsCode", Value = to.value["ToWhsCode"] },
                            new BusinessProperty { Name = "WMSLineNum", Value = i++ },
                            new BusinessProperty { Name = "ManageType", Value = item.Header["ManageType"] },
                            new BusinessProperty { Name = "IssuePriBy", Value = item.Header["IssuePriBy"] },
                            new BusinessProperty { Name = "MngMethod", Value = item.Header["MngMethod"] },
                            new BusinessProperty { Name = "BaseDocEntry", Value = item.Header["BaseDocEntry"] },
                            new BusinessProperty { Name = "BaseDocLineNum", Value = item.Header["BaseDocLineNum"] },
                            new BusinessProperty { Name = "BaseDocumentType", Value = item.Header["BaseDocumentType"], DataType = PropertyDataType.otString },
                            new BusinessProperty { Name = "PickLineNum", Value = item.Header["PickLineNum"] },
                            new BusinessProperty { Name = "PickAbsEntry", Value = item.Header["PickListAbsEntry"] },
                            new BusinessProperty { Name = "PKL2BinAbs", Value = item.Header["PKL2BinAbs"] },
                            new BusinessProperty{Name = "CardCode", Value = string.Empty},
                            new BusinessProperty    { Name = "PickNumber" , Value=0},
                            new BusinessProperty { Name = "LineCount", Value = 0 },
                        };
                    // Revision is only carried on the line when isPFInstalled is set.
                    if(isPFInstalled) itemProperties.Add(new BusinessProperty { Name = "Revision", Value = item.Header["Revision"] });

                    // ToBinCode starts blank. FromBinCode keeps the item's bin only when the
                    // source warehouse flag equals "Y"; otherwise it is blank.
                    itemProperties.Add(new BusinessProperty { Name = "ToBinCode", Value = ""});
                    if (item.Header.GetValue<string>("FromWarehouseCodeBinEnabled").EqualsICIC("Y"))
                        itemProperties.Add(new BusinessProperty { Name = "FromBinCode", Value = item.Header["FromBinCode"] });
                    else
                        itemProperties.Add(new BusinessProperty { Name = "FromBinCode", Value = "" });
                    itemProperties.Add(new BusinessProperty { Name = "UoM", Value = item.Header["UoM"] });
                    // Lets HelperQty rework this line's quantity properties against the request
                    // header values before the line is wrapped in a container.
                    var helper = new HelperQty(to.value, itemProperties, conn, item.Header["ItemCode"], statusHideSUOptions: hideSUOptions);
                    helper.SetQuantityProperty();
                    var line = new SubBusinessItemContainer { Properties = itemProperties };
                    // The first-location lookup runs before the next line, so a non-empty
                    // FromBinCode overwrites the computed FirstLocation; an explicit source bin
                    // wins.
                    BusinessItemTools.AddFirstLocationProperty(transactionWMS, line, Connection, item.Header["ItemCode"], item.Header["WhsCode"], false, manageType: itemProperties["ManageType"], stockTransferSkipSAPAllocationQuantity : stockTransferSkipSAPAllocationQuantity, deliverySkipSAPAllocationQuantity: deliverySkipSAPAllocationQuantity);
                    if (!string.IsNullOrEmpty(line["FromBinCode"])) line["FirstLocation"] = line["FromBinCode"];
                    // Line details and extra fields are loaded only after the location is settled,
                    // so they see the final bin values.
                    InventoryTransfersManager.Manager.FillLineDetails(conn, line);
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.twmsInventoryTransfer, to.value, line, conn, processDocLine: managerExtraFieldSQLInMainListItemOnTransaction);

                    // Built lines are appended after any lines "from" already held; the header
                    // helper below reads from[0].
                    from.Properties.Add(line);
                });

                // Runs after the loop, so the "from" item inside value already contains the built
                // lines when the request is stored; the returned key goes into the header as
                // TempDocEntry.
                var tempDocEntry = tempDocumentManager.AddTempDocument(value);

                // Each draft header gets a fixed ValidUntilDate, the server's local time as
                // CreationDate, status "O" and a new UUID. UUID therefore differs on every call,
                // even for identical requests.
                var header = new BusinessProperties
                {
                    new BusinessProperty { Name = "DocumentDate", Value = to.Header["DocumentDate"] },
                    new BusinessProperty { Name = "ValidUntilDate", Value = new DateTime(2000, 1, 1) },
                    new BusinessProperty { Name = "UseBaseCurrency", Value = to.Header["UseBaseCurrency"] },
                    new BusinessProperty { Name = "DocCurrency", Value = to.Header["DocCurrency"] },
                    new BusinessProperty { Name = "ExchangeRate", Value = to.Header["ExchangeRate"] },
                    new BusinessProperty { Name = "Comments", Value = to.Header["Comments"] },
                    new BusinessProperty { Name = "CreationDate", Value = DateTime.Now },
                    new BusinessProperty { Name = "Status", Value = "O" },
                    new BusinessProperty { Name = "UUID", Value = Guid.NewGuid().ToString("D") },
                    new BusinessProperty { Name = "TempDocEntry", Value = tempDocEntry}
                };
                // dynamic communication prop
                this.managerExtraFieldSQLInMainListItemOnTransaction.Keys.ForEach(x=> {
                    // Copies a request value into the header only when the extra-field key has an
                    // entry in mainListCommunicationMap and the mapped request property holds a
                    // value; unmapped keys are skipped.
                    if ((mainListCommunicationMap.ContainsKey(x)) && (to.value.HasPropertyWithValue(mainListCommunicationMap[x])))
                    {
                        header.Add(new BusinessProperty()
                        {
                            Name = x,
                            Value = to.value[mainListCommunicationMap[x]]
                        });
                    }
                } );
                // Series, transaction number and posting date are optional and are added only when
                // the request carries a value for them.
                if (to.value.HasPropertyWithValue("InventoryTransferSeries"))
                {
                    header.Add(new BusinessProperty { Name = "InventoryTransferSeries", Value = to.Header["InventoryTransferSeries"] });
                }
                if (to.value.HasPropertyWithValue("DocSeries"))
                {
                    header.Add(new BusinessProperty { Name = "DocSeries", Value = to.Header["DocSeries"] });
                }
                if (to.Header.HasPropertyWithValue("WMSTransactionNumber"))
                {
                    header.Add(new BusinessProperty { Name = "WMSTransactionNumber", Value = to.Header["WMSTransactionNumber"] });
                }
                if (to.value.HasPropertyWithValue("PostingDate"))
                {
                    header.Add(new BusinessProperty { Name = "PostingDate", Value = to.Header["PostingDate"] });
                }

                // RequriedDate precedence: an explicit RequriedDate, then DocumentDate when
                // RequriedDateEnabled is configured, then DueDate, and finally DocumentDate.
                // Example: with no RequriedDate, the setting off and DueDate present, DueDate is
                // used.
                if (!((IList<IProperty>)to.value).IsEmptyPropertyValue(@"RequriedDate"))
                    header.Add(new BusinessProperty { Name = "RequriedDate", Value = to.value["RequriedDate"] });
                else if (ConfigurationValues.Manager.RequriedDateEnabled)
                {
                    header.Add(new BusinessProperty { Name = "RequriedDate", Value = to.value["DocumentDate"] });
                }
                else if (!((IList<IProperty>)to.value).IsEmptyPropertyValue(@"DueDate"))
                {
                    header.Add(new BusinessProperty { Name = "RequriedDate", Value = to.value["DueDate"] });
                }
                else
                {
                    header.Add(new BusinessProperty { Name = "RequriedDate", Value = to.value["DocumentDate"] });
                }


                HelperQty qtyHelper;
                // The header helper is keyed to the first line's ItemCode, so this path expects at
                // least one line in "from".
                if (hideSUOptions)
                    qtyHelper = new HelperQty(to.value, header, conn, from[0]["ItemCode"], statusHideSUOptions: true);
                else
                    qtyHelper = new HelperQty(to.value, header, conn, from[0]["ItemCode"]);


                // A non-zero UoMEntry replaces the helper with one built without SU conversion,
                // then converts the header to inventory units and applies that conversion to the
                // quantity.
                if (to.value.HasPropertyWithValue("UoMEntry") && !to.value["UoMEntry"].IsNullOrEmptyAny() && to.value["UoMEntry"] != 0)
                {
                    header.Add(new BusinessProperty { Name = "UoMEntry", Value = to.value["UoMEntry"] });
                    qtyHelper = new HelperQty(to.value, header, conn, from[0]["ItemCode"], null, applySUconversionQty: false, statusHideSUOptions: hideSUOptions);
                    qtyHelper.ConvertToInventories();
                    qtyHelper.ApplyConvertionToQty();
                }
                header.Add(new BusinessProperty { Name = "Comments", Value = to.value["Remarks"] });
                // Each "to" item that has a WMSLineNum sets ToLocationCode on the first "from"
                // line with the same number, after passing BinCode through the helper's
                // conversion. Items with no matching line are ignored.
                foreach (SimpleBusinessItem item in to)
                {
                    if (!((IList<IProperty>)item).IsEmptyPropertyValue("WMSLineNum"))
                    {
                        SubBusinessItemContainer lastRecord = from.Properties.Where(r => r["WMSLineNum"] == item["WMSLineNum"]).FirstOrDefault() as SubBusinessItemContainer;
                        if (lastRecord != null)
                        {
                            lastRecord["ToLocationCode"] = qtyHelper.ConvertValue(item["BinCode"].ToString());
                        }
                    }
                }
                // Summary text such as "rows: 2, scanned qty: 3, whole qty: 8", where both sums
                // add the converted ScannedQty and Quantity of every line as decimals.
                header.Add(new BusinessProperty { Name = "Detail", Value = $"rows: {from.Properties.Count}, scanned qty: {from.Properties.Cast<SubBusinessItemContainer>().Sum(x => Convert.ToDecimal(qtyHelper.ConvertValue(x["ScannedQty"])))}, whole qty: {from.Properties.Cast<SubBusinessItemContainer>().Sum(x => Convert.ToDecimal(qtyHelper.ConvertValue(x["Quantity"])))}" });
                // The draft response pairs the derived header with the "from" lines; no SAP
                // document is created on this path.
                var response = new BusinessItem(header, from);
                return response;
            } 
            else
            {

                var documentMessages = new DocumentMessages();
                // postWholeDocument selects PostDocument or TryPostAndThrowIfFails, which by its
                // name fails as a whole. The last argument is the negation of
                // pickListOnlyCompletedRows.
                if (!postWholeDocument)
                    documentMessages = new ITWHManager(conn, logger, pickListPostingBehaviour, false, value.Serie, statusManageFirstSUOnPostingValidTransactionDocument).PostDocument(from, to, !pickListOnlyCompletedRows);
                else
                    documentMessages = new ITWHManager(conn, logger, pickListPostingBehaviour, false, value.Serie, statusManageFirstSUOnPostingValidTransactionDocument).TryPostAndThrowIfFails(from, to, !pickListOnlyCompletedRows);
                var response = CreateResponseFromDocumentMessage(documentMessages);

                // Adds a CreationResult marker plus the error code and message taken from the
                // response's ErrorMessage, so callers can read the posting outcome as plain
                // properties.
                if(CanCreateDraft(value) == false)
                {
                    response.Properties.Add(new BusinessProperty { Name = "CreationResult", Value = "postSAPDocument" });
                    response.Properties.Add(new BusinessProperty { Name = "PostSAPDocumentErrorCode", Value = response.ErrorMessage.Code.Value });
                    response.Properties.Add(new BusinessProperty { Name = "PostSAPDocumentErrorMessage", Value = response.ErrorMessage.Message.Value.ToString() });
                }
                return response;
            }


        }

        /// <summary>
        /// Loads one pick list by a fixed key through InventoryTransferDbContext and returns its
        /// Details as text. Any exception is turned into the returned string, not thrown.
        /// </summary>
        [HttpGet]
        public string TestEF()
        {
            string result = "";

            int pickListAbsEntry = 13;
            try
            {

                var dbContext = new CylaLia.WebAPI.Tools.DocumentsTools.InventoryTransfer.InventoryTransferDbContext(conn);

                PickListEF p = dbContext.PickLists.Find(pickListAbsEntry);

                result = "PickList : " + p.Details;
            }
            catch (Exception ex)
            {
                result = "Error : " + ex.ToString();
            }

            return result;

        }
        /// <summary>
        /// Looks up the first bin location whose SL1Code matches a fixed string. Both sides are
        /// upper-cased, so the match ignores case. Returns "Not Found" when there is no match and
        /// the exception text on failure.
        /// </summary>
        [HttpGet]
        public string TestEF2()
        {
            string result = "";

            string bin = ("12 Sample Street").ToUpper();
            try
            {

                var dbContext = new CylaLia.WebAPI.Tools.DocumentsTools.InventoryTransfer.InventoryTransferDbContext(conn);
                BinLocation p = dbContext.BinLocation.Where(t => t.SL1Code.ToUpper() == bin).FirstOrDefault<BinLocation>();

                if (p != null)
                    result = "BinLocation : " + p.SL1Code;
                else
                    result = "Not Found";
            }
            catch (Exception ex)
            {
                result = "Error : " + ex.ToString();
            }

            return result;

        }



        /// <summary>
        /// Scheduler variant with the same AOF and series attributes but no HttpPost or request
        /// validation. It builds ITWHManager from conn and logger only.
        /// </summary>
        [AOFFilter(Order = 3, DocumentTypes = new[] { DocumentTypeEnum.InventoryTransfer })]
        [UseDocSeriesAttribute(0, "documentSeries")]
        public BusinessItem PostDocumentFromScheduler(ReqType value)
        {
            var from = value["from"] as BusinessItem;
            var to = value["to"] as BusinessItem;
            if (from == null || to == null) return null;

            // Matches "to" items to "from" lines by WMSLineNum and copies BinCode unchanged;
            // unlike the draft path, there is no unit conversion.
            foreach (SimpleBusinessItem item in to)
            {
                if (!((IList<IProperty>)item).IsEmptyPropertyValue("WMSLineNum"))
                {
                    SubBusinessItemContainer lastRecord = from.Properties.Where(r => r["WMSLineNum"] == item["WMSLineNum"]).FirstOrDefault() as SubBusinessItemContainer;
                    if (lastRecord != null)
                    {
                        lastRecord["ToLocationCode"] = item["BinCode"];
                    }
                }
            }

            // Any line still without ToLocationCode, whether because no item matched it or because
            // BinCode was empty, falls back to the header's ToWhsCode.
            from.Properties.Where(r => r["ToLocationCode"].IsNullOrEmptyAny()).ToList().ForEach(x => x["ToLocationCode"] = to.Header["ToWhsCode"]);

            var documentMessages = new DocumentMessages();
            // Same whole-document or per-line choice as the immediate-post path, driven by
            // postWholeDocument.
            if (!postWholeDocument)
                documentMessages = new ITWHManager(conn, logger).PostDocument(from, to, !pickListOnlyCompletedRows);
            else
                documentMessages = new ITWHManager(conn, logger).TryPostAndThrowIfFails(from, to, !pickListOnlyCompletedRows);
            var response = CreateResponseFromDocumentMessage(documentMessages);
            return response;
        }

        #region Document from Pick list

        /// <summary>
        /// Posts a transfer for pick-list lines through PickListDocument instead of ITWHManager.
        /// </summary>
        [HttpPost, ValidateModel, RequestRequired("from", "to")]
        [AOFFilter(Order = 3, DocumentTypes = new[] { DocumentTypeEnum.InventoryTransfer })]
        [UseDocSeriesAttribute(0, "documentSeries")]
        public BusinessItem PostDocumentFromPickList(ReqType value)
        {
            try
            {
                // The SAP build and feature-pack checks run before the request is read, so a
                // failing check stops the action before anything is posted.
                aspnet_Version.SAPVersionChecker.CheckBuildNumber();
                aspnet_Version.SAPVersionChecker.CheckFeaturePack();

                var from = value["from"] as BusinessItem;
                var to = value["to"] as BusinessItem;

                if (from == null || to == null) return null;

                // Same WMSLineNum-to-BinCode mapping and ToWhsCode fallback as the scheduler path,
                // so every line reaches PickListDocument with a target location.
                foreach (SimpleBusinessItem item in to)
                {
                    if (!((IList<IProperty>)item).IsEmptyPropertyValue("WMSLineNum"))
                    {
                        SubBusinessItemContainer lastRecord = from.Properties.Where(r => r["WMSLineNum"] == item["WMSLineNum"]).FirstOrDefault() as SubBusinessItemContainer;
                        if (lastRecord != null)
                        {
                            lastRecord["ToLocationCode"] = item["BinCode"];
                        }
                    }
                }

                from.Properties.Where(r => r["ToLocationCode"].IsNullOrEmptyAny()).ToList().ForEach(x => x["ToLocationCode"] = to.Header["ToWhsCode"]);

                var documentMessages = new PickListDocument(conn).PostDocument(from, to);

                var response = CreateResponseFromDocumentMessage(documentMessages);
                return response;
            }
            catch (Exception ex)
            {
                // The error is logged and then rethrown with its original stack, so the caller
                // still receives the failure.
                logger.Error(ex);
                throw;
            }
        }


        /// <summary>
        /// AOF Filters makes all nessessery infomration to filtering by selected pick list 
        /// </summary>
        [HttpPost]
        [AOFFilter(Order = 0, DocumentTypes = new[] { DocumentTypeEnum.InventoryTransfer })]
        [UseDocSeriesAttribute(sourceDocEntryPropName: "pickListAbsEntry")]
        public BusinessItem GetDocumentsFromPickList(BusinessItem itItems)
        {
            // Returns the bound item unchanged; the body itself adds nothing to the response.
            return itItems;
        }


        #endregion
    }
}
