/*
 * Handles the return document's request to remove one line. The line is found in the document's
 * first child by its WMS line number. Unless ignoreQuestion is set, a Yes/No confirmation is
 * returned instead. Otherwise the line is removed from the document and from the matching license
 * plate lines, and the document is returned as JSON with status 200. Two helpers collect serial
 * numbers already chosen for a line and set a workflow's bin code from bin data.
 */
using CylaLia.Base;
using CylaLia.Base.Managers;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Xml.Linq;

using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.WebAPI.Controllers
{
	public partial class ReturnController : CylaLia.Base.BaseController
	{

		#region private static methods

		/// <summary>
		/// Returns the SN and DistNumber of every serial on the matching sublines. Sublines match
		/// by LineId against the header's WMSLineNumChild when the header has that field, otherwise
		/// by DistNumber. Returns null, not an empty list, when itm is null or no subline matches.
		/// </summary>
		static IEnumerable<object> GetAlreadySelected(BusinessItem item, SubBusinessItemContainer itm)
		{
			IEnumerable<object> toRemove = null;
			var filter = item.Header.Exists(k => k.Name.Equals("WMSLineNumChild"));
			if (itm  != null)
			{
				var nonSerialned = filter ? itm.SubLines.Where(d => d["LineId"] == item.Header["WMSLineNumChild"]) : itm.SubLines.Where(d => d["DistNumber"] == item.Header["DistNumber"]);
				if (nonSerialned != null && nonSerialned.Count() > 0)
					toRemove = nonSerialned.SelectMany(k => k.SerialNumbers).Select((sn, dist) => new { SN = sn.Properties.GetValue<string>("SN"), DistNumber = sn.Properties.GetValue<string>("DistNumber") }).ToList();
			}
			return toRemove;
		}

		#endregion

		#region utilities and helpers



		/// <summary>
		/// Finds the BinData child, ignoring case, and its entry whose DistNumber equals the
		/// item's. If that entry has BaseBinAbs, the workflow's BinCode becomes the code Connection
		/// resolves for it; otherwise the binding is left unchanged.
		/// </summary>
		private			void	ChangeToBaseBinAbsWhenDifferent(BusinessItem item, Workflow w)
		{
			var bindata = item.Childs.Where(k => k.Id.EqualsICIC("BinData")).FirstOrDefault();
			if (bindata != null)
			{
				var distNumberBinData = bindata.Properties.Where(k => k.GetValue<string>("DistNumber").EqualsICIC(item.GetValue<string>("DistNumber"))).FirstOrDefault();
				if (distNumberBinData != null && distNumberBinData.Properties.Exists(q => q.Name.EqualsICIC("BaseBinAbs")))
					w.DataBinding.Object["BinCode"] = Connection.BinCode(distNumberBinData.Properties.GetValue<int>("BaseBinAbs"));
			}
		}


		#endregion

		#region API actions


		[System.Web.Http.HttpPut]
		[System.Web.Http.Route("api/Return/RemoveItemFromList")]
		public	HttpResponseMessage		RemoveItemFromList(BusinessItem value, int wmsLineNum, bool ignoreQuestion = false)
		{
			var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
			SubBusinessItemContainer childToRemove = null;
			var c = Connection;
			// Only the first child is searched. With no children, or no match, childToRemove stays
			// null and the document is returned without any removal.
			if (value.Childs.Count > 0)
				childToRemove = value.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
			if (childToRemove != null)
			{
				string itemCode = childToRemove["ItemCode"];
				// This first pass removes nothing; only a call with ignoreQuestion true reaches
				// the removal below.
				if (!ignoreQuestion)
				{

					string message = string.Format(Translator.Translate("Are you sure to delete item '{0}' from the list?"), itemCode);
					string cancelText = Translator.Translate("No");
					string continueText = Translator.Translate("Yes");
					return ResponseTools.GetConfirmationResponse(message, continueText, cancelText);
				}
				
				value.Childs[0].Properties.Remove(childToRemove);
				// These zeros are set on the line after it has left the document; that line is
				// later passed to LoadExtraFieldsValueToLine.
				if (childToRemove.Properties.Exists(k => k.Name.EqualsICIC("PickNumber")))
					childToRemove.Properties["PickNumber"] = 0;
				if (childToRemove.Properties.Exists(k => k.Name.EqualsICIC("LineCount")))
					childToRemove.Properties["LineCount"] = 0;
				var newBusinessItem = new BusinessItem();
				newBusinessItem.LicensePlates.AddRange(value.LicensePlates);
				List<LicensePlate> licencePlatesWithoutEmpty = null;
				// Each license plate's first child drops its line with the same item code and WMS
				// line number, so plate contents stay in step with the document's lines.
				licencePlatesWithoutEmpty = DocumentsTools.IterateActionOverItemsLicencePlates(newBusinessItem, licencePlatesWithoutEmpty, (stu) =>
				{
					var emptyItem = stu.Childs[0].Properties.Where(k => k["ItemCode"] == itemCode && k["WMSLineNum"] == wmsLineNum).FirstOrDefault();
					if (emptyItem != null)
						stu.Childs[0].Properties.Remove(emptyItem);
					return false;
				});

			}
			DocumentsTools.SetTitleInfo(value);
			// childToRemove is still null here when no line matched wmsLineNum.
			ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.twmsReturn, value, childToRemove, c);
			response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
			return response;
		}
		#endregion
	}
}
