/*
 * Handles inventory-transfer PUT actions on a business item held in a server-side cache. Each
 * action swaps the posted item for its cached copy, changes it, usually stores it back, and
 * returns a thinned copy as JSON. LoadDraft reads a draft file into a new item and records a
 * work-in-progress path. RestoreCurrentDraft later passes that path back to the draft manager to
 * stop work on the draft. OpenArea and CloseArea switch an area flag on the cached header, and a
 * static helper runs SU decomposition on clones of license plates.
 */
using Microsoft.Win32.SafeHandles;
using NLog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Http;

using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;

using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Tools;
using CylaLia.Base;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.BusinessItem;
using Force.DeepCloner;

namespace CylaLia.WebAPI.Controllers
{
	[TimeActionFilter]
			[Base.HttpTools.SemaphorFilterActions]
	public partial class InventoryTransfersController : BaseController
	{
		[HttpPut]
		[Route("api/inventorytransfer/LoadDraft")]
		public HttpResponseMessage LoadDraft(BusinessItem value)
		{
			HttpResponseMessage ret = new HttpResponseMessage(HttpStatusCode.OK);
			IBOCacheService BOCache = RootWorkItem.Services.Get<IBOCacheService>();
			// Later reads use the cached copy in place of the posted values.
			value = BOCache.GetCachedBO(value);
			string fullFilePath = value["WMSDraftFullFilePath"];
			if (string.IsNullOrEmpty(fullFilePath))
				return ResponseTools.GetErrorResponse("Draft path empty");
			// A null result ends the request before anything is written to the cache.
			BusinessItem draftItem = DocumentsTools.Draft.Manager.LoadDraftFromFileToBO(fullFilePath);
			if (draftItem==null)
				return ResponseTools.GetErrorResponse("Draft not loaded correctly");
			
			draftItem["WMSDraftFullFilePath"] = fullFilePath;			
			// The loaded draft is a new item, so the path and the CacheId are copied from the
			// cached item it takes over from.
			draftItem["CacheId"] = value["CacheId"];

			draftItem["ShowDrafts"] = true;
			draftItem["ShowRequest"] = false;
			draftItem["ShowWarehouses"] = false;
			string filePath;
			string errorMSG;
			// On failure errorMSG holds the reason sent to the client, and the cache is still
			// unchanged because UpdateBO has not run yet.
			var task = DocumentsTools.Draft.Manager.StartWorkingWithDraftFile(fullFilePath, out filePath, out errorMSG);
			if (!task)
				return ResponseTools.GetErrorResponse(errorMSG);
			draftItem["WMSDraftWorkInProgressPath"] = filePath;

			BOCache.UpdateBO(draftItem);
			// Thinning comes after storing, so the cache keeps the full item while the response
			// carries the reduced one.
			draftItem = BOCache.ThinnerBO(draftItem);
			ret.Content = new ObjectContent<BusinessItem>(draftItem, new JsonMediaTypeFormatter());
			return ret;
		}

		[HttpPut]
		[Route("api/InventoryTransfer/RestoreCurrentDraft")]
		public HttpResponseMessage RestoreCurrentDraft(BusinessItem value)
		{
			HttpResponseMessage ret = new HttpResponseMessage(HttpStatusCode.OK);
			IBOCacheService BOCache = RootWorkItem.Services.Get<IBOCacheService>();
			value = BOCache.GetCachedBO(value);
			string fullFilePath = value["WMSDraftWorkInProgressPath"];

			// With no recorded work-in-progress path there is nothing to stop, and the item is
			// returned as it is.
			if (!string.IsNullOrEmpty(fullFilePath))
			{
				string errorMSG;
				var task = DocumentsTools.Draft.Manager.StopWorkingWithDraftFile(fullFilePath, out errorMSG);
				if (!task)
					return ResponseTools.GetErrorResponse(errorMSG);
			}

			// Nothing is written back to the cache here, so the cached item keeps its
			// WMSDraftWorkInProgressPath.
			value = BOCache.ThinnerBO(value);
			ret.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
			return ret;
		}

		/// <summary>
		/// Builds one ReturnDecomp for each license plate that has no "Save" header property.
		/// </summary>
		static List<ReturnDecomp> GetListExistingDecomposedSU(BusinessItem value)
		{
			List<ReturnDecomp> ret = new List<ReturnDecomp>();
			foreach (LicensePlate su in value.LicensePlates.Where((prp) => !prp.Header.Exists((k) => k.Name.EqualsICIC("Save"))))
			{
				// Decomposition runs on a deep clone inside a temporary item, so the plates of
				// value are not altered.
				var sucopy = su.DeepClone();
				SUDecompose decomposer = SUDecompose.Manager;
				BusinessItem tempSu = new BusinessItem();
				tempSu.LicensePlates.Add(sucopy);
				List<SubBusinessItemContainer> lines = null;
				// Collects lines whose SelectedQty exists and differs from Quantity. If every line
				// has Quantity 5 and SelectedQty 5, the list is empty and SUFullyPicked is true.
				lines = DocumentsTools.IterateActionOverItemsLicencePlates(tempSu, lines, (kk) =>
				{
					return kk.Properties.Exists((k) => k.Name.EqualsICIC("SelectedQty")) && kk["Quantity"] != kk["SelectedQty"];

				});
				sucopy["SUFullyPicked"] = lines.Count == 0;
				decomposer.UpdateSUContentOverActionsAtTransactionEnd(tempSu);
				decomposer.MoveItemsWhenChangedSU(tempSu);

				List<string> lstDecompose = SUDecompose.Manager.GetListToDetach(tempSu);
				// When nothing must be detached, the temporary item stands as both the decomposed
				// set and the SU.
				if (lstDecompose.Count > 0)
					ret.Add(decomposer.DoDecompose(tempSu, lstDecompose));
				else
					ret.Add(new ReturnDecomp { susDecomposed = tempSu, su = tempSu });
			}


			return ret;
		}

		[HttpPut]
		[Route("api/InventoryTransfers/CloseArea")]
		public HttpResponseMessage CloseArea([FromBody]BusinessItem item, bool ignoreQuestion = false)
		{
			IBOCacheService BOCache = RootWorkItem.Services.Get<IBOCacheService>(); ;
			item = BOCache.GetCachedBO(item);
			item.Header["EnableArea"] = false;
			item.Header["AreaInfo"] = string.Empty;
			BOCache.UpdateBO(item);

			item = BOCache.ThinnerBO(item);
			HttpResponseMessage ret = new HttpResponseMessage(HttpStatusCode.OK);
			ret.Content = new ObjectContent<BusinessItem>(item, new JsonMediaTypeFormatter());
			return ret;
		}


		[HttpPut]
		[Route("api/InventoryTransfers/OpenArea")]
		public HttpResponseMessage OpenArea([FromBody]BusinessItem to, bool skipAreaCode = false)
		{
			IBOCacheService BOCache = RootWorkItem.Services.Get<IBOCacheService>();
			to = BOCache.GetCachedBO(to);

			to.Header["EnableArea"] = true;
			// With skipAreaCode true, only EnableArea is set, and the area code and info stay as
			// they were.
			if (!skipAreaCode)
			{
				// The header ItemCode is used if present. Otherwise the code is the trimmed
				// ItemCode of the first child's line whose WMSLineNum matches the item's
				// WMSLineNum.
				to.Header["EnableAreaCode"] = !string.IsNullOrEmpty(to.Header["ItemCode"]) ? to.Header["ItemCode"] : to.Childs[0].Properties.FirstOrDefault((k) => k["WMSLineNum"] == Convert.ToInt32(to["WMSLineNum"])).GetValue<string>("ItemCode").Trim();

				LicensePlate su = DocumentsTools.FindLicencePlate(to, to.Header.GetValue<string>("EnableAreaCode").Trim());

				var tmp = new SubBusinessItemContainer();
				// The SU header is copied into a temporary container, which the config reader
				// fills for the header's TransactionWMS type.
				tmp.Properties.AddRange(su.Header);

				CylaLia.Tools.Documents.TransactionWMS transHeaderTransactionWMS = (CylaLia.Tools.Documents.TransactionWMS)to.Header.GetValue<int>("TransactionWMS");

				CylaLia.Base.Managers.NewSUHeaderConfigReader.LoadNewSUHeaderValueToHeader(transHeaderTransactionWMS, to, tmp, base.Connection, su.UserFields);

				// AreaInfo is set only when empty, so code "A1" gives "SU: A1" and existing text
				// is kept.
				if (string.IsNullOrEmpty(to["AreaInfo"]))
				{
					to["AreaInfo"] =string.Format("SU: {0}", to["EnableAreaCode"]);
				}

			}

			
			HttpResponseMessage ret = new HttpResponseMessage(HttpStatusCode.OK);
			BOCache.UpdateBO(to);
			to = BOCache.ThinnerBO(to);
			ret.Content = new ObjectContent<BusinessItem>(to, new JsonMediaTypeFormatter());
			return ret;
		}
	}
}
