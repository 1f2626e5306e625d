/*
 * Two PUT endpoints take a storage-unit line carried in a client-sent business item and add picked
 * quantity to it. Each one finds the line whose WMSLineNum matches the item header and adds serial
 * or batch sub-lines or a plain amount according to the item's manage type. It rejects a zero or
 * over-limit amount, then updates the line's quantity, display text and completion flag. Both run
 * checkpoint validation before the item goes back as JSON.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools.Extensions;

using CylaLia.Base.CheckPointValidation;
using CylaLia.Core.DI.Tools;
namespace CylaLia.WebAPI.Controllers {
	[TimeActionFilter]
	public partial class StorageUnitsController : BaseController {

		/// <summary>
		///     Procesuje element w SU
		///     <para>BusinessItems[0] - Nagłówek Elementu</para>
		///     <para>BusinessItems[1] - Element</para>
		/// </summary>
		[HttpPut, Route("api/su/processworkflow")]
		public HttpResponseMessage ProcessItemWorkflow(
		[FromBody] BusinessItemPlaceholder items, string p3 = "", string printerName = "") {
			// This connection is used both for the catch-weight check and for looking up each
			// serial's AbsEntry.
			CylaLia.Connection.WMSConnection _WmsDbConnection = Request.GetWMSConnection(true);
			var header = items.BusinessItems[0];
			var itemSettings = items.BusinessItems[1];

			CylaLia.Tools.Documents.TransactionWMS TransactionWMS = itemSettings.GetTransactionWMS();

			var result = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

			var lineNum = itemSettings.Header.GetValue<int>("WMSLineNum");
			var itemCode = itemSettings.Header.GetValue<string>("ItemCode");

			// The line to update is the one in the first child whose WMSLineNum equals the
			// header's.
			var itemSettingsDataRow = itemSettings.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == lineNum);

			double quantity = itemSettingsDataRow.GetValue<double>("Quantity");
			double openQuantity = itemSettingsDataRow.GetValue<double>("OpenQuantity");
			// The remaining room is taken before anything is added. For example, open 10 and
			// quantity 4 give 6, which is the figure shown in the over-limit error.
			double maxLeft = openQuantity - quantity;
			double Quantity = 0;
			string itemManageType = ItemUtils.GetItemManageType(Connection.Token, itemCode);
			string enableAreas = header.Header.GetValue<string>("EnableAreaCode");
			var licPlate = DocumentsTools.FindLicencePlate(header, enableAreas);

			// Catch-weight items are refused only when the header's EnableArea flag is true.
			if (_WmsDbConnection.IsCatchWeightItem(itemCode) && header.Header.GetValue<bool>("EnableArea")){
				return ResponseTools.GetErrorResponse(Translator.Translate("Adding Catch Weight item to SU is forbidden"));
			}

			else if (itemManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase)) {
				// DistNumber holds serials separated by semicolons. Each one becomes a sub-line of
				// quantity 1 and adds 1 to the line total, so "A;B;C" adds 3.
				string[] DistNumbers = itemSettings.Header.GetValue<string>("DistNumber").Split(';');
				foreach (var distNumber in DistNumbers) {
					CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer subItem = new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer();
					subItem["SerialNumber"] = distNumber;
					subItem["DistNumber"] = distNumber;
					subItem["Quantity"] = 1.0;
					subItem["AbsEntry"] = _WmsDbConnection.SerialAbs(itemCode, distNumber);
					itemSettingsDataRow.SubLines.Add(subItem);
					quantity++;
					Quantity = 1.0;
				}
			}

			// Only the serial branch sets Quantity, so every other manage type stops here with an
			// error.
			if (Quantity == 0) {
				return ResponseTools.GetErrorResponse("Quanity must be greater than zero");
			}

			// Completed is set before the over-limit check, so the row is already flagged when
			// that check fails.
			if (quantity >= openQuantity) {
				itemSettingsDataRow["Completed"] = 1;
			}

			if (quantity > openQuantity) {
				return ResponseTools.GetErrorResponse(Translator.Translate("Quantity cannot be greater than") + ": " + maxLeft.ToString());
			}
			else {

				itemSettingsDataRow["Quantity"] = quantity;
				// The display text is "picked/open" in the quantity number format, for example
				// "6/10".
				itemSettingsDataRow["DisplayQty"] = string.Format("{0}/{1}", itemSettingsDataRow["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
					itemSettingsDataRow["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
				// The batch, quantity and serial entry prompts are cleared once the line is
				// updated.
				itemSettings["ShowBatchEntry"] = false;
				itemSettings["ShowQuantityEntry"] = false;
				itemSettings["ShowSerialEntry"] = false;
				// Validation runs as an Order transaction, with the picked type chosen from the
				// manage type and the matched row passed in.
				CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, CylaLia.Tools.Documents.TransactionWMS.Order, CheckPointValidationManager.Manager.GetCheckPointPickedType(itemManageType), itemSettings, null, itemSettingsDataRow);

				result.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(itemSettings, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
				return result;
			}
		}
		
		/// <summary>
		///     Dodanie pozycji do assemby w SU
		/// </summary>
		[HttpPut, Route(@"api/su/assembly/additem", Name = "suassemblyadditem")]
		public HttpResponseMessage SUAssemblyAddItem(CylaLia.WebAPI.Model.BusinessItem.BusinessItem bi) {
			var result = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

			var lineNum = bi.Header.GetValue<int>("WMSLineNum");
			var itemCode = bi.Header.GetValue<string>("ItemCode");
			// The row is matched the same way as in ProcessItemWorkflow, from the header's
			// WMSLineNum.
			var itemSettingsDataRow = bi.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == lineNum);

			double quantity = itemSettingsDataRow.GetValue<double>("Quantity");
			double openQuantity = itemSettingsDataRow.GetValue<double>("OpenQuantity");
			double maxLeft = openQuantity - quantity;
			double Quantity = 0;
			
			string itemManageType = CylaLia.Core.DI.Tools.ItemUtils.GetItemManageType(Connection.Token, itemCode);
			// Batch items add the header Quantity to the sub-line whose DistNumber matches,
			// ignoring case. If no sub-line matches, a new one is created.
			if (itemManageType.Equals("B", StringComparison.InvariantCultureIgnoreCase)) {
				var distNumber = bi.Header.GetValue<string>("DistNumber");
				Quantity = bi.Header.GetValue<double>("Quantity");

				var lot = itemSettingsDataRow.SubLines.FirstOrDefault(s => s["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase));
				if (lot == null) {
					lot = new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer();
					itemSettingsDataRow.SubLines.Add(lot);
					// The index is read after Add, so it is the new lot's position. With two
					// existing lots, LineId becomes 2.
					var idx = itemSettingsDataRow.SubLines.Count - 1;
					lot["DistNumber"] = distNumber;
					lot["Quantity"] = Quantity;
					lot["LineId"] = idx;
				}
				else {
					lot["Quantity"] += Quantity;
				}
				quantity += Quantity;
			}
			else if (itemManageType.Equals("S", StringComparison.InvariantCultureIgnoreCase)) {
				var serial = bi.Header.GetValue<string>("DistNumber");
				CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer subItem = new CylaLia.WebAPI.Model.BusinessItem.SubBusinessItemContainer();
					subItem["SerialNumber"] = serial;
					subItem["Quantity"] = 1.0;
					itemSettingsDataRow.SubLines.Add(subItem);
				quantity += 1;
				Quantity = 1;
			}
			else {
				// Other manage types add the header Quantity to the line as it is.
				Quantity = bi.Header.GetValue<double>("Quantity");
				quantity += Quantity;
			}
			// An added amount of zero is refused for every manage type.
			if (Quantity == 0) {
				return ResponseTools.GetErrorResponse("Quanity must be greater than zero");
			}
			// For example, open 10 with 8 already picked and 3 added gives 11. That is refused,
			// and the message reports 2 as the room left.
			if (quantity > openQuantity) {
				return ResponseTools.GetErrorResponse(Translator.Translate("Quantity cannot be greater than") + ": " + maxLeft.ToString());
			}
			else {
				// Unlike ProcessItemWorkflow, Completed is set only after the limit check passes,
				// so here it marks an exactly filled line.
				if (quantity >= openQuantity) itemSettingsDataRow["Completed"] = 1;
				
				itemSettingsDataRow["Quantity"] = quantity;
				itemSettingsDataRow["DisplayQty"] = string.Format("{0}/{1}", itemSettingsDataRow["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
					itemSettingsDataRow["OpenQuantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
				bi["ShowBatchEntry"] = false;
				bi["ShowQuantityEntry"] = false;
				bi["ShowSerialEntry"] = false;
				CheckPointValidationManager.Manager.ExecuteValidation(Connection, Request, CylaLia.Tools.Documents.TransactionWMS.Order,
					CheckPointValidationManager.Manager.GetCheckPointPickedType(itemManageType), bi, null, itemSettingsDataRow);
				// The same item that came in is sent back, now holding the updated row and its
				// sub-lines.
				result.Content = new ObjectContent<CylaLia.WebAPI.Model.BusinessItem.BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
				return result;
			}
		}

		
	}
}
