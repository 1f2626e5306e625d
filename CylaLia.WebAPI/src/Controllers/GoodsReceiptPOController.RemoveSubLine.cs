/*
 * Handles a PUT request that removes one serial sub-line from a goods receipt PO line held in the
 * client's business item model. The first call only returns a translated Yes/No confirmation. A
 * repeat call with ignoreQuestion set removes the matching sub-line and bin allocation, then
 * recalculates quantities, updates the title info and returns the updated parent as JSON.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions.Http;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Tools;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
	public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
	{
		[HttpPut]
		[Route("api/GoodsReceiptPO/RemoveSubLine")]
		public HttpResponseMessage RemoveSubLine([FromBody]BusinessItemPlaceholder value, bool ignoreQuestion = false)
		{
			var message = new HttpResponseMessage(HttpStatusCode.OK);

			WMSConnection connection = Request.GetWMSConnection(true);
			// Get Request parameters
			var parent = value.BusinessItems[0];
			// The body must hold at least two items: index 0 is the parent document and index 1 is
			// the sub-line picked for removal.
			var item = value.BusinessItems[1];

			dynamic subLineNum = (int)item.Header["SubLineNum"];
			var headerWMSLineNum = parent.Childs[0].Properties.FirstOrDefault(property => property.ContainerID == "HEADER");
			// Both lookups search the HEADER container of the first child by SubLineNum, so either
			// one may be null when nothing matches.
			var childSubLine = parent.Childs[0].Properties.FirstOrDefault(property => property.ContainerID == "HEADER").SubLines.FirstOrDefault(subLine => subLine["SubLineNum"] == subLineNum);
			var childBinAllocations = parent.Childs[0].Properties.FirstOrDefault(property => property.ContainerID == "HEADER").BinAllocations.FirstOrDefault(binAllocate => binAllocate["SubLineNum"] == subLineNum);
			dynamic itemCode = headerWMSLineNum["ItemCode"];
			dynamic wmsLineNum = item["WMSLineNum"];
			dynamic distNumber = item["DistNumber"];

			if (!ignoreQuestion)
			{
				// The serial number is put into the sentence before it is translated.
				string Question = this.Translator.Translate(string.Format("Are you sure to delete Serial '{0}' from the list ?",item["DistNumber"]));
				string no = Translator.Translate("No");
				string yes = Translator.Translate("Yes");
				return Tools.ResponseTools.GetConfirmationResponse(Question, yes, no, "");
			}
			else
			{

				// Remove object
				headerWMSLineNum.BinAllocations.Remove(childBinAllocations);
				headerWMSLineNum.SubLines.Remove(childSubLine);

				if (childSubLine == null)
				{
					var modelLicencePlates = new BusinessItem();
					modelLicencePlates.LicensePlates.AddRange(parent.LicensePlates);
					List<LicensePlate> licensePlates = null;

					licensePlates = DocumentsTools.IterateActionOverItemsLicencePlates(modelLicencePlates, licensePlates, i => false);
				}
				else
				{
					// Decrease line quantity.	
					headerWMSLineNum["Quantity"] -= 1;

					// All lines need reordering.
					DocumentsTools.RenumerateLines(headerWMSLineNum.BinAllocations);
					// Sub-lines and bin allocations are paired by SubLineNum, so both lists are
					// renumbered together.
					DocumentsTools.RenumerateLines(headerWMSLineNum.SubLines);
				}

				// Revaluation of quantities.
				var helper = new HelperQty(parent, headerWMSLineNum.Properties, Connection, headerWMSLineNum["ItemCode"], item.Header["WMSLineNum"]);

				// Quantities are recalculated whichever branch ran above.
				helper.SetQuantityProperty();

				DocumentsTools.SetTitleInfo(parent);

				// The modified parent is returned as the response body.
				message.Content = new ObjectContent<BusinessItem>(parent, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
				return message;
			}
		}

	}
}
