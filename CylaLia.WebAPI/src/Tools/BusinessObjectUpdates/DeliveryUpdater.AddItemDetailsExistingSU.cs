/*
 * Applies an action on an existing storage unit to an in-memory delivery document. It first finds
 * the license plate for the action's storage unit and the document line the action belongs to. It
 * then finds the matching batch, serial or item sub-line, within the action's bin if one is given.
 * Quantities are converted from base units into the line's unit of measure and written to the
 * license plate's item line. They are subtracted from the document side, and the sub-line's
 * display text is rebuilt from the reduced quantity.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SAPbobsCOM;
using System.Data;
using CylaLia.BaseLayer;
using CylaLia.Tools.Documents;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.Tools;
using CylaLia.WMS.API.Tools;
using CylaLia.WMS.API.Services.SUAction;
using CylaLia.WebAPI.Model.BusinessItem;

using System.Net.Http;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base.Extensions;
namespace CylaLia.WebAPI.Tools.BusinessObjectUpdates
{
	public partial class DeliveryUpdater : BusinessObjectUpdater
	{
		private void AddItemDetailsToBusinessItemExistingSU(CylaLia.Connection.WMSConnection conn,CylaLia.WebAPI.Model.BusinessItem.BusinessItem bi,bool updateParent,StorageUnitAction suactionLine)
		{
			
			CylaLia.WebAPI.Model.BusinessItem.LicensePlate licendsePlate = DocumentsTools.FindLicencePlate(bi, suactionLine.SUCode);
			// The parent line is the first child line accepted by the SUActionTools predicate.
			// Later steps dereference it directly, so a matching line must exist.
			var headerParentLine = bi.Childs[0].Properties.FirstOrDefault(SUActionTools.FindLineInParent(suactionLine));
			
			TransactionWMS transactionWMS = (TransactionWMS)bi.Header.GetValue<int>("TransactionWMS");
			var serialAndBatch = !string.IsNullOrEmpty(suactionLine.BatchNumber) ? suactionLine.BatchNumber : suactionLine.SerialNumber;
			var absEntry = suactionLine.AbsEntry;
			
			// For items with no batch or serial management, the item code replaces the batch or
			// serial number as the DistNumber lookup key.
			if (headerParentLine.Properties.Exists(k => k.Name.EqualsICIC("Type")) && headerParentLine["Type"] == "None" ||
			    headerParentLine.Properties.Exists(k => k.Name.EqualsICIC("ManageType")) && headerParentLine["ManageType"] == "N")
				serialAndBatch = headerParentLine["ItemCode"];
			
			var hasBinAbs = suactionLine.BinAbs > 0;
			
			// When the action has a bin, the sub-line must match both DistNumber and BinAbs, so
			// the same batch in another bin is not touched. Without a bin, the first DistNumber
			// match is taken.
			var subLineParent = hasBinAbs ? 
			                    headerParentLine.SubLines.Where(k => k.GetValue<string>("DistNumber").EqualsICIC(serialAndBatch) && 
			                                      k.Properties.Exists(w=>w.Name.EqualsICIC("BinAbs")) &&
			                                      k.GetValue<int>("BinAbs") == suactionLine.BinAbs).FirstOrDefault():
			                    headerParentLine.SubLines.Where(k => k.GetValue<string>("DistNumber").EqualsICIC(serialAndBatch)).FirstOrDefault();
			
			var ordered = headerParentLine?.GetValue("Ordered", 0d) ?? 0d;
			// A zero NumPerMsr falls back to 1 to avoid dividing by zero. For example, 24 base
			// units with NumPerMsr 12 give a quantity of 2 in the line's unit.
			var numPerMsr = headerParentLine["NumPerMsr"] != 0 ? headerParentLine["NumPerMsr"] : 1;
			double quantityM2 = (double)(suactionLine.QuantityBaseUnit / numPerMsr);
			double maxQuantityM2 = (double)(suactionLine.MaxQuantityBaseUnit / numPerMsr);
			
			// This is read before RelQtty is reduced below, so the display format reflects the
			// state before this action.
			var hasOrdered = subLineParent != null && subLineParent.GetValue<double>("RelQtty") > 0;
			var distNumberInSU = string.Empty;
			
			if (!string.IsNullOrEmpty(suactionLine.BatchNumber))
				distNumberInSU = suactionLine.BatchNumber;
			else if (!string.IsNullOrEmpty(suactionLine.SerialNumber))
				distNumberInSU = suactionLine.SerialNumber;
			// Only TakeOutFromExSU marks the plate to be added as a storage unit at transaction
			// end. Any other action type adds only its items.
			licendsePlate["ActionAtTransactionEnd"] = suactionLine.ActionType == SuActionType.TakeOutFromExSU ? "AddSU" :"AddOnlyItems";

			SubBusinessItemContainer suBIParentLine = null;
			// Plate lines with a batch or serial are matched on both item code and DistNumber;
			// otherwise the first line with the item code is taken.
			if (!string.IsNullOrEmpty(distNumberInSU))
				suBIParentLine = licendsePlate.Childs[0].Properties.Where(x => x["ItemCode"].ToString().Equals(suactionLine.ItemCode) && x["DistNumber"].ToString().Equals(distNumberInSU)).FirstOrDefault();
			else
				suBIParentLine = licendsePlate.Childs[0].Properties.Where(x => x["ItemCode"].ToString().Equals(suactionLine.ItemCode)).FirstOrDefault();

			if (suBIParentLine != null)
			{

				// When SelectedQty already exists, quantities accumulate (for example, 2 then 3
				// gives 5); otherwise SelectedQty is initialised. Quantity is overwritten with the
				// maximum quantity, and only the first sub-line receives the values and the bin.
				if (suBIParentLine.Properties.Exists(x => x.Name.EqualsICIC("SelectedQty")))
				{
					suBIParentLine["SelectedQty"] += quantityM2;
					suBIParentLine["Quantity"] = maxQuantityM2;
					var su = suBIParentLine.SubLines.FirstOrDefault();
					su["SelectedQty"] += quantityM2;
					su["Quantity"] = maxQuantityM2;
					su["BinAbsEntry"] = suactionLine.BinAbs;
				}
				else
				{
					suBIParentLine["SelectedQty"] = quantityM2;
					suBIParentLine["Quantity"] = maxQuantityM2;
					var su = suBIParentLine.SubLines.FirstOrDefault();
					su["SelectedQty"] = quantityM2;
					su["Quantity"] = maxQuantityM2;
					su["BinAbsEntry"] = suactionLine.BinAbs;
				}
				// Both link fields point at the document line, tying the plate line to the
				// delivery line it was taken for.
				suBIParentLine["WMSLineNum"] = headerParentLine["WMSLineNum"];
				suBIParentLine["WMSLineNumLinked"] = headerParentLine["WMSLineNum"];
			}

			if (subLineParent != null)
			{

				// With updateParent, the quantity is taken off the document line, its sub-line,
				// the pick quantity and the bin allocation sharing the sub-line's LineId.
				// Otherwise only the released quantity drops.
				if (updateParent)
				{
					headerParentLine["Quantity"] -= quantityM2;
					if (subLineParent.Properties.Exists(k => k.Name.EqualsICIC("PickQtty")))
						subLineParent["PickQtty"] -= quantityM2;
					subLineParent["Quantity"] -= quantityM2;
					var binAlloc = headerParentLine.BinAllocations.Where(k => k.GetValue<int>("LineId") == subLineParent["LineId"]).FirstOrDefault();
					if (binAlloc != null)
						binAlloc["Quantity"] -= quantityM2;
					if (subLineParent.Properties.Exists(k => k.Name.EqualsICIC("RelQtty"))) {
						subLineParent["RelQtty"] -= quantityM2;
						// This clamp keeps RelQtty from going negative; for example, 1 minus 2
						// gives 0.
						subLineParent["RelQtty"] = Math.Max(subLineParent["RelQtty"], 0);
					}
				}
				else
				{
					if (subLineParent.Properties.Exists(k => k.Name.EqualsICIC("RelQtty"))) {
						subLineParent["RelQtty"] -= quantityM2;
						subLineParent["RelQtty"] = Math.Max(subLineParent["RelQtty"], 0);
					}
				}
				if (hasOrdered)
				{
					// Shows remaining/total, where the total comes from GetTotal for the
					// transaction type, formatted with the configured quantity format.
					subLineParent["DisplayQty"] = string.Format("{0}/{1}", subLineParent["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo), GetTotal(transactionWMS, subLineParent).ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
				}
				else
				{
					subLineParent["DisplayQty"] = string.Format("{0}", subLineParent["Quantity"].ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo));
				}
				subLineParent["QuantityInSu"] = 0;
			}
			
			var qTotal = headerParentLine.SubLines.Sum(k => k.GetValue<double>("Quantity"));
			var actualQTotal = headerParentLine?.SubLines?.Where(k => k?.Properties != null && 
			                                       k.Properties.Exists(x => x.Name?.EqualsICIC("SUCode") ?? false) && 
			                                       !string.IsNullOrEmpty(k["SUCode"]) && 
			                                       k.Properties.Exists(x => x.Name?.EqualsICIC("SuActionType") ?? false) &&
			                                       !string.Equals(k.GetValue<string>("SuActionType"), "TakeOutFromExSU", StringComparison.OrdinalIgnoreCase)).Sum(k => k?.GetValue<double?>("Quantity") ?? 0) ?? 0;

		}
	}
}
