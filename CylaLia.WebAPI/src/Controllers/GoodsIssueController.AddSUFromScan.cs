/*
 * Handles a scanned storage unit (SU) for a goods-issue style document. It rejects an SU code
 * already on the document's license plates, loads the full and short SU, runs the SUScan
 * checkpoint and, for SUCREATOR, checks warehouse and bin. For scanned SUs of configured customers
 * it may return a verification workflow bound to the short SU and stop there. Otherwise it picks
 * the short or full SU according to workflow and client type, attaches it to the document, and
 * adds either one SU line or the SU's items. It then recomputes quantities on matching lines and
 * returns either an HTTP response or the updated document.
 */
using CylaLia.Base;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Managers;
using CylaLia.Base.SU;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.Workflows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;


using System.Web.Http.Description;
using System.Xml;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.CheckPointValidation.Configuration;
using Newtonsoft.Json;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsIssueController : BaseController
    {
        /// <summary>
        /// Adds SU to 412 from Handheld
        /// </summary>
        /// <param name="value">Data for document</param>
        /// <param name="lplCode">Type in SU code</param>
        /// <param name="manualSelection">Indicates if item was selected manually</param>
        /// <param name="cardCode">Business Partner code</param>
        /// <param name="scannerAdditionalInfo">Additional data from scanner</param>
        private AddSUReturnType AddSUFromScan(BusinessItem value, string lplCode, bool manualSelection, string cardCode, string scannerAdditionalInfo)
        {
            // The code match ignores case. A duplicate returns an error body with status 200
            // instead of throwing.
            if (value.LicensePlates.Count(s => s["SUCode"].Equals(lplCode, StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
				var message = CylaLia.WebAPI.Tools.ResponseTools.GetErrorResponse(this.Translator.GetTranslation("This SU already exists on the list")); message.StatusCode = HttpStatusCode.OK; return new AddSUReturnType() { Content = message, ContentType = AddSUReturnType.AddSUReturnEnum.ResponseType.HttpResponse };
			}

			SUManager SUM = new SUManager(this.Connection);
			SUTools suTools = new SUTools() { Connection = this.Connection };
			// The client type later decides whether the enriched short SU or the full SU copy is
			// added, and whether license plates are reloaded from short values.
			CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.ClientType type = Request.GetClientType();



			LicensePlate su = SUM.GetSU(lplCode);
			// The short SU is always loaded for the SU431 transaction, whatever transaction the
			// document uses.
			LicensePlate shortSu = SUM.GetShortSU(lplCode, TransactionWMS.SU431);
			TransactionWMS transactionWMS = (TransactionWMS)value["TransactionWMS"];
			// The checkpoint gets the full SU and runs before any workflow-specific check.
			CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, transactionWMS, CheckPointTypeEnum.SUScan, value, su, null, value.UserFields);
			if (value.WorkflowID.Equals("SUCREATOR", StringComparison.InvariantCultureIgnoreCase))
			{

				// An empty WhsCode skips the warehouse comparison, but BinEnabled is still called
				// with that empty code.
				string whsCode = value["WhsCode"];
				if (!string.IsNullOrEmpty(whsCode))
				{
					if (whsCode != (string)su["WhsCode"])
						throw new Exception(Translator.Translate($"SU is on other warehouse than '{whsCode}' "));
				}

				// The bin must match only when the warehouse uses bin locations.
				if (WarehouseExtensions.BinEnabled(Connection, whsCode))
				{
					if (value["BinAbs"] != su["BinAbs"])
						throw new Exception(Translator.Translate($"SU is on other bin location"));
				}


			}


			// Creates the first child when there is none, because later steps index Childs[0]
			// without checking.
			if (value.Childs.Count == 0)
				value.Childs.Add(new SubBusinessItem());

			// Used at the branch below that chooses between adding one SU line and adding the SU's
			// items directly.
			bool subSummarized = CustomConfiguration.ReadBoolValue("DeliverySUHideScannedOnItemList");
			var suValidation = CustomConfiguration.ReadEnumValue<DeliverySUValidation>("DeliverySUValidationRule");
			suTools.ValidateSuForDelivery(su, value, suValidation);
			// Verification screens are only prepared for scanned SUs, not for manually selected
			// ones.
			if (!manualSelection)
			{
				bool showAsMuchScreensAsPossible = false;

				bool commonSUVerifySULabels = CustomConfiguration.ReadBoolValue("CommonSUVerifySULabels");
				string suVerifyCardCode = CustomConfiguration.ReadValue("CommonSUVerifySuLabelsCardCodes");
				// Splits on semicolons and drops empty entries, so "C1;;C2" gives {C1, C2}.
				string[] suVerifyCardCodes = suVerifyCardCode.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

				var commonCustomerVerifyPartNumbers = CustomConfiguration.ReadBoolValue("CommonCustomerVerifyPartNumbers");
				var commonVerifyPartNumbersCardCode = CustomConfiguration.ReadValue("CommonVerifyPartNumbersCardCodes");
				string[] commonVerifyPartNumbersCardCodes = commonVerifyPartNumbersCardCode.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
				string suBpCode = shortSu["CardCode"];
				// An SU with no customer accepts any card code. One already tied to a different
				// customer (case ignored) is rejected.
				if (!String.IsNullOrEmpty(suBpCode))
				{
					if (!cardCode.Equals(suBpCode, StringComparison.InvariantCultureIgnoreCase))
						throw new Exception(Translator.Translate($"SU already booked for another Customer"));
				}
				// Screen flags are reset to defaults first. The conditions below then switch them
				// on.
				shortSu["CardCode"] = cardCode;
				shortSu["ShowVDASULabel"] = false;
				shortSu["ShowVDAFields"] = true;
				shortSu["ShowVDA"] = false;
				shortSu["NextStepPackageNumber"] = false;
				shortSu["NextStepBusinessPartner"] = false;

				// SU label verification applies only to listed customers and never in SUCREATOR.
				if (commonSUVerifySULabels && suVerifyCardCodes.Contains(cardCode, StringComparer.InvariantCultureIgnoreCase) &&
							 !value.WorkflowID.Equals("SUCREATOR", StringComparison.InvariantCultureIgnoreCase))
				{

					// SET Verifiaction Window
					shortSu["ShowVDASULabel"] = true;
					shortSu["VDA1"] = "";
					shortSu["VDA2"] = "";
					showAsMuchScreensAsPossible = true;
				}
				// After negation this reads: part number verification for a listed customer when
				// the workflow is SUCREATOR, or when the "WhenCardCodeEmpty" flag is on and the SU
				// had no customer, or whenever the "OnDelivery" flag is on.
				if (commonCustomerVerifyPartNumbers &&
							 commonVerifyPartNumbersCardCodes.Contains(cardCode, StringComparer.InvariantCultureIgnoreCase)
							 &&
							 (
								!(!value.WorkflowID.Equals("SUCREATOR", StringComparison.InvariantCultureIgnoreCase)
								&& (!CustomConfiguration.ReadBoolValue("CommonVerifyBPPartNumberForFirstItemInSUWhenCardCodeEmpty") || !String.IsNullOrEmpty(suBpCode)))
								||
								CustomConfiguration.ReadBoolValue("CommonVerifyBPPartNumberForFirstItemInSUOnDelivery")
							 )
						  )
				{
					shortSu["ShowVDA"] = true;
					shortSu["FirsItemCode"] = VDAController.FindFirstItemInSU(su);
					shortSu["MnfCatalogNo1"] = "";
					shortSu["MnfCatalogNo2"] = "";
					showAsMuchScreensAsPossible = true;
				}
				// Chooses the next step after an existing SU is added. With both screens it goes
				// to the package number step. With only the label screen it goes to the business
				// partner step. With only part numbers it goes to the package number step.
				if (scannerAdditionalInfo.Equals("AddExistSU", StringComparison.InvariantCultureIgnoreCase))
				{
					if (shortSu["ShowVDASULabel"] && shortSu["ShowVDA"])
					{
						shortSu["NextStepBusinessPartner"] = false;
						shortSu["NextStepPackageNumber"] = true;
					}
					else
					{
						if (shortSu["ShowVDASULabel"])
							shortSu["NextStepBusinessPartner"] = true;
						else if (shortSu["ShowVDA"])
							shortSu["NextStepPackageNumber"] = true;
					}
				}
				if (showAsMuchScreensAsPossible)
				{
					string wfSerializationFile = System.IO.Path.Combine(FileTools.GetWorkflowFolder(), $"SU\\SUVda.xml");
					Workflow wf;
					using (XmlReader reader = XmlReader.Create(wfSerializationFile))
					{
						wf = (Workflow)serWorkflow.Deserialize(reader);
					}

					wf.DataBinding.Object = shortSu;
					var response = new HttpResponseMessage(HttpStatusCode.OK);
					response.Content = new ObjectContent<Workflow>(wf, new JsonMediaTypeFormatter());
					return new AddSUReturnType()
					{
						Content = response,
						ContentType = AddSUReturnType.AddSUReturnEnum.ResponseType.HttpResponse,
					};
				}
			}
			LicensePlate itemInSU;
			LicensePlate suHeaderObject;
			// Copy of the full SU carrying the document's card code. The short SU gets the same
			// card code, overriding the one set above.
			suHeaderObject = new LicensePlate(su);
			suHeaderObject["CardCode"] = value["CardCode"];
			shortSu["CardCode"] = value["CardCode"];
			// GOODSRECEIPTPO always adds the short SU, enriched with location and type fields from
			// the full SU. DELIVERY and SUCREATOR do the same only for Web or VCL clients. Every
			// other case adds the full SU copy.
			if (value.WorkflowID.EqualsICIC("GOODSRECEIPTPO") ||
			  ((value.WorkflowID.EqualsICIC("DELIVERY") || value.WorkflowID.EqualsICIC("SUCREATOR")) &&
				(type == CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.ClientType.Web || type == CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.ClientType.VCL))
			   )
			{
				shortSu["WhsCode"] = suHeaderObject["WhsCode"];
				shortSu["BinAbs"] = suHeaderObject["BinAbs"];
				shortSu["BinCode"] = suHeaderObject["BinCode"];
				shortSu["Type"] = suHeaderObject["Type"];
				shortSu["SSCC"] = suHeaderObject["SSCC"];
				itemInSU = shortSu;
			}
			else
			{
				itemInSU = suHeaderObject;
			}
			// Defaults are written only when ShowUDF is absent, so existing UDF and weight values
			// stay untouched.
			if (!itemInSU.Header.Exists(k => k.Name.EqualsICIC("ShowUDF")))
			{
				itemInSU["ShowUDF"] = false;
				itemInSU["NetWgt"] = 0f;
				itemInSU["GrossWgt"] = 0f;
			}

			// Every item line in the SU's first child gets OpenQuantity 0 if it lacks that
			// property. The SU must therefore have at least one child.
			itemInSU.Childs[0].Properties.ForEach(k => { if (!k.Properties.Exists(z => z.Name.EqualsICIC("OpenQuantity"))) k["OpenQuantity"] = 0D; });
			itemInSU["ExistingSU"] = true;

			bool recalculateSUQtyForDifferentUoM = CustomConfiguration.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");




			// Converts SU quantities into the base document's sales unit of measure before the SU
			// is attached.
			if (recalculateSUQtyForDifferentUoM)
				BusinessItemTools.RecalculateSUQtyForDifferentUoM(value, itemInSU);

			BusinessItemTools.AddSUToParent(value, itemInSU, true);
			var fifoPrioritization = CustomConfiguration.ReadBoolValue("DeliveryLocalMaterialFifoPrioritization");
			var delayBinAbsLoad = CustomConfiguration.ReadBoolValue("DeliveryDelayBinAbsLoad");
			var callDeliveryStatAgent = CustomConfiguration.ReadBoolValue("DeliveryCallDocumentDeliveryStatAgentDuringSUScan");
			// Only a DELIVERY document with the hide-scanned setting skips the single SU line and
			// puts the SU's items straight into the document.
			if (!subSummarized || !value.WorkflowID.EqualsICIC("DELIVERY"))
			{
            // Reservation level stays Default unless the setting exists and parses.
            var reservationLevel = DeliverySUMaterialReservationLevel.Default;
            var res = CustomConfiguration.ReadEnumValueIfExists<DeliverySUMaterialReservationLevel>("DeliverySUMaterialReservationLevel", out var deliverySUMaterialReservationLevel);
            if (res)
            {
                reservationLevel = deliverySUMaterialReservationLevel;
            }

            // The line's code is the first item's ItemCode when the SU holds items, otherwise its
            // SSCC. It is added as quantity "1" of unit "STU", type "SU", with the SU warehouse
            // passed as both warehouse arguments.
            BusinessItemTools.AddLineToBusinessItem(value.Childs[0], (string)itemInSU["SUCode"], itemInSU.Childs[0].Properties.Count > 0 ? itemInSU.Childs[0].Properties.FirstOrDefault()["ItemCode"] : itemInSU["SSCC"], itemInSU["WhsCode"], 
                   itemInSU["WhsCode"], value["CardCode"], "1", "STU", "SU", QtyWithoutReservationOrAssigned: fifoPrioritization, averageFunds: 2, BinAbs: 0, WITChild: true, highlighted: false, reservationLevel: reservationLevel, 
                   delayBinAbsLoad: delayBinAbsLoad, headerBinAbs: true, callDocumentDeliveryStatAgentDuringSUScan: callDeliveryStatAgent);
            CylaLia.WebAPI.Tools.ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(this.Connection, value);
			}
			else
			{
				suTools.AddSUItemsToDocument(su, value);
			}
			// A non-empty SU Type is treated as an item code. A document line with that ItemCode
			// in the SU's warehouse is a master line whose quantities are recomputed.
			string suType = su.GetValue<string>("Type");
			if (!string.IsNullOrEmpty(suType))
			{
				var masterLineFound = value.Childs[0].Properties.Where(pp =>
						pp.GetValue<string>("ItemCode").EqualsICIC(suType) &&
						pp.GetValue<string>("WhsCode").EqualsICIC(su.GetValue<string>("WhsCode"))
				).ToList();
				SubBusinessItemContainer itemMaster = masterLineFound.FirstOrDefault();

				if (itemMaster != null)
				{
					List<LicensePlate> licenseForItemMaster = value.LicensePlates;
					// Web or VCL clients and non-DELIVERY workflows reload plates from their short
					// values, except GOODSRECEIPTPO. A handheld DELIVERY uses the list as it is.
					bool loadFromShortValue = type == CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.ClientType.Web
						|| type == CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.ClientType.VCL
						|| !value.WorkflowID.Equals("DELIVERY");
					if (loadFromShortValue && !value.WorkflowID.Equals("GOODSRECEIPTPO"))
					{
						licenseForItemMaster = suTools.GetLicensePlateFromShortValue(this.Connection, licenseForItemMaster);
					}

                    var reservationLevel = DeliverySUMaterialReservationLevel.Default;
                    var res = CustomConfiguration.ReadEnumValueIfExists<DeliverySUMaterialReservationLevel>("DeliverySUMaterialReservationLevel", out var deliverySUMaterialReservationLevel);
                    if (res)
                    {
                        reservationLevel = deliverySUMaterialReservationLevel;
                    }

                    new HelperQty(value, itemMaster.Properties, this.Connection, suType, (int)itemMaster["WMSLineNum"], licenseForItemMaster, reservationLevel: reservationLevel).SetQuantityProperty();
				}
			}


			// Collects the items held in the SU. For each one, the first document line with the
			// same ItemCode in the SU's warehouse is updated.
			List<ItemIndex> items = new List<ItemIndex>();
			suTools.ListItemInSU(su, items);
			foreach (ItemIndex itemCode in items)
			{
				var foundLines = value.Childs[0].Properties.Where(pp =>
						pp.GetValue<string>("ItemCode").EqualsICIC(itemCode.Itemcode) &&
						pp.GetValue<string>("WhsCode").EqualsICIC(su.GetValue<string>("WhsCode"))
				).ToList();
				var itemFound = foundLines.FirstOrDefault();
				if (itemFound != null)
				{
					var suLicensePlate = value.LicensePlates;
					bool loadFromShortValue = type == CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.ClientType.Web
						|| type == CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.ClientType.VCL
						|| !value.WorkflowID.Equals("DELIVERY");

					if (loadFromShortValue && !value.WorkflowID.Equals("GOODSRECEIPTPO"))
					{
						suLicensePlate = suTools.GetLicensePlateFromShortValue(this.Connection, suLicensePlate);
					}

					// The line takes the SUCode of the first plate in the (possibly reloaded)
					// list.
					itemFound["SUCode"] = ((BusinessItem)suLicensePlate.FirstOrDefault())["SUCode"];
					CylaLia.WebAPI.Tools.ControllerTools.Delivery.Manager.LoadLineExtraFieldValue(this.Connection, value);
					ExtraFieldConfigReader.LoadExtraFieldsValueToLine((TransactionWMS)value["TransactionWMS"], value, itemFound, Connection);


					// Here the fallback is DoNotReserve, unlike the Default used for the SU line
					// and the master line.
					var reservationLevel = DeliverySUMaterialReservationLevel.DoNotReserve;
					var res = CustomConfiguration.ReadEnumValueIfExists<DeliverySUMaterialReservationLevel>("DeliverySUMaterialReservationLevel", out var deliverySUMaterialReservationLevel);
					if (res)
					{
						reservationLevel = deliverySUMaterialReservationLevel;
					}


					// Quantities are set first, then the SU quantity, with the optional delayed
					// bin loading.
					new HelperQty(value, itemFound.Properties, Connection, itemCode.Itemcode, (int)itemFound["WMSLineNum"], suLicensePlate, delayBinAbsLoad: delayBinAbsLoad, reservationLevel: reservationLevel).SetQuantityProperty().SetQuantityInSU();
					int baseDocEntry = itemFound.GetValue<int>("BaseDocEntry");
					int baseDocLineNum = itemFound.GetValue<int>("BaseDocLineNum");
					// The over-pick check applies only to lines with a base document entry and
					// line, under SU431, with the blocking setting on. For example, Quantity 5
					// plus QtyInSU 4 against Ordered 8 gives 9 > 8 and throws. A missing QtyInSU
					// counts as 0.
					if (baseDocEntry > 0 && baseDocLineNum > -1 && transactionWMS == TransactionWMS.SU431)
					{
						if (CustomConfiguration.ReadBoolValue("DeliveryBlockIssueMoreThanOnOrder"))
						{
							double scanQty = itemFound.GetValue<double>("Quantity") + itemFound.GetValue<int>("QtyInSU", 0);
							double stock = itemFound.GetValue<double>("Ordered");
							if ((decimal)scanQty > (decimal)stock)
							{
								throw new Exception(Translator.Translate(string.Format(Translator.Translate("Cannot pick more than {0}"), itemFound.GetValue<double>("Ordered"))));
							}
						}

					}
				}
			}




			// Returns the updated document so the caller can use it as the SU document result.
			return new AddSUReturnType()
			{
				Content = value,
				ContentType = AddSUReturnType.AddSUReturnEnum.ResponseType.SUDocument,
			};

		}
	}
}
