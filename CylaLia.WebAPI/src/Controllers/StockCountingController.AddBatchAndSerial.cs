/*
 * Records counted batches and serial numbers on one line of an inventory counting document through
 * HTTP PUT endpoints. Each request runs checkpoint validations, then, inside a lock, loads the
 * document by docEntry, finds the line whose LineNumber equals lineNum, adds or changes a batch or
 * serial row, and adjusts the line's counted quantity, UoM, flags and dimensions. It then saves
 * the whole document with a single Update. AddBatch also checks the last error code, turns
 * catch-weight quantities into sub-lines for a catch-weight executer, and commits or rolls back
 * any open transaction; AddSerial does none of these. Responses return the business item with its
 * entry fields cleared.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WMS.API.Services.InventoryCounting;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Model.Placeholders;
using System.Diagnostics;
using CylaLia.Base.Extensions;
using Newtonsoft.Json;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.CatchWeight;

namespace CylaLia.WebAPI.Controllers
{
	[TimeActionFilter]
	public partial class StockCountingController: CylaLia.Base.BaseController
	{
		/// <summary>
		/// Adds a batch quantity to a counting line, or replaces it in EDIT mode, and returns the
		/// item with Quantity reset to 0.
		/// </summary>
		[HttpPut]
		[Route("api/stockcounting/{docEntry}/{lineNum}/AddBatch")]
		public HttpResponseMessage AddBatch(BusinessItem bi, int docEntry, int lineNum)
		{
			HttpResponseMessage httpResponseMessage = new HttpResponseMessage();
			// Transaction ending and the error read after the catch-weight step use conn, while
			// document access uses this.Connection.
			WMSConnection conn = this.Request.GetWMSConnection(true);
			string DistNumber = bi["DistNumber"];
			// Quantity and CountedQuantity both start as the parsed entry; only the InvUoM branch
			// and the edit branch change them.
			double QuantityDec = NumberParser.ParseToDouble(bi["Quantity"].ToString());
			double Quantity = QuantityDec;
			double CountedQuantity = QuantityDec;
			string Type = string.Empty;
			Type = bi.GetValue<string>("Type", string.Empty);
			// toEdit is false when Type is missing, because the default is an empty string.
			bool toEdit = Type.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase);
			string itemCode = bi.GetValue<string>("ItemCode", (string)null);
			string unitMsr = bi.GetValue<string>("InvUoM", (string)null);
			bool CatchWeight = this.Connection.IsCatchWeightItem(itemCode);
			double factor = bi.GetValue<double>("NumPerMsr", 0.0);
			// For this unit the entry is multiplied by NumPerMsr and rounded to QtyPrecision with
			// halves away from zero, e.g. 2.5 × 12 = 30; a missing NumPerMsr defaults to 0, which
			// gives 0.
			if (unitMsr.EqualsICIC("N"))
			{
				Quantity = Math.Round(QuantityDec * factor, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
				CountedQuantity = Quantity;
			}
			CylaLia.BaseLayer.DI.CompanyService companyService = this.Connection.Company.GetCompanyService();
			InventoryCountingsService inventoryCountingsService = companyService.GetBusinessService(ServiceTypes.InventoryCountingsService);
			CylaLia.BaseLayer.DI.InventoryCountingParams inventoryCountingParams = inventoryCountingsService.GetDataInterface(InventoryCountingsServiceDataInterfaces.icsInventoryCountingParams);

			// Both validations run before the document is loaded and outside the lock.
			CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, CylaLia.Tools.Documents.TransactionWMS.InventoryCounting,
								CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.BeforeTransactionAdd,
								bi, null, null, null);

			CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, CylaLia.Tools.Documents.TransactionWMS.InventoryCounting,
								CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.AfterCatchWeight,
								bi, null, null, null);

			inventoryCountingParams.DocumentEntry = docEntry;
			// Serialises this load-modify-Update sequence for requests that share the lock object,
			// so one request's Update cannot overwrite a concurrent change made between another's
			// Get and Update.
			lock (LockObject(Request))
			{
				try
				{

					CylaLia.BaseLayer.DI.InventoryCounting inventoryCounting = inventoryCountingsService.Get(inventoryCountingParams);


					CylaLia.BaseLayer.DI.InventoryCountingLines lines = inventoryCounting.InventoryCountingLines;

					int usrSignature = this.Connection.Company.UserSignature;
					int num = lines.Count;
					for (int i = 0; i < num; i++)
					{
						CylaLia.BaseLayer.DI.InventoryCountingLine docLine = lines.Item(i);
						// Only the first line with a matching LineNumber is changed; if none
						// matches, the document is saved unchanged.
						if (docLine.LineNumber == lineNum)
						{
							// Counted is cleared on every add and set back only when
							// StockCountingAfterUpdateLineMarkAsCounted is on.
							docLine.Counted = BoYesNoEnum.tNO;
							CylaLia.BaseLayer.DI.InventoryCountingBatchNumbers batches = docLine.InventoryCountingBatchNumbers;
							CylaLia.BaseLayer.DI.InventoryCountingBatchNumber batch = null;
							if (batches.Count > 0)
							{
								for (int j = batches.Count, bj = 0; bj < j; ++bj)
								{
									CylaLia.BaseLayer.DI.InventoryCountingBatchNumber b = batches.Item(bj);
									// Batch lookup ignores case, so "lot1" and "LOT1" update the
									// same row.
									if (b.BatchNumber.Equals(DistNumber, StringComparison.InvariantCultureIgnoreCase))
									{
										batch = b;
										break;
									}
								}
							}
							if (batch == null)
							{
								batch = batches.Add();
								batch.BatchNumber = DistNumber;
								batch.Quantity = Quantity;
							}
							else
							{
								// In a non-catch-weight edit, the batch takes the new total and
								// the line grows only by the difference: existing 10 and new 14
								// gives batch 14 and +4, while new 7 gives −3. Otherwise the full
								// Quantity is added to both the batch and the line.
								if (toEdit && !CatchWeight)
								{
									double QtyAvailable = batch.Quantity;
									CountedQuantity = Quantity - QtyAvailable;
									batch.Quantity = Quantity;
								}
								else
									batch.Quantity += Quantity;
							}

							//UoM
							string unitOfMeasure = bi.GetValue<string>("UoM", null);
							if (!string.IsNullOrEmpty(unitOfMeasure))
								docLine.UoMCode = unitOfMeasure;
							string itemUoM = bi.GetValue<string>("ItemUoM", null);
							// Runs after the UoM step, so ItemUoM overrides UoM when the item has
							// a UoM group entry above -1.
							if (!string.IsNullOrEmpty(itemUoM) && this.Connection.GetItemUomGroupEntry(bi.GetValue<string>("ItemCode", null)) > -1)
								docLine.UoMCode = itemUoM;
							//Barcode
							string barCode = bi.GetValue<string>("BarCode", null);
							if (!string.IsNullOrEmpty(barCode))
								docLine.BarCode = barCode;

							docLine.CountedQuantity += CountedQuantity;
							batch.MultipleCounterRole = MultipleCounterRoleEnum.mcrRole1;
							if (CustomConfiguration.ReadBoolValue("StockCountingAfterUpdateLineMarkAsCounted"))
								docLine.Counted = BoYesNoEnum.tYES;

							// Dimensions are copied to other rows only when SetDimensions returns
							// a value and the row's warehouse has bins enabled.
							var dims = InventoryCountingSerivice.SetDimensions(Connection.Token, Connection.IsHana, docLine);
							string rowWarehouseCode = docLine.WarehouseCode;
							bool binEnabled = WarehouseExtensions.BinEnabled(Connection, rowWarehouseCode);
							if (dims != null && binEnabled)
							{
								InventoryCountingSerivice.UpdateDimensionsForOtherRows(Connection.Token, Connection.IsHana, docEntry, itemCode, rowWarehouseCode, docLine.BinEntry, lines, docLine, dims);
							}

							break;
						}
					}

					// Update saves the whole document, including every line touched by
					// UpdateDimensionsForOtherRows.
					inventoryCountingsService.Update(inventoryCounting);
					((IDisposable)(object)companyService).Dispose();
					// A non-zero code skips the catch-weight step and leads to the error response
					// below.
					int errorCode = this.Connection.Company.GetLastErrorCode();

					#region CatchWeight
					// Splits the original entry (QuantityDec, before any factor) into
					// ceil(QuantityCatchWeight) sub-lines with the average weight, and gives the
					// last one the remainder. Example with QtyPrecision 3: 10 over 3 gives 3.333,
					// 3.333 and 10 − 6.666 = 3.334, which sum back to 10.
					if (errorCode == 0 && this.Connection.IsCatchWeightItem(bi.GetValue<string>("ItemCode", null)))
					{
						BusinessItem CWbusinessItem = new BusinessItem();
						SubBusinessItemContainer properties = new SubBusinessItemContainer();
						CWbusinessItem.Childs.Add(new SubBusinessItem());
						CWbusinessItem.Childs[0].Properties.Add(properties);

						properties["ItemCode"] = bi["ItemCode"];
						properties["WhsCode"] = bi["WhsCode"];
						properties["DocEntry"] = docEntry;
						properties["LineNum"] = lineNum;

						double LineQuantity = QuantityDec;
						// Each loop pass also writes the current sub-line value back into bi's
						// Quantity and QuantityCatchWeight.
						double itemQuantity = (double)(dynamic)bi["QuantityCatchWeight"];
						int NoOfSerialNumbers = (int)Math.Ceiling(itemQuantity);
						double AmountReminder = NoOfSerialNumbers - itemQuantity;
						double AverageWeight = Math.Round(LineQuantity / itemQuantity, CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.QtyPrecision);
						bi["Quantity"] = AverageWeight;
						bi["QuantityCatchWeight"] = AverageWeight;

						for (int i = 0; i < NoOfSerialNumbers; i++)
						{
							if (NoOfSerialNumbers - 1 == i)
							{
								bi["Quantity"] = LineQuantity - ((NoOfSerialNumbers - 1) * AverageWeight);
								bi["QuantityCatchWeight"] = LineQuantity - ((NoOfSerialNumbers - 1) * AverageWeight);
							}
							else
							{
								bi["Quantity"] = AverageWeight;
								bi["QuantityCatchWeight"] = AverageWeight;
							}

							SubBusinessItemContainer subBi = new SubBusinessItemContainer();
							subBi["Quantity"] = bi["Quantity"];
							subBi["QuantityCatchWeight"] = bi["QuantityCatchWeight"];
							subBi["DistNumber"] = DistNumber;
							properties.SubLines.Add(subBi);
						}

						// The sub-lines are passed to the executer together with the document type
						// code; its error code, read from conn, replaces the earlier one.
						var CWExecuter = CatchWeightManager.Manager.GetCatchWeightDocumentExecuter(conn, CWbusinessItem, "1470000065");
						CWExecuter.Execute();
						errorCode = conn.Company.GetLastErrorCode();
					}
					#endregion

					// On error, any open transaction is rolled back, and a 500 carrying the error
					// description is returned before the specific message and field clearing run.
					if (errorCode != 0)
					{
						if (conn.InTransaction)
							conn.EndTransaction(BoWfTransOpt.wf_RollBack);
						this.Log.Error("Error when saving StockCounting. SAP Code: {0}, SAP Message: {1}"
							, conn.Company.GetLastErrorCode(), conn.Company.GetLastErrorDescription());
						httpResponseMessage = new System.Net.Http.HttpResponseMessage(HttpStatusCode.InternalServerError);
						httpResponseMessage.Content = new StringContent(conn.Company.GetLastErrorDescription());
						return httpResponseMessage;
					}
					else
					{
						if (conn.InTransaction)
							conn.EndTransaction(BoWfTransOpt.wf_Commit);
					}
				}
				catch (Exception e)
				{
					// After a rollback the exception is rethrown, wrapped with the same message.
					if (conn.InTransaction)
						conn.EndTransaction(BoWfTransOpt.wf_RollBack);

					throw new Exception(e.Message, e);

				}
			}

			#region ShowSpecificMessage
			// When enabled, the configured named SQL query is built from bi, and its scalar result
			// is returned in SpecificMessage.
			if (CustomConfiguration.ReadBoolValue("SCDemonstrateSpecificMessageAfterAddingBatch"))
			{

				string SQLSpecificMessageQueryName = CustomConfiguration.ReadValue("SCSpecificMessageAfterAddingBatchSqlQuery");
				bi["SpecificMessage"] = conn.ExecuteScalar<string>
				(CylaLia.Tools.SQL.SQLTools.Manager.GetSQLQuery(conn, SQLSpecificMessageQueryName, bi, null, null, null, this.Request));
			}
			#endregion

			//Return
			bi["Quantity"] = 0;
			// DistNumber is kept only when the request flags CatchWeightItem; otherwise it is
			// cleared together with Quantity.
			if (!bi.GetValue<bool>("CatchWeightItem", false))
				bi["DistNumber"] = "";

			httpResponseMessage.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
			return httpResponseMessage;

		}
		//Scanner
		[HttpPut]
		[Route("api/stockcounting/scanner/{docEntry}/{lineNum}/AddSerial")]
		public HttpResponseMessage ScannerAddSerial(ScannerPlaceholder scannerData, int docEntry, int lineNum)
		{
			// Passes the wrapped BusinessItem straight to AddSerial, so the scanner route behaves
			// the same as the direct route.
			return this.AddSerial(scannerData.BusinessItem, docEntry, lineNum);
		}
		[HttpPut]
		[Route("api/stockcounting/scanner/clearSerialField")]
		public HttpResponseMessage ClearSerialField(ScannerPlaceholder scannerData)
		{
			// Only blanks SerialNumber and echoes the item back; the document is not touched.
			HttpResponseMessage httpResponseMessage = new HttpResponseMessage();
			var bi = scannerData.BusinessItem;
			bi["SerialNumber"] = String.Empty;
			httpResponseMessage.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
			return httpResponseMessage;
		}
		/// <summary>
		/// Adds a serial row, or renames one when OryginalSerialNumber matches an existing row,
		/// without checking errors or handling transactions.
		/// </summary>
		[HttpPut]
		[Route("api/stockcounting/{docEntry}/{lineNum}/AddSerial")]
		public HttpResponseMessage AddSerial(BusinessItem bi, int docEntry, int lineNum)
		{
			HttpResponseMessage httpResponseMessage = new HttpResponseMessage();
			string Type = bi["Type"];
			string Serial = bi["SerialNumber"];
			string OriginalSerial = "";
			// The header name is matched without case; when it is absent, OriginalSerial stays an
			// empty string for the lookup below.
			if (bi.Header.Count(pr => pr.Name.Equals("OryginalSerialNumber", StringComparison.InvariantCultureIgnoreCase)) > 0)
				OriginalSerial = bi["OryginalSerialNumber"];
			
			bool toEdit = Type.Equals("EDIT", StringComparison.InvariantCultureIgnoreCase);
			
			CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, CylaLia.Tools.Documents.TransactionWMS.InventoryCounting,
								CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.BeforeCatchWeight,
								bi, null, null, null);
			
			CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager.ExecuteValidation(this.Connection, this.Request, CylaLia.Tools.Documents.TransactionWMS.InventoryCounting,
								CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.AfterCatchWeight,
								bi, null, null, null);
			Stopwatch watch = Stopwatch.StartNew();
			#region ADD
			CylaLia.BaseLayer.DI.CompanyService companyService = this.Connection.Company.GetCompanyService();
			InventoryCountingsService inventoryCountingsService = companyService.GetBusinessService(ServiceTypes.InventoryCountingsService);
			CylaLia.BaseLayer.DI.InventoryCountingParams inventoryCountingParams = inventoryCountingsService.GetDataInterface(InventoryCountingsServiceDataInterfaces.icsInventoryCountingParams);
			inventoryCountingParams.DocumentEntry = docEntry;
			// Same lock as AddBatch; exceptions from Get or Update pass out of it unwrapped.
			lock (LockObject(Request))
			{

				CylaLia.BaseLayer.DI.InventoryCounting inventoryCounting = inventoryCountingsService.Get(inventoryCountingParams);
				CylaLia.BaseLayer.DI.InventoryCountingLines lines = inventoryCounting.InventoryCountingLines;

				int usrSignature = this.Connection.Company.UserSignature;
				int num = lines.Count;
				for (int i = 0; i < num; i++)
				{
					CylaLia.BaseLayer.DI.InventoryCountingLine docLine = lines.Item(i);
					if (docLine.LineNumber == lineNum)
					{
						docLine.Counted = BoYesNoEnum.tNO;
						CylaLia.BaseLayer.DI.InventoryCountingSerialNumbers serials = docLine.InventoryCountingSerialNumbers;
						CylaLia.BaseLayer.DI.InventoryCountingSerialNumber serial = null;
						if (serials.Count > 0)
						{
							int j = serials.Count;
							for (int bj = 0; bj < j; ++bj)
							{
								CylaLia.BaseLayer.DI.InventoryCountingSerialNumber b = serials.Item(bj);
								// Unlike the batch lookup, this comparison is case-sensitive.
								if (b.InternalSerialNumber.Equals(OriginalSerial))
								{
									serial = b;
									break;
								}
							}

						}
						// A found row is renamed to Serial; only a newly added row raises the
						// counted quantity.
						bool newSerial = serial == null;
						if (serial == null)
						{
							serial = serials.Add();
						}

						serial.InternalSerialNumber = Serial;
						// Each serial row always counts as exactly one unit.
						serial.Quantity = 1;

						//UoM
						string unitOfMeasure = bi.GetValue<string>("UoM", null);
						if (!string.IsNullOrEmpty(unitOfMeasure))
							docLine.UoMCode = unitOfMeasure;
						string itemUoM = bi.GetValue<string>("ItemUoM", null);
						if (!string.IsNullOrEmpty(itemUoM) && this.Connection.GetItemUomGroupEntry(bi.GetValue<string>("ItemCode", null)) > -1)
							docLine.UoMCode = itemUoM;

						// The counted quantity grows by 1 only when a new serial row is added, not
						// when an existing serial row is renamed.
						if (newSerial)
							docLine.CountedQuantity += 1;
						serial.MultipleCounterRole = MultipleCounterRoleEnum.mcrRole1;

						if (CustomConfiguration.ReadBoolValue("StockCountingAfterUpdateLineMarkAsCounted"))
							docLine.Counted = BoYesNoEnum.tYES;

						var dims = InventoryCountingSerivice.SetDimensions(Connection.Token, Connection.IsHana, docLine);
						string itemCode = docLine.ItemCode;
						string rowWarehouseCode = docLine.WarehouseCode;
						bool binEnabled = WarehouseExtensions.BinEnabled(Connection, rowWarehouseCode);
						if (dims != null && binEnabled)
						{
							InventoryCountingSerivice.UpdateDimensionsForOtherRows(Connection.Token, Connection.IsHana, docEntry, itemCode, rowWarehouseCode, docLine.BinEntry, lines, docLine, dims);
						}

						break;
					}
				}

				inventoryCountingsService.Update(inventoryCounting);
				((IDisposable)companyService).Dispose();
			}
			// Clears both serial fields so the item can take the next entry.
			bi["SerialNumber"] = "";
			bi["OryginalSerialNumber"] = "";

			// TotalSerials is raised by one on every call, including renames and calls where no
			// line matched.
			bi["TotalSerials"] = bi["TotalSerials"] + 1;

			httpResponseMessage.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
			return httpResponseMessage;
			#endregion
		}
	}
}
