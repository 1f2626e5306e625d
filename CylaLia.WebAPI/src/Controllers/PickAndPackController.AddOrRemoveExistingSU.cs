/*
 * Adds a storage unit that already exists to a pick list, changes what was picked from it, or
 * takes it off again, and also answers a warehouse selection request for an item. For an add or
 * change, the selected quantities on the unit's item lines become pick-and-pack deltas bound to
 * pick list lines. When the unit is already on the document, its earlier recorded actions are
 * reversed and netted against the new selection, so only differences are pushed. For a removal,
 * earlier actions are reversed and the unit is taken off the document and out of the database. The
 * push result is written back onto the parent document, which is then sorted and returned as JSON.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.CustomConfig;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using static CylaLia.WebAPI.Tools.ControllerTools;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Services.PickAndPack;
using CylaLia.WMS.API.Services.SU;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WMS.API.Services.SUAction.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
	public partial class PickAndPackController : CylaLia.Base.BaseController
	{

		/// <summary>
		/// Works on the transaction's parent document in place and returns it in the response. Only
		/// the first license plate of the transaction is processed. Returns a 500 text response
		/// when nothing is selected for an add, and an error response when the push service rejects
		/// the deltas; other exceptions propagate wrapped.
		/// </summary>
		internal static HttpResponseMessage HandleAdOrRemoveExistingSU(ISUTransaction transaction, WMSConnection conn, Translator translator, ICustomConfigReaderDB customConfigReader)
		{
			var ret = new HttpResponseMessage(HttpStatusCode.OK);
			var parent = transaction.ParentTransactionBI;

			var suToAdd = transaction.LicensePlates.FirstOrDefault();
			// Non-null when a unit with the same SUCode is already on the parent, compared
			// case-insensitively; this selects the netting path below.
			var lpBI = parent.LicensePlates.FirstOrDefault(x => x.GetValue<string>("SUCode").EqualsIC(suToAdd.GetValue<string>("SUCode")));
			// The flag is read only when the header declares it, so documents without that field
			// count as false.
			var allowPickListWithEmptyBinLocations = parent.Header.Exists(k => k.Name.EqualsICIC("AllowPickListWithEmptyBinLocations")) && parent["AllowPickListWithEmptyBinLocations"];



			var binEnabled = suToAdd["BinAbs"] > 0;
			int suBinAbs = suToAdd.GetValue<int>("BinAbs", 0);
			// A negative bin entry is stored as 0 in the deltas built for the selection.
			if (suBinAbs < 0) suBinAbs = 0;
			string suWhsCode = suToAdd.GetValue<string>("WhsCode");
			var suWhsBinEnabled = conn.BinEnabled(suWhsCode);

			string cardCode = suToAdd.GetValue<string>("CardCode");
			int wmsLineNumForSingleItem = -1;
			bool suListForSingleItems = suToAdd.GetValue<bool>("SuListForSingleItem");
			// Only units listed for a single item carry the parent's WMS line number into their
			// deltas; otherwise it stays -1.
			if (suListForSingleItems) wmsLineNumForSingleItem = parent.GetValue<int>("WMSLineNum");
			int pkl2LineNum = -1;

			var selectedQty = DocumentsTools.LicencePlateCountSelected(suToAdd);

			// A removal needs no selection, since it reverses what was recorded before.
			if (selectedQty == 0 && !transaction.IsDelete)
			{
				ret = new HttpResponseMessage(HttpStatusCode.InternalServerError);
				ret.Content = new StringContent("Must select at least one item");
				return ret;
			}

			var salesUomFromBaseDocConfigValue = customConfigReader.ReadBoolValue("DeliveryUseSalesUoMFromBaseDocument");
			string rootSU;
			rootSU = suToAdd["SUCode"];
			IStorageUnitActionTypeService storageUnitActionTypeService = StorageUnitActionServiceFactory.GetStorageUnitActionTypeService(conn);
			IActivityValidator<PickAndPackDelta> validator = new NewSUPickAndPackDeltaValidator();
			var pickAndPackActivityPushService = new PickAndPackActivityPushService(validator, storageUnitActionTypeService);

			ICodeGenerator irCodeGenerator = IRManager.GetIRCodegenerator();
			var documentsTools = new DocumentsTools();

			var pickAndPackDeltaCollection = new List<PickAndPackDelta>();
			List<PickAndPackDelta> newPapDeltaCollection = new List<PickAndPackDelta>();
			List<StorageUnitAction> suActionForRemove = new List<StorageUnitAction>();
			// Distinct pick list entries of the non-SU lines in the first child collection; lines
			// with no ItemType count as item lines. The query is deferred, so it is evaluated
			// again on each enumeration below.
			var pickAbsEntryList = parent.Childs[0].Properties.Where(k => !k.Properties.Exists(z => z.Name.EqualsICIC("ItemType")) || !k.GetValue<string>("ItemType").EqualsICIC("SU")).Select(w => w.GetValue<int>("PickAbsEntry")).Distinct();
			List<PickLineInfo> distinctPickListLinesInfo = new List<PickLineInfo>();
			BinEnabledCached binEnabledCached = new BinEnabledCached();
			if (transaction.IsDelete == false)
			{
				// Runs for each license plate reached by the iteration: it caches bin enablement
				// for the plate, hands its items to the line and sub-line callbacks through
				// IterateActionOverItems, and records the returned pick lines with a positive
				// entry for the unassigned-line update at the end.
				bool DoForLicencePlate(LicensePlate licensePlate)
				{
					binEnabledCached.SaveBinEnabled(licensePlate);
					var documentLinesInfo = documentsTools.IterateActionOverItems(licensePlate, licensePlate.Childs.ToList(), AllocationForSUProcessForLine, AllocationForSUProcessForSubLine).ToList();
					distinctPickListLinesInfo.AddRange(documentLinesInfo.Where(x=>x.PickAbsEntry >0).Select(x => new PickLineInfo() { PickAbsEntry = x.PickAbsEntry, PickLineNum = x.PickLineNum }));
					return true;

					void AllocationForSUProcessForSubLine(LicensePlate paramLP, SubBusinessItemContainer paramSBI)
					{
						if (paramSBI.GetValue<float>("SelectedQty") == 0.0) return;
					}

					void AllocationForSUProcessForLine(LicensePlate paramLP, SubBusinessItemContainer paramSBI)
					{
						// Items with nothing selected add no delta and keep their pick line fields
						// unchanged.
						if (paramSBI.GetValue<float>("SelectedQty") == 0.0)
							return;
						// The selected quantity is picked on the document's line of that item, one with quantity still open first.
						var itemLines = parent.Childs[0].Properties.Where(k => !k.GetValue<string>("ItemType", string.Empty).EqualsICIC("SU") && k.GetValue<string>("ItemCode").EqualsICIC(paramSBI.GetValue<string>("ItemCode"))).ToList();
						var pickLine = itemLines.FirstOrDefault(k => k.GetValue<double>("OpenQuantity", 0) > 0) ?? itemLines.FirstOrDefault();
						// With no matching item line on the document, the item is skipped and
						// yields no delta.
						if (pickLine == null) return;
						// A missing or non-positive conversion factor falls back to 1, which also
						// keeps the division below finite.
						double numPerMsr = pickLine.GetValue<double>("NumPerMsr", 1) > 0 ? pickLine.GetValue<double>("NumPerMsr", 1) : 1;
						string manageType = conn.GetManageType(pickLine.GetValue<string>("ItemCode"));
						string distNumber = paramSBI.GetValue<string>("DistNumber", string.Empty);
						paramSBI["PickAbsEntry"] = pickLine.GetValue<int>("PickAbsEntry");
						paramSBI["PickLineNum"] = pickLine.GetValue<int>("PickLineNum");
						// The delta holds the quantity twice: in base units as selected, and in
						// document units divided by NumPerMsr. For example, 12 selected with
						// NumPerMsr 6 gives DeltaQuantityBaseUnit 12 and DeltaQuantity 2. The
						// distribution number goes to BatchNumber for manage type B or to
						// SerialNumber for S, and is empty otherwise.
						pickAndPackDeltaCollection.Add(new PickAndPackDelta
						{
							PickAndPackEntry = pickLine.GetValue<int>("PickAbsEntry"), PickAndPackLineNum = pickLine.GetValue<int>("PickLineNum"),
							BaseDocEntry = pickLine.GetValue<int>("BaseDocEntry"), BaseDocLineNum = pickLine.GetValue<int>("BaseDocLineNum"), BaseDocumentType = pickLine.GetValue<int>("BaseDocumentType"),
							ItemCode = pickLine.GetValue<string>("ItemCode"), MngMethod = manageType, UoMCode = pickLine.GetValue<string>("UoM", null), NumPerMsr = numPerMsr,
							BatchNumber = manageType == "B" ? distNumber : string.Empty, SerialNumber = manageType == "S" ? distNumber : string.Empty,
							DeltaQuantityBaseUnit = paramSBI.GetValue<double>("SelectedQty"), DeltaQuantity = paramSBI.GetValue<double>("SelectedQty") / numPerMsr,
							BinAbs = suBinAbs, WhsCode = suWhsCode, SUCode = paramLP.GetValue<string>("SUCode"), RootSU = rootSU, ActionType = SuActionType.PickFromExistingSU,
							Pkl2LinNum = pkl2LineNum, WMSLineNum = wmsLineNumForSingleItem, UseSalesUoMFromBaseDocument = salesUomFromBaseDocConfigValue
						});
					}
				}

				// Wraps the unit in an empty root item so the license plate iteration can start
				// from a root.
				BusinessItem virtualRootBi = new BusinessItem();
				virtualRootBi.LicensePlates.Add(suToAdd);
				string errorMsg = string.Empty;

				var licencePlates = DocumentsTools.IterateActionOverItemsLicencePlates(virtualRootBi, null,
					(LicensePlate kk) => kk.Childs.Any(z => z.Properties.Any(p => p.Properties.Exists(pr => pr.Name.EqualsICIC("SelectedQty")) && !(p.GetValue<float>("SelectedQty") == 0.0)))).ToList();

				// ToList forces the iteration, so DoForLicencePlate runs for the plates at this
				// point.
				DocumentsTools.IterateActionOverItemsLicencePlates(virtualRootBi, null, DoForLicencePlate).ToList();

				if (!string.IsNullOrEmpty(errorMsg))
				{
					ret = ResponseTools.GetErrorResponse(errorMsg);
					return ret;
				}

				// A unit not yet on the document has no earlier actions, so the new deltas are
				// pushed unchanged.
				if (lpBI == null)
					newPapDeltaCollection = pickAndPackDeltaCollection;
				else
				{
					foreach (int actionTransactionNum in pickAbsEntryList)
					{
						List<PickAndPackDelta> paPDeltaFromSAList = new List<PickAndPackDelta>();
						// Earlier actions of the unit for this pick list entry, grouped, are
						// negated into deltas that undo them.
						IEnumerable<StorageUnitAction> newSUAction = storageUnitActionTypeService.GetByTransactionGroupped(rootSU, actionTransactionNum, conn);
						foreach (var saItem in newSUAction)
						{
							var papDeltaFromSA = PickAndPackDelta.GeneratePickAndPackDeltaFromSUAction(saItem, parent, conn, salesUomFromBaseDocConfigValue);
							papDeltaFromSA.DeltaQuantityBaseUnit = papDeltaFromSA.DeltaQuantityBaseUnit * (-1);
							papDeltaFromSA.DeltaQuantity = papDeltaFromSA.DeltaQuantity * (-1);
							paPDeltaFromSAList.Add(papDeltaFromSA);
						}
						// New deltas for this entry are merged in. Deltas whose entry is not in
						// the list are merged only on the first entry, so they are not pushed
						// twice.
						foreach (PickAndPackDelta newItem in pickAndPackDeltaCollection.Where(d => d.PickAndPackEntry == actionTransactionNum
							|| (actionTransactionNum == pickAbsEntryList.First() && !pickAbsEntryList.Any(e => e == d.PickAndPackEntry))))
						{
							// A match on item, batch, serial, SU, base document line, pick line
							// and action type means the same stock was picked before. Adding the
							// new quantity to the negated one leaves the net change; for example,
							// 5 picked before and 8 selected now gives -5 + 8 = 3.
							PickAndPackDelta sameItemInStockAction = paPDeltaFromSAList.FirstOrDefault(x =>
								x.ItemCode.EqualsICIC(newItem.ItemCode)
								&& x.BatchNumber.EqualsICIC(newItem.BatchNumber)
								&& x.SerialNumber.EqualsICIC(newItem.SerialNumber)
								&& x.SUCode.EqualsICIC(newItem.SUCode)
								&& x.BaseDocEntry == newItem.BaseDocEntry
								&& x.BaseDocLineNum == newItem.BaseDocLineNum
								&& x.BaseDocumentType == newItem.BaseDocumentType
								&& x.PickAndPackEntry == newItem.PickAndPackEntry
								&& x.PickAndPackLineNum == newItem.PickAndPackLineNum
								&& x.ActionType == newItem.ActionType);
							if (sameItemInStockAction != null)
							{
								sameItemInStockAction.DeltaQuantity += newItem.DeltaQuantity;
								sameItemInStockAction.DeltaQuantityBaseUnit += newItem.DeltaQuantityBaseUnit;
							}
							else
							{
								paPDeltaFromSAList.Add(newItem);
							}
						}
						// Zero nets mean no change and are dropped; unmatched earlier actions stay
						// as full reversals.
						newPapDeltaCollection.AddRange(paPDeltaFromSAList.Where(x => x.DeltaQuantity != 0));
					}
				}
			}
			else
			{
				// Removal reverses every grouped earlier action for each pick list entry, while
				// the ungrouped actions are kept so they can be deleted afterwards.
				foreach (int actionTransactionNum in pickAbsEntryList)
				{
					IEnumerable<StorageUnitAction> newSUActionQty = storageUnitActionTypeService.GetByTransactionGroupped(rootSU, actionTransactionNum, conn);
					IEnumerable<StorageUnitAction> newSUActionAll = storageUnitActionTypeService.GetByTransactionAll(rootSU, actionTransactionNum, conn);
					suActionForRemove.AddRange(newSUActionAll);
					foreach (var saItem in newSUActionQty)
					{
						var papDeltaFromSA = PickAndPackDelta.GeneratePickAndPackDeltaFromSUAction(saItem, parent, conn, salesUomFromBaseDocConfigValue);
						papDeltaFromSA.DeltaQuantityBaseUnit = papDeltaFromSA.DeltaQuantityBaseUnit * (-1);
						papDeltaFromSA.DeltaQuantity = papDeltaFromSA.DeltaQuantity * (-1);
						newPapDeltaCollection.Add(papDeltaFromSA);
					}
				}
			}

			List<StorageUnitAction> storageUnitActionCreatedListOut = new List<StorageUnitAction>();
			try
			{
				// Resolves the row code of the root unit, doubling single quotes in the code
				// before it goes into the SQL text.
				var existingSU = conn.ExecuteScalar<string>($"SELECT \"Code\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = N'{rootSU?.Replace("'", "''")}'");
				var options = new PickFromExistingSUOptions()
				{
					Translator = translator,
					IRGCodeGenerator = irCodeGenerator,
					Code = existingSU,
					DocumentsTools = documentsTools,
					AllowPickListWithEmptyBinLocation = allowPickListWithEmptyBinLocations,

				};
				// A failed validation returns its message before the document is updated below.
				var validationResult = pickAndPackActivityPushService.PushBulkForExistingSU(newPapDeltaCollection, conn, options);
				if (!validationResult.Success)
				{
					ret = ResponseTools.GetErrorResponse(validationResult.ErrorMessage);
					return ret;
				}

				foreach (var item in validationResult.Item)
				{
					storageUnitActionCreatedListOut.AddRange(item.StorageUnitActions);
					// For a removal, actions created by the push are also queued for deletion
					// along with the earlier ones.
					if (transaction.IsDelete) suActionForRemove.AddRange(item.StorageUnitActions);

				}


			}
			catch (Exception ex)
			{
				throw new Exception(ex.Message, ex);
			}

			// Actions from the push are added to the parent as issue transactions in both the add
			// path and the removal path.
			SUActionControllerTools.AddSUActionToBusinessObject(conn, TransactionWMS.tw_Issue, storageUnitActionCreatedListOut, parent, false);
			if (transaction.IsDelete)
			{
				// Each distinct SU code among the queued actions is taken off the document, and
				// the queued actions are deleted from the database.
				var sUToRemove = suActionForRemove.Select(x => x.SUCode).Distinct();
				SUActionControllerTools.RemoveExistingSUFromDocument(parent, sUToRemove, rootSU);
				var sus = suActionForRemove;
				SUPickAndPackTools.RemoveExistingSUFromDatabase(conn, sus, storageUnitActionTypeService);
			}

			// Only the add path fills this list, so no lines are passed here on a removal.
			foreach (var lineInfo in distinctPickListLinesInfo)
			{
				PickAndPackUnassignedManager.AddOrRemoveUnasignedLineForDocument(parent, lineInfo.PickAbsEntry, lineInfo.PickLineNum);
			}
			SortItems(parent);
			// Serializes the parent document as JSON with status 200.
			ret.Content = new ObjectContent<BusinessItem>(transaction.ParentTransactionBI, new JsonMediaTypeFormatter());
			return ret;

		}

		/// Orders the pick list lines as after each pick: item lines before SU lines, open before completed, then by first location.
		private static void SortItems(BusinessItem bi)
		{
			// A document without child collections has nothing to sort.
			if (bi.Childs.Count == 0) return;
			// Because false sorts before true, item lines come before SU lines. Completed is
			// compared as text, with missing values taken as "0", and OrderBy keeps the earlier
			// order among equal keys.
			var ordered = bi.Childs[0].Properties.OrderBy(k => k.Properties.Exists(w => w.Name.EqualsICIC("ItemType")) && k.GetValue<string>("ItemType").EqualsICIC("SU"))
				.ThenBy(k => k.GetValue<string>("Completed", "0")).ThenBy(k => k.GetValue<string>("FirstLocation", string.Empty)).ToList();
			// The sorted list is put back into the same collection, so holders of that collection
			// see the new order.
			bi.Childs[0].Properties.Clear();
			bi.Childs[0].Properties.AddRange(ordered);
		}



		/// <summary>
		/// Builds a warehouse selection workflow for one item from the posted item. The warehouse
		/// becomes both the source and the selected warehouse, the document entry is set to -1, and
		/// batch, unit of measure and barcode are copied only when present.
		/// </summary>
		[HttpPut, Route("api/pickandpack/selectwhs")]
		public HttpResponseMessage selectwhs(BusinessItem bi, string selectedOption = "", string defaultItemCode = "", string creatorType = "")
		{

			var ret = new HttpResponseMessage();

			var bofilePath = Path.Combine(FileTools.GetBusinessObjectsFolder(), "BOStockCounting.xml");
			var workFlowPath = Path.Combine(FileTools.GetWorkflowFolder(), "Common/SelectWhs.xml");
			Dictionary<string, object> headerDic = new Dictionary<string, object>();

			BusinessObject bo = GetBusinessObject(bofilePath, headerDic, "additem");
			BusinessItem responseBI = new BusinessItem(bo);
			string whs = responseBI["FromWhsCode"] = bi["WhsCode"];
			string item = responseBI["ItemCode"] = bi["ItemCode"];
			responseBI["DocEntry"] = -1;
			responseBI["ItemCode"] = item;
			responseBI["DistNumber"] = "";
			responseBI["TransactionWMS"] = bi["TransactionWMS"];
			// Only batch-managed items (manage type B) copy DistNumber, and only when the header
			// has it; otherwise it stays empty.
			if (Connection.GetManageType(item).Equals("B", StringComparison.InvariantCultureIgnoreCase))

				if (bi.Header.Exists(prp => prp.Name.Equals("DistNumber")))
					responseBI["DistNumber"] = bi["DistNumber"];

			responseBI["ShowWarehouses"] = true;
			// Header names are compared case-sensitively here.
			if (bi.Header.Exists(prp => prp.Name.Equals("UoM")))
				responseBI["UoM"] = bi["UoM"];

			if (bi.Header.Exists(prp => prp.Name.Equals("BarCode")))
				responseBI["BarCode"] = bi["BarCode"];

			// The bin entry field is shown only for a non-empty warehouse that is bin enabled.
			if (!string.IsNullOrEmpty(whs))
			{
				responseBI["WhsCode"] = whs;
				if (Connection.BinEnabled(whs))
					responseBI["ShowBinEntry"] = true;
			}

			// The workflow file is filled from responseBI and returned as the response.
			Workflow workFlow = GetWorkflow(workFlowPath, responseBI);
			ret = ResponseTools.GetWorkflowResponse(workFlow);
			return ret;
		}
	}
}
