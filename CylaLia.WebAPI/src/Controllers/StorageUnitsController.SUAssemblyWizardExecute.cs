/*
 * Two PUT endpoints for a storage-unit assembly wizard, both working on the posted BusinessItem
 * and returning it as JSON. The execute endpoint creates SUCount new license plates in the given
 * warehouse and optional bin. It copies the picked items into each plate as batch, serial or
 * plain-quantity lines, depending on each item's management type. It then appends each plate to
 * bi.LicensePlates, plus one summary row per plate to a new "SUList" child. The content endpoint
 * finds a row by WMSLineNum in the first child list and fills header fields that say which entry
 * fields apply to that item.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

using CylaLia.Core.DI.Tools;
namespace CylaLia.WebAPI.Controllers
{
	public partial class StorageUnitsController : BaseController
	{

		[HttpPut, Route("api/su/assembly/wizard/execute", Name = "executewizard")]
		public HttpResponseMessage SUAssemblyWizardExecute(BusinessItem bi)
		{
			var response = new HttpResponseMessage(HttpStatusCode.OK);

			//validation	
			if (bi.Childs.Count == 0 || bi.Childs[0].Properties.Count == 0)
			{
				return ResponseTools.GetErrorResponse("Please pick any item");
			}

			var transactionWMS = BusinessItemTools.GetTransactionWMS(bi);
			var sunCount = bi.Header.GetValue<int>("SUCount");
			var whsCode = bi.Header.GetValue<string>("WhsCode");
			var binAbsEntry = bi.Header.GetValue<int>("BinAbsEntry");
			var suParam = bi.Header.GetValue<int>("SUParam");
			// suParamLineNum stays -1 unless SUParam is set, since SUParamLineNum is only read in
			// that case.
			var suParamLineNum = -1;
			if (suParam != -1)
				suParamLineNum = bi.Header.GetValue<int>("SUParamLineNum");

			var itemsList = bi.Childs[0];
			var sunList = new SubBusinessItem();
			sunList.Id = "SUList";
			// The summary list is appended after the picked-items child, so Childs[0] still refers
			// to the items.
			bi.Childs.Add(sunList);

			for (int k = 0; k < sunCount; k++)
			{
				// One new license plate per iteration, so SUCount plates result, and zero or a
				// negative count creates none.
				LicensePlate licensePlate = LicensePlates.LicensePlateManager.GetNewLicensePlate(Connection, true, "CT_WMS_OSTU", "", "", whsCode);
				licensePlate["WhsCode"] = whsCode;
				if (binAbsEntry > 0)
					licensePlate["BinAbs"] = binAbsEntry;
				else
					licensePlate["BinAbs"] = "";
				// BinCode is looked up even when no bin is given, while BinAbs is then set to an
				// empty string.
				licensePlate["BinCode"] = Connection.BinCode(binAbsEntry);
				licensePlate["Status"] = "O";

				//sorted by item

				SubBusinessItem newSubBi = new SubBusinessItem();
				foreach (var itemCont in itemsList.Properties)
				{
					var itemCode = (string)itemCont["ItemCode"];
					string tracknigType = ItemUtils.GetItemManageType(Connection.Token, itemCode);

					// Repeated item codes in the picked list share one line, matched without
					// regard to case, and that line keeps the quantity of the first occurrence.
					var newContainer = newSubBi.Properties.FirstOrDefault(ln => ln.GetValue<string>("ItemCode").Equals(itemCode, System.StringComparison.InvariantCultureIgnoreCase));
					if (newContainer == null)
					{
						BusinessItemTools.AddLineToBusinessItem(newSubBi, itemCode, "", whsCode, whsCode, "", "0", "STU", "IT", -1, -1, -1, -1, itemCont.GetValue<double>("Quantity"), "0", "1", tracknigType);

						newContainer = newSubBi.Properties.Last();
					}


					if (tracknigType.Equals("B", System.StringComparison.InvariantCultureIgnoreCase))
					{
						foreach (var batch in itemCont.BatchNumbers)
						{
							var newBatch = new SubBusinessItemContainer();
							var batchQty = batch.GetValue<double>("Quantity");

							var available = 0.0;
							string internBatchNumber = batch.GetValue<string>("DistNumber");
							// The quantity is adjusted only for the last plate, and only when
							// SUParam is not -1. For example, with 25 on hand and a batch quantity
							// of 10, mod is 5: SUParam 1 makes the last quantity 15, and SUParam 2
							// makes it 5.
							if (suParam != -1 && k == sunCount - 1)
							{
								if (binAbsEntry > 0)
									available = Connection.BatchOnHandQuantityForBin(transactionWMS, internBatchNumber, itemCode, binAbsEntry);
								else
									available = Connection.BatchOnHandQuantityForWhs(transactionWMS, internBatchNumber, itemCode, whsCode);

								var mod = available % batchQty;

								if (suParam == 1) // generate whole quantity
								{
									batchQty += mod;
								}
								else if (suParam == 2)  // generate as many storageUnits with defined quantity as possible
								{
									batchQty = mod;
								}
							}

							newBatch["Quantity"] = batchQty;
							newBatch["DistNumber"] = internBatchNumber;
							// The batch's AbsEntry is looked up by item and batch number, with
							// both values passed through EscapeSql before being placed in the
							// quoted literals.
							newBatch["AbsEntry"] = Connection.ExecuteScalar<int>($"SELECT \"AbsEntry\" FROM \"OBTN\" WHERE \"ItemCode\" = '{EscapeSql(itemCode)}' AND \"DistNumber\" = '{EscapeSql(internBatchNumber)}'");
							newContainer.SubLines.Add(newBatch);
						}


					}
					else if (tracknigType.Equals("S", System.StringComparison.InvariantCultureIgnoreCase))
					{
						foreach (var serial in itemCont.SerialNumbers)
						{
							var newSerial = new SubBusinessItemContainer();
							// Each serial number counts as one unit and gets its own sub-line.
							newSerial["Quantity"] = 1;
							newSerial["DistNumber"] = serial["SerialNumber"];
							newSerial["AbsEntry"] = Connection.ExecuteScalar<int>($"SELECT \"AbsEntry\" FROM \"OSRN\" WHERE \"ItemCode\" = '{EscapeSql(itemCode)}' AND \"DistNumber\" = '{EscapeSql(System.Convert.ToString((object)serial["SerialNumber"]))}'");
							newContainer.SubLines.Add(newSerial);
						}
					}
					else
					{
						var itemQty = itemCont.GetValue<double>("Quantity");

						var available = 0.0;

						if (suParam != -1 && k == sunCount - 1)
						{
							if (binAbsEntry > 0)
								available = Connection.ItemOnHandQuantityForBin(binAbsEntry, itemCode, 1.0, false);
							else
								available = Connection.ItemOnHandQuantityForWhs(transactionWMS, itemCode, whsCode, false);

							// This is the same last-plate adjustment as for batches, but it uses
							// item stock in the bin or warehouse.
							var mod = available % itemQty;

							if (suParam == 1) // generate whole quantity
							{
								itemQty = itemQty + mod;
							}
							else if (suParam == 2)  // generate as many storageUnits with defined quantity as possible
							{
								itemQty = mod;
							}
						}

						var newItem = new SubBusinessItemContainer();
						newItem["Quantity"] = itemQty;
						// Untracked items have no batch or serial record, so AbsEntry is 0 and
						// DistNumber is empty.
						newItem["AbsEntry"] = 0;
						newItem["DistNumber"] = "";
						newContainer.SubLines.Add(newItem);
					}
				}

				// Clearing first leaves the plate with exactly this one content child.
				licensePlate.Childs.Clear();
				licensePlate.Childs.Add(newSubBi);

				bi.LicensePlates.Add(licensePlate);

				var newService = new SubBusinessItemContainer();
				newService.Properties.Add(new BusinessProperty() { Name = "Completed", Value = 0 });
				newService.Properties.Add(new BusinessProperty() { Name = "ItemCode", Value = licensePlate["SUCode"] });
				newService.Properties.Add(new BusinessProperty() { Name = "ItemName", Value = licensePlate["SSCC"] });
				newService.Properties.Add(new BusinessProperty() { Name = "DisplayQty", Value = "" });
				newService.Properties.Add(new BusinessProperty() { Name = "UoM", Value = "STU" });
				// WMSLineNum is the zero-based plate index, which is the key
				// SUAssemblyWizardSUContent uses to find a row.
				newService.Properties.Add(new BusinessProperty() { Name = "WMSLineNum", Value = k });

				sunList.Properties.Add(newService);
			}

			response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

			return response;
		}

		/// <summary>
		/// Doubles each single quote so the value can sit inside a single-quoted SQL literal, and a
		/// null input returns null.
		/// </summary>
		private static string EscapeSql(string value)
		{
			return value?.Replace("'", "''");
		}

		[HttpPut, Route("api/su/assembly/wizard/sucontent", Name = "sucontentwizard")]
		public HttpResponseMessage SUAssemblyWizardSUContent(BusinessItem bi, int wmsLineNum)
		{
			var response = new HttpResponseMessage(HttpStatusCode.OK);

			// Requires a row with this WMSLineNum in the first child list, because the next line
			// reads that row's ItemCode.
			var selectedWizardrow = bi.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
			string itemCode = selectedWizardrow["ItemCode"];
			string tracknigType = ItemUtils.GetItemManageType(Connection.Token, itemCode);

			// Entry fields are reset before the item's code, name and line number are filled in.
			bi["DistNumber"] = "";
			bi["SerialNumber"] = "";
			bi["Quantity"] = 0.0;
			bi["ItemCode"] = itemCode;
			bi["ItemName"] = ItemUtils.GetItemName(Connection.Token, itemCode);
			bi["WMSLineNum"] = wmsLineNum;

			bi["UoM"] = "";
			// Batch items show batch and quantity entry, serial items show serial entry only, and
			// all other items show quantity entry only.
			if (tracknigType.Equals("B", System.StringComparison.InvariantCultureIgnoreCase))
			{
				bi["ShowBatchEntry"] = true;
				bi["ShowQuantityEntry"] = true;
				bi["ShowSerialEntry"] = false;
			}
			else if (tracknigType.Equals("S", System.StringComparison.InvariantCultureIgnoreCase))
			{
				bi["ShowBatchEntry"] = false;
				bi["ShowQuantityEntry"] = false;
				bi["ShowSerialEntry"] = true;
			}
			else
			{
				bi["ShowBatchEntry"] = false;
				bi["ShowQuantityEntry"] = true;
				bi["ShowSerialEntry"] = false;
			}

			response.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());

			return response;
		}
	}
}
