/*
 * Serves handheld warehouse screens over Web API. Many endpoints receive a BusinessItem, or a
 * placeholder holding the document at index 0 and a line or bin item at index 1, change its
 * key-indexed properties, and return it as JSON or as a workflow. The add-item endpoints chain
 * together: Workflow builds the add-item form, SetAddItemData fills it for a chosen item, and
 * AddItem or AddItemWithSession check stock and append a line with a sub line and an optional bin
 * allocation to the document's first child. Several endpoints load the full item through the BO
 * cache service from the IoC root, save changes back with UpdateBO, and return a thinned copy.
 * UpdateWhs1 expects its document to come from that cache already. Most failures come back as
 * error responses, but SetAddItemData throws instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.Base.Tools;
using System.IO;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.PopUpOptions.Timer;
using CylaLia.WMS.API.Attributes.Barcoder;
using CylaLia.Base.Tools.Http;
using System.Web.Http.Controllers;

namespace CylaLia.WebAPI.Controllers
{
    [CylaLia.WebAPI.Model.TimeActionFilter.TimeActionFilter]
    public class CommonController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Builds the add-inventory-item workflow when id is "addinventoryitemtolist", compared
        /// ignoring case, and returns it through Ok. The incoming item decides which pickers the
        /// workflow shows. The same route answers both GET and PUT.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/common/workflows/{id}", Name = "commonworkflows")]
        public IHttpActionResult Workflow(BusinessItem bi, string id = "")
        {
            string bosFolder = FileTools.GetBusinessObjectsFolder();
            string workflowFolder = FileTools.GetWorkflowFolder();
            // For any other id, bo and wf stay empty strings and no parameters are set, yet
            // GetBusinessObject and GetWorkflow below are still called with them.
            string bo = "";
            string wf = "";

            Dictionary<string, object> parameters = new Dictionary<string, object>();
            if (id.Equals("addinventoryitemtolist", StringComparison.InvariantCultureIgnoreCase))
            {
                bo = Path.Combine(bosFolder, @"Common/BOCommonAddInventoryItem.xml");
                wf = Path.Combine(workflowFolder, @"Common/addInventoryItemToList.xml");

                // The key's presence is tested first. A CardCode that exists but is empty turns
                // partner selection on, a filled one turns it off, and a missing CardCode also
                // turns it off.
                if (bi.Header.Count(pr => pr.Name.Equals("CardCode", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    string cardCode = bi["CardCode"];
                    parameters["ShowBPSelection"] = string.IsNullOrEmpty(cardCode);
                }
                else
                {
                    parameters["ShowBPSelection"] = false;
                }

                // The warehouse code is passed on as a parameter, and an empty one turns on
                // warehouse selection.
                string whsCode = bi["WhsCode"];
                parameters["WhsCode"] = whsCode;
                parameters["ShowWarehouses"] = string.IsNullOrEmpty(whsCode);
                // A BinAbs of 0 asks for a bin, while a non-zero BinAbs is passed through and
                // hides bin selection. Without a BinAbs key, bin selection follows
                // WarehouseExtensions.BinEnabled for the warehouse.
                if (bi.Header.Count(pr => pr.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    int binAbs = bi.Header.GetValue<int>("BinAbs");
                    parameters["BinAbs"] = binAbs;
                    parameters["ShowBinSelection"] = binAbs == 0;                    
                }
                else
                    parameters["ShowBinSelection"] = Base.Extensions.Warehouse.WarehouseExtensions.BinEnabled(Connection, whsCode);


            }
            // The business object definition is loaded with the parameters and wrapped in a
            // BusinessItem, which then feeds the workflow definition.
            BusinessObject businessObject = GetBusinessObject(bo, parameters);
            BusinessItem workflowBO = new BusinessItem(businessObject);

            var w = GetWorkflow(wf, workflowBO);

            return Ok(w);
        }

        /// <summary>
        /// Fills an add-item form for itemCode. It copies the manage type, name and UoM from the
        /// item details, sets which inputs the form shows, and returns the changed item.
        /// </summary>
        [HttpPut]
        [Route("api/common/setadditemdata", Name = "SetAddItemData")]
        public IHttpActionResult SetAddItemData(BusinessItem bi, string itemCode)
        {
            var itemDetails = Connection.GetItemDetails(itemCode);

            TransactionWMS trans = bi.GetTransactionWMS();

            // A catch weight item is refused by a thrown exception when the request's transaction
            // is in the catch weight SU transaction list. The translated message carries the item
            // code.
            var isCatchitem = CylaLia.WebAPI.Tools.Extensions
                .ItemsExtensions.IsCatchWeightItem(Connection, itemCode);
            var transCatchWeight = CylaLia.WMS.API.Tools.SUCatchWeightItemValidationTools
                .WMSTransactionCatchWeightSU();
            bool isTransactionCatchWeight = transCatchWeight.Contains(trans);
            if (isCatchitem && isTransactionCatchWeight)
                throw new Exception(Translator.Translate("Adding Catch Weight item to SU is forbidden - (" + itemCode + ")"));

            // The manage type is written twice, as ManageType and as Type.
            string manageType = itemDetails.Header["ManageType"];
            bi["ManageType"] = manageType;
            bi["Type"] = manageType;

            // BinAbs takes precedence over BinAbsEntry. With neither key, binAbs stays 0 and the
            // stock figure below comes from the warehouse.
            int binAbs = 0;
            if (bi.Header.Count(pr => pr.Name.Equals("BinAbs", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                binAbs = bi["BinAbs"];
            }
            else if (bi.Header.Count(pr => pr.Name.Equals("BinAbsEntry", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                binAbs = bi["BinAbsEntry"];
            }

            string whsCode = bi["WhsCode"];

            // "B" shows batch selection with a quantity field. "S" fixes Quantity at 1 and shows
            // serial selection without a quantity field. Any other value shows only the quantity.
            // All comparisons ignore case.
            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                bi["ShowBatchSelection"] = true;
                bi["ShowQuantity"] = true;
                bi["ShowSerialSelection"] = false;
            }
            else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
            {
                bi["Quantity"] = 1;
                bi["ShowBatchSelection"] = false;
                bi["ShowQuantity"] = false;
                bi["ShowSerialSelection"] = true;
            }
            else
            {
                bi["ShowBatchSelection"] = false;
                bi["ShowQuantity"] = true;
                bi["ShowSerialSelection"] = false;
                // Only this branch sets StockQuantity. For binAbs 12 it is the on-hand quantity in
                // bin 12; for binAbs 0 it is the on-hand quantity in whsCode for the transaction.
                if (binAbs > 0)
                {
                    bi["StockQuantity"] = Base.Extensions.Warehouse.WarehouseExtensions.ItemOnHandQuantityForBin(Connection, binAbs, itemCode);
                }
                else
                {
                    bi["StockQuantity"] = Base.Extensions.Warehouse.WarehouseExtensions.ItemOnHandQuantityForWhs(Connection, trans, itemCode, whsCode);
                }
            }

            bi["ItemName"] = itemDetails.Header["ItemName"];
            bi["UoM"] = itemDetails.Header["UoM"];

            return Ok(bi);
        }

        /// <summary>
        /// Adds one line to the document in BusinessItems[0], using the item data in
        /// BusinessItems[1], after a stock check. It returns display data built by
        /// SUPickAndPackTools.GetDisplayData, and the document's first child holds the lines.
        /// </summary>
        [HttpPut]
        [Route("api/common/additem", Name = "commonadditem")]
        public IHttpActionResult AddItem(BusinessItemPlaceholder bItems)
        {
            int binRefId;
            BusinessItem bi = bItems.BusinessItems[0];
            BusinessItem item = bItems.BusinessItems[1];

            TransactionWMS trans = bi.GetTransactionWMS();

            // A child list that is present but empty gets a first SubBusinessItem, so that
            // Childs[0] can be used below.
            if (bi.Childs == null || bi.Childs?.Count == 0)
                bi.Childs?.Add(new SubBusinessItem());

            string whsCode = item["WhsCode"];
            string itemCode = item["ItemCode"];
            double qty = item["Quantity"];
            string manageType = item["ManageType"];
            string distNumber = item["DistNumber"];
            int binAbs = item["BinAbs"];
            int absEntry = 0;
            bool success = false;
            // success is set when stock falls short, and it leads to the error response below.
            // Because && binds tighter than ||, the test reads: (bin given and bin stock < qty) or
            // warehouse stock < qty. With binAbs 0 only warehouse stock counts. With binAbs 5, qty
            // 10, bin stock 8 and warehouse stock 20, the check still fails on the bin.
            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                if (binAbs > 0 &&
                Connection.BatchOnHandQuantityForBin(trans, distNumber, itemCode, binAbs) < qty ||
                Connection.BatchOnHandQuantityForWhs(trans, distNumber, itemCode, whsCode) < qty)
                {
                    success = true;
                }

                // Batch items get their AbsEntry from the item code and DistNumber, and serial
                // items do the same through SerialAbs below. Any other item keeps 0.
                absEntry = Connection.BatchAbs(itemCode, distNumber);
            }
            else
            {
                if (binAbs > 0 &&
                Connection.ItemOnHandQuantityForBin(binAbs, itemCode) < qty ||
                Connection.ItemOnHandQuantityForWhs(trans, itemCode, whsCode) < qty)
                {
                    success = true;
                }

                if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    absEntry = Connection.SerialAbs(itemCode, distNumber);
                }
            }

            // When stock is short, nothing is added to the document.
            if (success)
            {
                var response = ResponseTools.GetErrorResponse(Translator.Translate("Not enough stock quantity"));
                return ResponseMessage(response);
            }

            // The line is appended to the first child, and the new line is then taken as the last
            // entry of its properties.
            BusinessItemTools.AddLineToBusinessItem(bi.Childs[0], item["ItemCode"], item["ItemName"], item["WhsCode"],
                                        "", "", "", item["UoM"],
                                        "IT",
                                        -1, -1, -1, -1, item["Quantity"], 0);
            var subLine = bi.Childs[0].Properties.Last();

            // Each add creates one sub line holding the batch or serial number, the quantity and
            // the AbsEntry. Its index becomes its LineId: with two sub lines already present, the
            // new one gets 2.
            var props = new SubBusinessItemContainer();
            props["DistNumber"] = item["DistNumber"];
            props["Quantity"] = item["Quantity"];
            props["AbsEntry"] = absEntry;
            subLine.SubLines.Add(props);
            binRefId = subLine.SubLines.Count - 1;
            props["LineId"] = binRefId;

            // A bin allocation is written only for a non-zero BinAbs, and it points to the sub
            // line through LineId.
            if (binAbs != 0)
            {
                // Only an allocation for the same bin and the same new sub line index is merged.
                var binSc = subLine.BinAllocations.FirstOrDefault(bn => bn.Properties["BinAbsEntry"] == binAbs && bn.Properties["LineId"] == binRefId);

                if (binSc != null)
                {
                    binSc["Quantity"] += item["Quantity"];
                }
                else
                {
                    binSc = new SubBusinessItemContainer();
                    binSc["BinAbsEntry"] = binAbs;
                    binSc["Quantity"] = item["Quantity"];
                    binSc["LineId"] = binRefId;
                    subLine.BinAllocations.Add(binSc);
                }
            }

            var biResult = SUPickAndPackTools.GetDisplayData(bi, Connection);
            return Ok(biResult);
        }

        /// <summary>
        /// Session variant of AddItem. The document is loaded from the session under biUid, the
        /// item to add comes in the body, and the result is display data for the session document.
        /// </summary>
        [HttpPut]
        [Route("api/common/additemwithsession", Name = "commonadditemsession")]
        public IHttpActionResult AddItemWithSession(BusinessItem bi, string biUid)
        {
            int binRefId;
            BusinessItem parent = Session.Get<BusinessItem>(biUid);

            // A child list that is present but empty gets a first SubBusinessItem, so that
            // Childs[0] can be used below.
            if (parent.Childs == null || parent.Childs.Count == 0)
                parent.Childs.Add(new SubBusinessItem());

            TransactionWMS trans = parent.GetTransactionWMS();

            string whsCode = bi["WhsCode"];
            string itemCode = bi["ItemCode"];
            double qty = bi["Quantity"];
            string manageType = bi["ManageType"];
            string distNumber = bi["DistNumber"];
            int binAbs = bi["BinAbs"];
            int absEntry = 0;

            bool isCatchItem = CylaLia.WebAPI.Tools.Extensions
                .ItemsExtensions.IsCatchWeightItem(Connection, itemCode);
            // Here the catch weight check applies only to SUPickAndPack, and it answers with an
            // error response instead of an exception.
            bool isSUTransaction = trans == TransactionWMS.SUPickAndPack;
            if (isCatchItem && isSUTransaction)
                return ResponseMessage(ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden")));

            // An item code already on the first child's lines, compared ignoring case, is refused,
            // so each item appears at most once on the list.
            if (parent.Childs[0].Properties.Count(it => it["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                var response = ResponseTools.GetErrorResponse(Translator.Translate("Item is already on the list"));
                return ResponseMessage(response);
            }

            // Same stock test as in AddItem: the bin check counts only for binAbs > 0, and the
            // warehouse check always counts.
            bool notEnoughStock = false;
            if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase))
            {
                if (binAbs > 0 &&
                Connection.BatchOnHandQuantityForBin(trans, distNumber, itemCode, binAbs) < qty ||
                Connection.BatchOnHandQuantityForWhs(trans, distNumber, itemCode, whsCode) < qty)
                {
                    notEnoughStock = true;
                }

                absEntry = Connection.BatchAbs(itemCode, distNumber);
            }
            else
            {
                if (binAbs > 0 &&
                Connection.ItemOnHandQuantityForBin(binAbs, itemCode) < qty ||
                Connection.ItemOnHandQuantityForWhs(trans, itemCode, whsCode) < qty)
                {
                    notEnoughStock = true;
                }

                if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    absEntry = Connection.SerialAbs(itemCode, distNumber);
                }
            }

            if (notEnoughStock)
            {
                var response = ResponseTools.GetErrorResponse(Translator.Translate("Not enough stock quantity"));
                return ResponseMessage(response);
            }

            // Unlike AddItem, this call passes texts built as "{Quantity}/0", so Quantity 4 gives
            // "4/0". It also passes "1" and the manage type.
            BusinessItemTools.AddLineToBusinessItem(parent.Childs[0], bi["ItemCode"], bi["ItemName"], bi["WhsCode"],
                                        "", "", string.Format("{0}/0", bi["Quantity"]), bi["UoM"],
                                        "IT",
                                        -1, -1, bi["Quantity"], 0, bi["Quantity"],
                                        string.Format("{0}/0", bi["Quantity"]), "1", manageType);
            var subLine = parent.Childs[0].Properties.Last();

            var props = new SubBusinessItemContainer();
            props["DistNumber"] = bi["DistNumber"];
            props["Quantity"] = bi["Quantity"];
            props["AbsEntry"] = absEntry;
            subLine.SubLines.Add(props);
            binRefId = subLine.SubLines.Count - 1;
            props["LineId"] = binRefId;

            if (binAbs != 0)
            {
                // As in AddItem, only an allocation for the same bin and the same new sub line
                // index is merged; since that index was just created, a match needs an existing
                // allocation with that LineId.
                var binSc = subLine.BinAllocations.FirstOrDefault(bn => bn.Properties["BinAbsEntry"] == binAbs && bn.Properties["LineId"] == binRefId);

                if (binSc != null)
                {
                    binSc["Quantity"] += bi["Quantity"];
                }
                else
                {
                    binSc = new SubBusinessItemContainer();
                    binSc["BinAbsEntry"] = binAbs;
                    binSc["Quantity"] = bi["Quantity"];
                    binSc["LineId"] = binRefId;
                    subLine.BinAllocations.Add(binSc);
                }
            }

            var biResult = SUPickAndPackTools.GetDisplayData(parent, Connection);
            return Ok(biResult);
        }


        /// <summary>
        /// Asks the semaphore manager to decelerate the semaphore for the caller, identified by the
        /// request's IPv4 address and WMS user name. It answers 204 with no body.
        /// </summary>
        [HttpPut]
        [Route("api/Common/SemaphorDecelerate")]
        public HttpResponseMessage SemaphorDecelerate()
        {
            var response = new HttpResponseMessage(HttpStatusCode.NoContent);
            var connection = Request.GetWMSConnection();
            Base.Tools.SemaphorTools.Manager.DecelerateSemaphorForUserAndDevId(connection,
                Base.Tools.Http.RequestTools.GetAddressIPv4(Request), Base.Tools.Http.RequestTools.GetUserNameWMS(Request));
            return response;
        }

        /// <summary>
        /// Decides whether leaving the transaction needs a confirmation. The full item is taken
        /// from the BO cache service, and a null result leaves isAnyItem false.
        /// </summary>
        [HttpPut]
        [Route("api/Common/ShowPopUpCancelTransaction")]
        public HttpResponseMessage ShowPopUpCancelTransaction(BusinessItem bi, bool ignoreQuestion = false)
        {
            var response = new HttpResponseMessage(HttpStatusCode.NoContent);
            var connection = Request.GetWMSConnection();
            var isAnyItem = false;

            var businessCache = OpenNETCF.IoC.RootWorkItem.Services.Get<CylaLia.WMS.API.BOCache.IBOCacheService>();
            bi = businessCache.GetCachedBO(bi);

            // A line counts as picked only when its Quantity is above 0, so a list of
            // zero-quantity lines leaves without a question.
            if (bi?.Childs.Count > 0)
                isAnyItem = bi.Childs[0].Properties.Exists(prp => prp.Properties["Quantity"] > 0);

            // With picked quantities and ignoreQuestion false, a translated Yes/No confirmation is
            // returned instead of the item. A call with ignoreQuestion set to true skips the
            // question.
            if (!ignoreQuestion && isAnyItem)
            {
                var message = Translator.Translate("Do you want back to Main Menu?");
                var btnNo = Translator.Translate("No");
                var btnYes = Translator.Translate("Yes");

                return ResponseTools.GetConfirmationResponse(message, btnYes, btnNo);
            }
            // Otherwise the thinned cached item is returned as JSON under status 204.
            bi = businessCache.ThinnerBO(bi);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Same flow as ShowPopUpCancelTransaction, with a question warning that picked items will
        /// be deleted.
        /// </summary>
        [HttpPut]
        [Route("api/Common/ShowPopUpGoBackTransaction")]
        public HttpResponseMessage ShowPopUpGoBackTransaction(BusinessItem bi, bool ignoreQuestion = false)
        {
            var response = new HttpResponseMessage(HttpStatusCode.NoContent);
            var connection = Request.GetWMSConnection();
            var isAnyItem = false;

            var businessCache = OpenNETCF.IoC.RootWorkItem.Services.Get<CylaLia.WMS.API.BOCache.IBOCacheService>();
            bi = businessCache.GetCachedBO(bi);

            if (bi?.Childs.Count > 0)
                isAnyItem = bi.Childs[0].Properties.Exists(prp => prp.Properties["Quantity"] > 0);

            if (!ignoreQuestion && isAnyItem)
            {
                var message = Translator.Translate("Do you want to go back? Picked items will be deleted");
                var btnNo = Translator.Translate("No");
                var btnYes = Translator.Translate("Yes");

                return ResponseTools.GetConfirmationResponse(message, btnYes, btnNo);
            }
            bi = businessCache.ThinnerBO(bi);
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Empties DocEntry on the posted item and returns it with status 200.
        /// </summary>
        [HttpPut]
        [Route("api/Common/ClearDocEntry")]
        public HttpResponseMessage ClearDocEntry(BusinessItem bi)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            bi["DocEntry"] = "";

            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Empties ItemCode on the scanner's business item and returns that item.
        /// </summary>
        [HttpPut]
        [Route("api/Common/ClearItemCode")]
        public HttpResponseMessage ClearItemCode(ScannerPlaceholder scannerData)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);

            scannerData.BusinessItem["ItemCode"] = "";

            response.Content = new ObjectContent<BusinessItem>(scannerData.BusinessItem, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Sets the quantity of a non-inventory line on the document in BusinessItems[0]. The line
        /// is identified by the WMSLineNum in BusinessItems[1] and is added when it is not there
        /// yet.
        /// </summary>
        [HttpPut]
        [Route("api/Common/EditQtyNonInventoryItem")]
        public HttpResponseMessage EditQtyNonInventoryItem(BusinessItemPlaceholder value)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Request.GetWMSConnection();
            BusinessItem bi = value.BusinessItems[0];
            BusinessItem item = value.BusinessItems[1];
            int WMSLineNum = item["WMSLineNum"];
            double quantity = item["Quantity"];

            if (bi.Childs.Count == 0)
                bi.Childs.Add(new SubBusinessItem());

            SubBusinessItemContainer lineWms = (SubBusinessItemContainer)bi.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == item["WMSLineNum"]);

            // A missing line is created through the goods receipt PO manager, using the item's
            // ItemCode and WhsCode.
            if (lineWms == null)
            {
                lineWms = CylaLia.WebAPI.Tools.ControllerTools.GoodsReceiptPO.Manager.AddNewItem(Request, bi, item.Header["ItemCode"], item.Header["WhsCode"],
                   connection, out WMSLineNum);
                // The line is looked up again by the number AddNewItem returns.
                lineWms = (SubBusinessItemContainer)bi.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == WMSLineNum);
            }

            // A line without sub lines gets one with LineId 1 and an empty DistNumber, so that
            // First() below finds it.
            if (lineWms.SubLines.Count == 0)
            {
                lineWms.SubLines.Add(
                        new SubBusinessItemContainer
                        {
                            Properties = new BusinessProperties
                                {
                                    new BusinessProperty(){Name= "LineId", Value= 1},
                                    new BusinessProperty(){Name= "DistNumber", Value= ""}
                                }
                        });
            }


            // The quantity replaces the old value rather than adding to it: a line at 2 edited to
            // 3 ends at 3. The value is set on both the first sub line and the line itself, and
            // any other sub lines stay unchanged.
            var subLine = lineWms.SubLines.First();
            subLine["Quantity"] = quantity;
            lineWms["Quantity"] = quantity;

            // HelperQty is then run over the line's properties together with its item code.
            Model.Helper.HelperQty line = new Model.Helper.HelperQty(bi, lineWms.Properties, connection, "", lineWms.Properties["ItemCode"], item["WMSLineNum"]);
            line.SetQuantityProperty();
            response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Builds the header extra-field workflow for a transaction given by number. A null
        /// docEntry becomes an empty string before it is stored, and the extra fields configured
        /// for the transaction are loaded into the item before the workflow is built.
        /// </summary>
        [HttpPut, HttpGet]
        [Route("api/Common/headerAddtionalField")]
        public HttpResponseMessage GetHeaderAddtionalFields(int transaction, string docEntry = "")
        {
            BusinessItem bi = new BusinessItem();
            if (string.IsNullOrEmpty(docEntry))
                docEntry = "";
            bi["DocEntry"] = docEntry;
            bi["TransactionWMS"] = transaction;
            Base.Managers.ExtraFieldConfigReader.LoadHeaderExtraField((TransactionWMS)transaction, bi, Connection);
            Model.UI.Workflows.Workflow workflow = GetWorkflow("common/documentHeaderExtraField.xml", bi);
            return ResponseTools.GetWorkflowResponse(workflow);
        }

        /// <summary>
        /// Same as GetHeaderAddtionalFields, but keyed by Code instead of DocEntry.
        /// </summary>
        [HttpPut, HttpGet]
        [Route("api/Common/headerAddtionalFieldNewSC")]
        public HttpResponseMessage GetHeaderAddtionalFieldsNewSC(int transaction, string Code = "")
        {
            BusinessItem bi = new BusinessItem();
            if (string.IsNullOrEmpty(Code))
                Code = "";
            bi["Code"] = Code;
            bi["TransactionWMS"] = transaction;
            Base.Managers.ExtraFieldConfigReader.LoadHeaderExtraField((TransactionWMS)transaction, bi, Connection);
            Model.UI.Workflows.Workflow workflow = GetWorkflow("common/documentHeaderExtraField.xml", bi);
            return ResponseTools.GetWorkflowResponse(workflow);
        }

        /// <summary>
        /// Sets the header key named by the caller to newValue, turning null into an empty string.
        /// The item is returned with the default 200 status.
        /// </summary>
        [HttpPut]
        [Route("api/Common/SetValueHeader")]
        public HttpResponseMessage ReplaceValueHeader([FromBody] BusinessItem value, string key, string newValue)
        {
            var response = new HttpResponseMessage();
            if (string.IsNullOrEmpty(newValue))
                newValue = "";
            value[key] = newValue;
            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Prepares the pop-up timer data at the SaveDocument checkpoint for the transaction stored
        /// in TransactionWMS. It then stamps TimerStartTime with the current time and returns the
        /// item.
        /// </summary>
        [HttpPut]
        [Route("api/Common/StartPopUpTimerAfterSaveDoc")]
        public HttpResponseMessage StartPopUpTimerAfterSaveDoc([FromBody] BusinessItem parent)
        {
            var response = new HttpResponseMessage();
            var workflow = (TransactionWMS)parent["TransactionWMS"];
            PopUpTimerManager.Manager.PreparingDataToUseTimer(connection: Connection, bi: parent, transaction: workflow,
                checkPoint: CheckPointTimerEnum.SaveDocument, dTime: DateTime.Now);

            parent["TimerStartTime"] = (DateTime.Now);

            // For GoodsIssueTransfer, the child lines are cleared before the item is returned.
            if (workflow == TransactionWMS.GoodsIssueTransfer)
                parent.Childs.Clear();

            response.Content = new ObjectContent<BusinessItem>(parent, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }


        /// <summary>
        /// Lists every pair from GetDescriptionsWithValues as HTML, one "Value - Key&lt;br&gt;"
        /// entry each. The endpoint is open to anonymous callers.
        /// </summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("api/Common/GetDescriptionTransactionWMS")]
        public HttpResponseMessage GetDescriptionTransactionWMS([FromBody] BusinessItem parent)
        {
            var response = new HttpResponseMessage();

            var allValues = CylaLia.Tools.EnumUtils<TransactionWMS>
                                                     .GetDescriptionsWithValues<TransactionWMS>();

            string text = "";
            foreach (var item in allValues)
            {
                text += $"{item.Value}" + " - " + item.Key + "<br>";
            }

            response.Content = new StringContent(text, System.Text.Encoding.UTF8, "text/html");

            return response;
        }

        [HttpPut]
        [HttpGet]
        [Route("api/Common/GetDocumentSignature")]
        public HttpResponseMessage GetDocumentSignature()
        {
            BusinessItem bi = new BusinessItem();
            bi["DocSignature"] = "";

            var workflow = GetWorkflow(@"Common/DocumentSignature.xml", bi);

            return ResponseTools.GetWorkflowResponse(workflow);
        }


        /// <summary>
        /// Reads a count from a scan and stores it on the scanner's business item as SUCount.
        /// </summary>
        [HttpPut]
        [Route("api/Common/ScannerSUCount")]
        [SupportedScanningSegments("Quantity")]
        public HttpResponseMessage ScannerSUCount(ScannerPlaceholder scannerData,
                                                  string scannerAdditionalInfo = "",
                                                  bool ignoreQuestion = false,
                                                  string printerName = "")
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            // The barcode decoder is chosen for this scan using the connection's token and HANA
            // flag.
            var decoder = CylaLia.WMS.API.Services.Barcoder.BarcoderSelector.SelectBarcoder(
                Decoder,
                scannerData,
                Connection.Token,
                Connection.IsHana);

            var bi = scannerData.BusinessItem;
            decoder.Parse(scannerData.ScannerData.RawData);

            // If the decoder yields no quantity, the raw text is parsed as a number in the current
            // culture, so "12" gives 12. A zero result, whether from "0" or from text like "ABC"
            // that fails to parse, returns the Invalid barcode error.
            double quantity = decoder.GetQuantity();
            if (quantity == 0)
            {
                double.TryParse(decoder.RawData, out quantity);
            }
            if (quantity != 0)
            {
                bi["SUCount"] = quantity;
                result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                return result;
            }
            return ResponseTools.GetErrorResponse("Invalid barcode");
        }

        /// <summary>
        /// Sets the target warehouse and bin on the cached document from the scanned bin item in
        /// BusinessItems[1]. ToBinCode is empty for a BinAbsEntry of 0; otherwise it is looked up
        /// from the bin entry.
        /// </summary>
        [HttpPut]
        [Route("api/Common/UpdateWhsScanner")]
        public HttpResponseMessage UpdateWhsScanner(ScannerPlaceholder scannerData)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var bi = scannerData.PlaceHolder.BusinessItems[0];
            var businessCache = OpenNETCF.IoC.RootWorkItem.Services.Get<CylaLia.WMS.API.BOCache.IBOCacheService>();
            bi = businessCache.GetCachedBO(bi);
            var binItem = scannerData.PlaceHolder.BusinessItems[1];

            bi["ToBinAbs"] = binItem["BinAbsEntry"];
            bi["ToWhsCode"] = binItem["WhsCode"];
            bi["ToBinCode"] = (int)binItem["BinAbsEntry"] == 0 ? string.Empty
                                                           : Base.Extensions.Warehouse.WarehouseExtensions.BinCode(Connection, binItem["BinAbsEntry"]);

            // A document whose ParentWorkflowID header equals the name GOODSRECEIPTPO goes through
            // UpdateWhs1, which also writes BinAbs, WhsCode and BinCode. The To fields set above
            // stay on the item.
            bool isParentWorkflow = bi.Header.Exists(k => CylaLia.Base.Extensions.StringExtensions.EqualsICIC(k.Name, "ParentWorkflowID"))
                                    && bi.Header["ParentWorkflowID"] == nameof(TransactionWMS.GOODSRECEIPTPO);

            if (isParentWorkflow)
            {
                BusinessItemPlaceholder newBisItem = new BusinessItemPlaceholder();
                 newBisItem.BusinessItems.Add(bi);
                 newBisItem.BusinessItems.Add(binItem);
                return UpdateWhs1(newBisItem);
            }
            // Any other document is saved to the cache and returned thinned.
            businessCache.UpdateBO(bi);
            bi = businessCache.ThinnerBO(bi);
            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        /// <summary>
        /// Same as UpdateWhsScanner, except that ToBinCode comes from the bin item's BinCode key.
        /// That key is matched with case-sensitive Equals, and ToBinCode is empty when it is
        /// missing.
        /// </summary>
        [HttpPut]
        [Route("api/Common/UpdateWhs", Name = "asd2")]
        public HttpResponseMessage UpdateWhs(BusinessItemPlaceholder bItems)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var bi = bItems.BusinessItems[0];
            var businessCache = OpenNETCF.IoC.RootWorkItem.Services.Get<CylaLia.WMS.API.BOCache.IBOCacheService>();
            bi = businessCache.GetCachedBO(bi);
            var binItem = bItems.BusinessItems[1];

            bi["ToBinAbs"] = binItem["BinAbsEntry"];
            bi["ToWhsCode"] = binItem["WhsCode"];
            bi["ToBinCode"] = binItem.Header.Exists(k => k.Name.Equals("BinCode")) ? binItem["BinCode"] : string.Empty;

            bool isParentWorkflow = bi.Header.Exists(k => CylaLia.Base.Extensions.StringExtensions.EqualsICIC(k.Name, "ParentWorkflowID"))
                                   && bi.Header["ParentWorkflowID"] == nameof(TransactionWMS.GOODSRECEIPTPO);

            if (isParentWorkflow)
            {
                // The cached item replaces the posted first item, so that UpdateWhs1 works on the
                // cached copy.
                bItems.BusinessItems[0] = bi;
                return UpdateWhs1(bItems);
            }

            businessCache.UpdateBO(bi);
            bi = businessCache.ThinnerBO(bi);
            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        /// <summary>
        /// Route entry to UpdateWhs1. It first replaces the posted document with its cached copy,
        /// as each caller of UpdateWhs1 in this class does.
        /// </summary>
        [HttpPut]
        [Route("api/Common/UpdateWhs1", Name = "asd3")]
        public HttpResponseMessage UpdateWhs1EntryPoint(BusinessItemPlaceholder bItems) 
        {
            var businessCache = OpenNETCF.IoC.RootWorkItem.Services.Get<CylaLia.WMS.API.BOCache.IBOCacheService>();
            bItems.BusinessItems[0] = businessCache.GetCachedBO(bItems.BusinessItems[0]);
            return UpdateWhs1(bItems);
        }

        /// <summary>
        /// Copies the bin entry, warehouse and bin code of BusinessItems[1] into the document's own
        /// BinAbs, WhsCode and BinCode. BinCode is empty when the bin item has no BinCode key. The
        /// document is saved to the BO cache and its thinned copy is returned, so it must already
        /// be the cached one.
        /// </summary>
        private HttpResponseMessage UpdateWhs1(BusinessItemPlaceholder bItems)
        {

            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var bi = bItems.BusinessItems[0];
            var binItem = bItems.BusinessItems[1];

            bi["BinAbs"] = binItem["BinAbsEntry"];
            bi["WhsCode"] = binItem["WhsCode"];
            bi["BinCode"] = binItem.Header.Exists(k => k.Name.Equals("BinCode")) ? binItem["BinCode"] : string.Empty;

            var businessCache = OpenNETCF.IoC.RootWorkItem.Services.Get<CylaLia.WMS.API.BOCache.IBOCacheService>();
            businessCache.UpdateBO(bi);
            bi = businessCache.ThinnerBO(bi);

            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        /// <summary>
        /// Like UpdateWhs1, but works on the posted item alone: there is no cache read or update,
        /// and the full item is returned. A missing BinCode key is filled by looking up the code
        /// for the BinAbs just written.
        /// </summary>
        [HttpPut]
        [Route("api/Common/UpdateWhs2", Name = "asd4")]
        public HttpResponseMessage UpdateWhs2(ScannerPlaceholder scannerData)
        {

            var result = new HttpResponseMessage(HttpStatusCode.OK);
            var connection = Request.GetWMSConnection();
            var bi = scannerData.PlaceHolder.BusinessItems[0];
            var binItem = scannerData.PlaceHolder.BusinessItems[1];

            bi["BinAbs"] = binItem["BinAbsEntry"];
            bi["WhsCode"] = binItem["WhsCode"];
            bi["BinCode"] = binItem.Header.Exists(k => k.Name.Equals("BinCode")) ? binItem["BinCode"] : Base.Extensions.Warehouse.WarehouseExtensions.BinCode(connection, bi.GetValue<int>("BinAbs"));

            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }
    }
}
