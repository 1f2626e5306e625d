/*
 * Adds a scanned storage unit (SU) to a business item. It rejects codes already on the item and
 * runs the scan checkpoint and location checks. For scanner scans it may return a verification
 * workflow instead of adding anything. Otherwise it attaches a license plate to the parent, then
 * adds either one SU line or the SU's items to the first child collection. After that it
 * recalculates line quantities with HelperQty. ContentType 1 means Content is an
 * HttpResponseMessage to send as is; ContentType 0 means Content is the updated business item.
 */
using CylaLia.Base;
using CylaLia.Base.Managers;
using CylaLia.Base.SU;
using Force.DeepCloner;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CheckPointValidation;
using CylaLia.WebAPI.Model.Scanner;
using System.Web.Mvc;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.BaseLayer;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Controllers;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using Hangfire;
using Hangfire.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenNETCF;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Xml;
using System.Xml.Serialization;
using static CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        #region licensePlate

        /// <summary>
        /// Returns an HTTP response (error or workflow) with ContentType 1, or the modified
        /// objValue with ContentType 0. Exceptions thrown on failed checks propagate to the caller.
        /// </summary>
        private AddSUReturnType AddSUFromScan(BusinessItem objValue, string lplCode, bool manualSelection, string cardCode,
         string scannerAdditionalInfo)
        {
            // The duplicate test ignores case, so a scan of "su001" matches an existing "SU001"
            // and is refused.
            if (objValue.LicensePlates.Count(s => s["SUCode"].Equals(lplCode, StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                // The duplicate case is reported as an error response rather than an exception,
                // and objValue is left unchanged.
                var response = CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse("This SU already exists on the list");
                return new AddSUReturnType()
                {
                    Content = response,
                    ContentType = 1
                };
            }
            else
            {
                var suManager = new SUManager(this.Connection);
                var suTools = new SUTools
                {
                    Connection = Connection
                };
                ClientType client = this.Request.GetClientType();

                // The full SU supplies location, items and validation data. The short SU is the
                // record shown to the client and may be reused as the attached license plate.
                var su = suManager.GetSU(lplCode, false, false);
                var shortSu = suManager.GetShortSU(lplCode, TransactionWMS.goodsIssue);
                TransactionWMS transaction = (TransactionWMS)objValue["TransactionWMS"];
                // The OnSuScan checkpoint runs before objValue is touched, with the full SU passed
                // as the scanned object.
                CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, transaction, CheckPointTypeEnum.OnSuScan, objValue, su, null, objValue.UserFields);

                // In the SUCREATOR workflow the SU must already sit in the document's warehouse,
                // and also in its bin when bins are used.
                if (objValue.WorkflowID.Equals("SUCREATOR", StringComparison.InvariantCultureIgnoreCase))
                {
                    string whsCode = objValue["WhsCode"];
                    if (whsCode != su["WhsCode"]) throw new Exception(Translator.Translate($"SU is on other warehouse than '{whsCode}' "));

                    // Bins are compared only for warehouses where bin management is enabled.
                    if ((bool)Connection.BinEnabled(whsCode) && (objValue["BinAbs"] != su["BinAbs"])) throw new Exception(Translator.Translate($"SU is on other bin location"));
                }
                // Later steps index Childs[0] directly, so an empty item gets one child first.
                if (objValue.Childs.Count == 0) objValue.Childs.Add(new SubBusinessItem());

                // Read here but used only when deciding between a single SU line and the SU's item
                // lines.
                var deliverySUHideScannedOnItemList = this.CustomConfiguration.ReadBoolValue("DeliverySUHideScannedOnItemList");

                var validation = this.CustomConfiguration.ReadEnumValue<DeliverySUValidation>("DeliverySUValidationRule");
                suTools.ValidateSuForDelivery(su, objValue, validation);

                // Customer and VDA checks apply to scanner input only; a manual selection goes
                // straight to adding the SU.
                if (!manualSelection)
                {
                    bool vDA_mode = false;
                    bool deliverySUVerifySULabels = this.CustomConfiguration.ReadBoolValue("CommonSUVerifySULabels");
                    string deliverySUVerifySuLabelsCardCodes = this.CustomConfiguration.ReadValue("CommonSUVerifySuLabelsCardCodes");
                    // Empty entries are dropped, so "C1;;C2;" yields the two codes C1 and C2.
                    string[] CardCodes_VDA = deliverySUVerifySuLabelsCardCodes.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    bool deliveryCustomerVerifyPartNumbers = this.CustomConfiguration.ReadBoolValue("CommonCustomerVerifyPartNumbers");
                    string deliveryVerifyPartNumbersCardCodes = this.CustomConfiguration.ReadValue("CommonVerifyPartNumbersCardCodes");
                    string[] CardCodes_Part = deliveryVerifyPartNumbersCardCodes.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    string suCustomer = (string)shortSu["CardCode"];

                    // An SU with no customer is accepted and claimed for cardCode below. One
                    // already assigned to a different customer is refused.
                    if (string.IsNullOrEmpty(suCustomer) == false &&
                        cardCode.Equals(suCustomer, StringComparison.InvariantCultureIgnoreCase) == false)
                    {
                        throw new Exception(Translator.Translate("SU already booked for another Customer"));
                    }

                    // All display and next-step flags are reset on every scan, so nothing from an
                    // earlier scan carries over.
                    shortSu["CardCode"] = cardCode;
                    shortSu["ShowVDASULabel"] = false;
                    shortSu["ShowVDAFields"] = true;
                    shortSu["ShowVDA"] = false;
                    shortSu["NextStepPackageNumber"] = false;
                    shortSu["NextStepBusinessPartner"] = false;

                    // Label verification is only for customers listed in the setting, and never in
                    // the SUCREATOR workflow.
                    if (deliverySUVerifySULabels && CardCodes_VDA.Contains(cardCode, StringComparer.InvariantCultureIgnoreCase) && objValue.WorkflowID.Equals("SUCREATOR", StringComparison.InvariantCultureIgnoreCase) == false)
                    {
                        shortSu["ShowVDASULabel"] = true;
                        shortSu["VDA1"] = "";
                        shortSu["VDA2"] = "";
                        vDA_mode = true;
                    }

                    // Beyond the card-code list, part-number verification needs one of three
                    // cases. SUCREATOR always qualifies. Other workflows qualify when the
                    // "WhenCardCodeEmpty" flag is on and the SU had no customer. Any workflow
                    // qualifies when the "OnDelivery" flag is on.
                    if (deliveryCustomerVerifyPartNumbers && CardCodes_Part.Contains(cardCode, StringComparer.InvariantCultureIgnoreCase) &&
                    (!(objValue.WorkflowID.Equals("SUCREATOR", StringComparison.InvariantCultureIgnoreCase) == false && (this.CustomConfiguration.ReadBoolValue("CommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty") == false || string.IsNullOrEmpty(suCustomer) == false)) || this.CustomConfiguration.ReadBoolValue("CommonVerifyBPPartNumberForFirstItemInSUOnDelivery")))
                    {
                        shortSu["ShowVDA"] = true;
                        shortSu["FirsItemCode"] = VDAController.FindFirstItemInSU(su);
                        shortSu["MnfCatalogNo1"] = "";
                        shortSu["MnfCatalogNo2"] = "";
                        vDA_mode = true;
                    }

                    // For an "AddExistSU" scan, these flags tell the client which verification
                    // step comes next.
                    if (scannerAdditionalInfo.Equals("AddExistSU", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // With both checks active, the package-number step comes first and the
                        // business-partner step is disabled.
                        if (shortSu["ShowVDASULabel"] && shortSu["ShowVDA"])
                        {
                            shortSu["NextStepBusinessPartner"] = false;
                            shortSu["NextStepPackageNumber"] = true;
                        }
                        else if ((bool)shortSu["ShowVDASULabel"])
                        {
                            shortSu["NextStepBusinessPartner"] = true;
                        }
                        else if ((bool)shortSu["ShowVDA"])
                        {
                            shortSu["NextStepPackageNumber"] = true;
                        }
                    }

                    // In VDA mode the SU is not added yet. The client receives the SUVda workflow
                    // bound to the short SU and must complete the verification first.
                    if (vDA_mode)
                    {
                        var path = Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(), @"SU\SUVda.xml");

                        Workflow workflow;
                        using (XmlReader reader = XmlReader.Create(path))
                        {
                            // Each call reads the workflow definition from disk again and
                            // deserializes it with serWorkflow.
                            workflow = (Workflow)serWorkflow.Deserialize(reader);
                        }

                        workflow.DataBinding.Object = shortSu;

                        var vResponse = new HttpResponseMessage(HttpStatusCode.OK);
                        vResponse.Content = new ObjectContent<Workflow>(workflow, new JsonMediaTypeFormatter());
                        return new AddSUReturnType()
                        {
                            Content = vResponse,
                            ContentType = 1
                        };
                    }
                }

                // suItem is built from the full SU; BI is whichever license plate gets attached to
                // the parent.
                LicensePlate suItem = new LicensePlate(su);
                LicensePlate BI;

                // Both records take the document's customer, not the customer read from the SU.
                suItem["CardCode"] = objValue["CardCode"];
                shortSu["CardCode"] = objValue["CardCode"];

                // By operator precedence, the short SU is used for DELIVERY or SUCREATOR on web or
                // wdaC clients, and for GOODSRECEIPTPO on any client. Location, type, SSCC and
                // weights are copied onto it from the full SU.
                if ((objValue.WorkflowID.EqualsICIC("DELIVERY") || objValue.WorkflowID.EqualsICIC("SUCREATOR")) && (client == ClientType.webClient || client == ClientType.wdaC) || objValue.WorkflowID.EqualsICIC("GOODSRECEIPTPO"))
                {
                    BI = shortSu;
                    BI["WhsCode"] = suItem["WhsCode"];
                    BI["BinAbs"] = suItem["BinAbs"];
                    BI["BinCode"] = suItem["BinCode"];
                    BI["Type"] = suItem["Type"];
                    BI["SSCC"] = suItem["SSCC"];
                    BI["NetWgt"] = suItem["NetWgt"];
                    BI["GrossWgt"] = suItem["GrossWgt"];
                    if (objValue.WorkflowID.EqualsICIC("GOODSRECEIPTPO")) BI.BusinessObject = suItem.BusinessObject;
                }
                else BI = suItem;
                // Lines without an OpenQuantity property get 0.0, so later quantity logic can read
                // it.
                BI.Childs[0].Properties.ForEach(k =>
                {
                    if (!k.Properties.Exists(z => z.Name.EqualsICIC("OpenQuantity"))) k["OpenQuantity"] = 0.0;
                });

                BI["ExistingSU"] = true;

                var useSalesUoMFromBaseDocument = this.CustomConfiguration.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");
                // When enabled, SU quantities are converted to the sales unit of measure of the
                // base document before the SU is attached.
                if (useSalesUoMFromBaseDocument) BusinessItemTools.RecalculateSUQtyForDifferentUoM(objValue, BI);

                BusinessItemTools.AddSUToParent(objValue, BI, true);

                // Normally the SU appears as a single "STU" line. Only in DELIVERY with the hide
                // setting on are the SU's individual items added instead.
                if (deliverySUHideScannedOnItemList == false || objValue.WorkflowID.EqualsICIC("DELIVERY") == false)
                {
                    // The line's item code defaults to the first contained item's code, or an
                    // empty string. It is replaced by the SSCC when the SU header has one.
                    dynamic itemCode = suItem.Childs[0].Properties.Count > 0 ? suItem.Childs[0].Properties.FirstOrDefault()["ItemCode"] : string.Empty;
                    if (suItem.Header.Exists(k => k.Name.EqualsICIC("SSCC"))) itemCode = suItem["SSCC"];
                    BusinessItemTools.AddLineToBusinessItem(objValue.Childs[0],
                        suItem["SUCode"], itemCode, suItem["WhsCode"], suItem["WhsCode"], objValue["CardCode"],
                        "0", "STU", "SU", -1, -1, 1, 0, 1, "", "1");

                    // Extra field values are reloaded for the document's lines after the SU line
                    // is added.
                    CylaLia.WebAPI.Tools.ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(Connection, objValue, null, "");
                }
                else
                {
                    suTools.AddSUItemsToDocument(su, objValue, "", -1, "");
                }

                // An SU type may match a packaging item already on the document in the same
                // warehouse; if so, that line's quantity is recalculated.
                string suType = su.GetValue<string>("Type", "");

                if (!string.IsNullOrEmpty(suType))
                {
                    var selectedType = objValue.Childs[0].Properties.Where(pp =>
                                        pp.GetValue<string>("ItemCode").EqualsICIC(suType) && pp.GetValue<string>("WhsCode").EqualsICIC(su.GetValue<string>("WhsCode", null))).ToList();

                    var type = selectedType.FirstOrDefault();

                    if (type != null)
                    {
                        var licensePlates = objValue.LicensePlates;
                        // For web or wdaC clients, or outside DELIVERY, the short license plates
                        // are expanded to full ones before quantities are computed.
                        if (client == ClientType.webClient || client == ClientType.wdaC || objValue.WorkflowID.Equals("DELIVERY") == false)
                            licensePlates = suTools.GetLicensePlateFromShortValue(Connection, licensePlates, true);
                        var helper = new HelperQty(objValue, type.Properties, Connection, suType, (int)type["WMSLineNum"], licensePlates);
                        helper.SetQuantityProperty();
                    }
                }

                // Each item contained in the SU gets its matching document line, same item code
                // and warehouse, updated below; items with no matching line are skipped.
                List<ItemIndex> fItemsInSU = new List<ItemIndex>();
                suTools.ListItemInSU(su, fItemsInSU);

                foreach (var itemCode in fItemsInSU)
                {
                    var selected = objValue.Childs[0].Properties.Where(pp => pp.GetValue<string>("ItemCode").EqualsICIC(itemCode.Itemcode) && pp.GetValue<string>("WhsCode").EqualsICIC(su.GetValue<string>("WhsCode", null))).ToList();
                    var item = selected.FirstOrDefault();

                    if (item != null)
                    {
                        var licensePlates = objValue.LicensePlates;
                        // Same expansion as for the type line, except GOODSRECEIPTPO always keeps
                        // the plates as they are.
                        if ((client == ClientType.webClient || client == ClientType.wdaC || !objValue.WorkflowID.Equals("DELIVERY")) && !objValue.WorkflowID.Equals("GOODSRECEIPTPO"))
                            licensePlates = suTools.GetLicensePlateFromShortValue(Connection, licensePlates, true);

                        // The line is tagged with the SUCode of the first license plate in the
                        // list.
                        item["SUCode"] = licensePlates.FirstOrDefault()["SUCode"];
                        CylaLia.WebAPI.Tools.ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(Connection, objValue, null, "");
                        TransactionWMS docType = (TransactionWMS)objValue["TransactionWMS"];
                        CylaLia.Base.Managers.ExtraFieldConfigReader.LoadExtraFieldsValueToLine(docType, objValue, item, Connection,
                        null, null, "");

                        var helper = new HelperQty(objValue, item.Properties, Connection, itemCode.Itemcode, (int)item["WMSLineNum"], licensePlates);
                        // Both the line quantity and the quantity held in SUs are recomputed from
                        // the current license plates.
                        helper.SetQuantityProperty();
                        helper.SetQuantityInSU();

                        int baseDocEntry = item.GetValue<int>("BaseDocEntry");
                        int baseDocLineNum = item.GetValue<int>("BaseDocLineNum");
                        // The over-order block applies only to goods issue lines that have a base
                        // document line and only when the setting is on.
                        if (baseDocEntry > 0 && baseDocLineNum > -1 && transaction == TransactionWMS.goodsIssue && this.CustomConfiguration.ReadBoolValue("DeliveryBlockIssueMoreThanOnOrder"))
                        {
                            // Example: Quantity 5 plus QtyInSU 3 gives 8. With Ordered at 6 the
                            // scan throws "Cannot pick more than 6".
                            double value = item.GetValue<double>("Quantity") + item.GetValue<int>("QtyInSU", 0);
                            double ordered = item.GetValue<double>("Ordered");
                            // Both sides are cast to decimal before the comparison.
                            if ((decimal)value > (decimal)ordered) throw new Exception(Translator.Translate(string.Format(Translator.Translate("Cannot pick more than {0}"), item.GetValue<double>("Ordered"))));
                        }
                    }
                }

                // Success returns the business item itself, so ContentType 0 tells the caller
                // Content is not an HTTP response.
                return new AddSUReturnType()
                {
                    Content = objValue,
                    ContentType = 0
                };
            }
        }
        #endregion

    }
}
