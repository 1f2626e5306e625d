/*
 * Handles the final step of creating storage units. The wizard endpoint checks and saves each
 * license plate whose code is not yet stored, all inside one locked transaction. The NewSU
 * endpoint replaces plates already in the database with their stored copies, saves the flagged
 * plates once under a DELETE action, saves the whole business item and prints the new unit. Both
 * endpoints write the collected inventory-register lines, then start the StorageUnit check-point
 * event on a background task. ValidateSelectedQty limits a requested storage-unit count to what
 * on-hand stock covers.
 */
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.SU;
using CylaLia.Base.Extensions.Warehouse;
using SAPbobsCOM;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using CylaLia.Tools.Documents;


using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.UDF;
namespace CylaLia.WebAPI.Controllers {
	[TimeActionFilter]
	public partial class StorageUnitsController : CylaLia.Base.BaseController {
		/// <summary>
		/// Reads on-hand stock by manage type: batch ("B") per bin or warehouse, or plain item per
		/// bin or warehouse. Serial ("S") leaves onHand at 0.
		/// </summary>
		private int ValidateSelectedQty(TransactionWMS transactionWMS, Connection.WMSConnection connection, string itemCode, string whsCode, int binAbs , double quantity, int suCount, string manageType, string distNumber) {

			double onHand = 0.0;
			if (manageType.Equals("B", StringComparison.InvariantCultureIgnoreCase)) {
				if (binAbs > 0) {
					onHand = connection.BatchOnHandQuantityForBin(transactionWMS, distNumber: distNumber, itemCode: itemCode, binAbs: binAbs, qtyToAdd: 1, ignoreDocEntry: true, ignoreDocType: true);
				} else {
					// batch whs
					onHand = connection.BatchOnHandQuantityForWhs(transactionWMS, distNumber: distNumber, itemCode: itemCode, whsCode: whsCode, qtyToAdd: 1);
				}
			} else if (manageType.Equals("S", StringComparison.InvariantCultureIgnoreCase)) {
				// serial whs
			} else {
				if (binAbs > 0) {
					// item Bin onhand
					onHand = connection.ItemOnHandQuantityForBin(binAbs: binAbs, itemCode: itemCode, qtyToAdd: 1);
				} else {
					// item whs onhand
					onHand = connection.ItemOnHandQuantityForWhs(transactionWMS, itemCode, whsCode, qtyToAdd: 1);
				}
			}
			// For example, onHand 25, quantity 10 and suCount 3 give onHandAfter -5, so the full
			// count does not fit.
			var onHandAfter = onHand - suCount * quantity;
			// Stock is enough, or exactly enough, for every requested unit, so the request stands.
			if (onHandAfter == 0 || onHandAfter > 0) {
				return suCount;
			}
			// Returns the whole number of units that fit, cut down by the cast. In the example
			// above, 25 / 10 = 2.5 gives 2.
			return (int)(onHand / quantity);
		}
		
		
		[HttpPost, Route("api/su/wizard/finish", Name = "suassemblywizardfisnish")]
		public HttpResponseMessage FinishAssemblyWizard(Model.BusinessItem.BusinessItem bi, string printerName = "") {
			var response = new HttpResponseMessage(HttpStatusCode.Created);
			var suManager = new SUManager(Connection);
			var irManager = new IRManager(Connection);
			var irLines = new List<SimpleBusinessItem>();
			// The transaction starts inside the lock, so calls that share this lock object cannot
			// interleave their saves. A failure on any plate rolls back all plates.
			lock (LockObject(Request)) {
				Connection.StartTransaction();
				try {
					foreach (var licensePlate in bi.LicensePlates) {

						new UDFAutoSelectManager().Execute(Request, Connection, licensePlate, SUTools.GetUDFConfigTransactionTypeForSUHeader((TransactionWMS)bi["TransactionWMS"]));
						HelperUDF.Manager.CheckRequiredUDF(Connection, SUTools.GetUDFConfigTransactionTypeForSUHeader((TransactionWMS)bi["TransactionWMS"]), null, licensePlate.UserFields);
						CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, (TransactionWMS)bi["TransactionWMS"], CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.StorageUnit, licensePlate);
						var suCode = licensePlate.Header.GetValue<string>("SUCode");
						// Plates whose SUCode already exists are skipped, so sending the same
						// plates again saves no duplicates and adds no inventory lines for them.
						if (!Connection.SUExistsSUCode(suCode)) {
							irLines.AddRange(suManager.SaveSU(licensePlate, false, false, false, null, false, true, null));
						}
					}
					// The inventory register is written before the commit, so it succeeds or rolls
					// back together with the SUs.
					irManager.SaveInventoryRegister(irLines);
					Connection.EndTransaction((BaseLayer.DI.BoWfTransOpt)BoWfTransOpt.wf_Commit);
					// Starts after the commit and is not awaited, so its errors do not change this
					// response.
					Task.Run(() => new ERPEvents(Connection).CheckPointInvoker(new[] { CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.StorageUnit }, bi.GetValue<string>("PackageNo"), DocumentSource.WMS, ActionCheckPoint.Add, CylaLia.Tools.Documents.FrontEndDocumentType.BaseSU));
				} catch {
					// Rolls back only if the transaction is still open, then rethrows the original
					// exception.
					if (Connection.InTransaction) {
						Connection.EndTransaction((BaseLayer.DI.BoWfTransOpt)BoWfTransOpt.wf_RollBack);
					}
					throw;
				}
			}
			response.Content = new StringContent(Translator.Translate("SUs created"));
			return response;
		}
		[HttpPost, Route("api/su/NewSU/Finish", Name = "sucreatorfisnish")]
		public HttpResponseMessage NewSUFinish(Model.BusinessItem.BusinessItem bi, string printerName = "") {
			var response = new HttpResponseMessage(HttpStatusCode.Created);
			// Any other DocumentType gets 204 with no content and nothing is saved.
			if (bi["DocumentType"].ToString().Equals("BaseSU", StringComparison.InvariantCultureIgnoreCase)) {
				new UDFAutoSelectManager().Execute(Request, Connection, bi, SUTools.GetUDFConfigTransactionTypeForSUHeader(TransactionWMS.BaseSU));
				HelperUDF.Manager.CheckRequiredUDF(Connection, SUTools.GetUDFConfigTransactionTypeForSUHeader(TransactionWMS.BaseSU), null, bi.UserFields);
				CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, TransactionWMS.BaseSU, CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.StorageUnit, bi, null, null, bi.UserFields);
				var suManager = new SUManager(Connection);
				var irManager = new IRManager(Connection);
				var licensePlatesFromBi = bi.LicensePlates;
				var licensePlates = new List<LicensePlate>();
				var irTransfered = new List<SimpleBusinessItem>();

				foreach (var licensePlate in licensePlatesFromBi) {
					// A plate marked InDB is swapped for the stored SU. It keeps BPPackageNo and
					// CardCode from the request, plus SUAction when the request sends one.
					if (licensePlate["InDB"]) {
						licensePlates.Add(suManager.GetSU(licensePlate["SUCode"]));
						var currentSu = licensePlates.Last();
						currentSu.Header["BPPackageNo"] = licensePlate["BPPackageNo"];
						currentSu.Header["CardCode"] = licensePlate["CardCode"];
						if (licensePlate.Header.Exists((k) => k.Name.EqualsICIC("SUAction"))) {
							currentSu.Header["SUAction"] = licensePlate["SUAction"];
						}
					} else {
						licensePlates.Add(licensePlate);
					}
				}

				// The list is replaced so that the later SaveSU(bi) works on the stored copies.
				bi.LicensePlates.Clear();
				bi.LicensePlates.AddRange(licensePlates);

				// Each plate whose SUAction is "1" is saved once with SUAction set to "DELETE",
				// then its original value is put back. The inventory lines from those saves are
				// added to the final register.
				bi.LicensePlates
					.Where(k => k.Header.Exists((w) => w.Name.EqualsICIC("SUAction")) && k["SUAction"] == 1.ToString())
					.ToList()
					.ForEach((k) => {
						var createAction = k.Header["SUAction"];
						k.Header["SUAction"] = "DELETE";
						var transferResult = suManager.SaveSU(k);
						k.Header["SUAction"] = createAction;
						irTransfered.AddRange(transferResult);
					});
				// Saves the whole business item with the session. Its inventory lines and the ones
				// from the DELETE saves are written in one call.
				var irLines = suManager.SaveSU(bi, false, false, false, Session, false, false, null);
				irLines.AddRange(irTransfered);
				irManager.SaveInventoryRegister(irLines);
				string suCode = bi.Header["SUCode"];
				// Looks up the new unit's DocEntry by code, with single quotes doubled, so that
				// the print step can use it.
				var docKey = Connection.ExecuteScalar<int>($@"SELECT ""DocEntry"" FROM ""@CT_WMS_OSTU"" WHERE ""U_Code"" = '{suCode?.Replace("'", "''")}' ");
				Printer printer = new Printer(Model.Printer.DocumentType.StorageUnit, Connection, printerName, false);
				printer.PrintAfterAddDoc(docKey, "", 1);
                Task.Run(() => new ERPEvents(Connection).CheckPointInvoker(new[] { CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.StorageUnit }, bi.GetValue<string>("PackageNo"), DocumentSource.WMS, ActionCheckPoint.Add, CylaLia.Tools.Documents.FrontEndDocumentType.BaseSU));
				var sscc = bi.GetValue<string>("SSCC");
				// The success message shows the SSCC from the business item.
				response.Content = new StringContent(string.Format(Translator.Translate("Storage Unit with SSCC {0}, successfully created"), sscc));
			} else {
				response.StatusCode = HttpStatusCode.NoContent;
			}
			return response;
		}
	}
}
