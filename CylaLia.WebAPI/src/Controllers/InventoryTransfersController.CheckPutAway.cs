/*
 * Handles put-away checks and resets for an inventory transfer held as a BusinessItem. Each
 * endpoint first replaces the posted item with the object returned by the BO cache service, and
 * all later steps work on that returned object. CheckPutAway reads the detail lines of the second
 * child and succeeds only when every line's put quantity equals its quantity. It writes nothing
 * back. ClearPutAway asks for confirmation first. On a repeat call with ignoreQuestion set, it
 * removes the put-away child, blanks destination fields on lines, license plates and the header,
 * saves the result to the cache and returns the thinned form. CleanPutAwayNonExistingSU prunes
 * put-away entries whose SUCode is not among the SU entries of the first child.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using Newtonsoft.Json;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
                                                                                               {
                                                                                               	public partial class InventoryTransfersController : BaseController
                                                                                               	{
                                                                                                		/// <summary>
                                                                                                		/// Drops every PutAwayItems entry whose SUCode no SU
                                                                                                		/// entry of the first child carries. For example, if
                                                                                                		/// the first child holds SU codes A and B and the
                                                                                                		/// put-away entries carry A and C, then C is removed
                                                                                                		/// and A stays. If the first child has no SU entries,
                                                                                                		/// the code list is empty and nothing is removed, so
                                                                                                		/// an empty source never wipes the put-away list.
                                                                                                		/// </summary>
                                                                                                		private static void CleanPutAwayNonExistingSU(BusinessItem item)
                                                                                                		{
                                                                                                			// Child Ids are compared with EqualsICIC against
                                                                                                			// "PutAwayItems", and only the first match is used.
                                                                                                			// If no child matches, putawayItems stays null and
                                                                                                			// the null-conditional removal below does nothing.
                                                                                                			var putawayItems = item?.Childs
                                                                                                				.Where(k => k.Id.EqualsICIC("PutAwayItems"))
                                                                                                				.FirstOrDefault();
                                                                                                			var putawayContainers = putawayItems?
                                                                                                				.Properties
                                                                                                				.Where(k => k.Properties.Exists(w => w.Name.EqualsICIC("ItemType")) && k["ItemType"] == "SU")
                                                                                                				.ToList();

                                                                                                			// An entry counts as an SU container only if it has
                                                                                                			// an ItemType property whose value is "SU". The
                                                                                                			// Exists check comes first, so entries without
                                                                                                			// ItemType are excluded before their ItemType is
                                                                                                			// read.
                                                                                                			var batchInventoryContainers = item?.Childs[0]
                                                                                                				.Properties
                                                                                                				.Where(k => k.Properties.Exists(w => w.Name.EqualsICIC("ItemType")) && k["ItemType"] == "SU")
                                                                                                				.ToList();
                                                                                                			// The SUCode values of the first child's SU entries
                                                                                                			// form the keep-list. Duplicates do no harm because
                                                                                                			// the list is only queried with Contains.
                                                                                                			var itemsSUsCodes = batchInventoryContainers?.Select(k => k.GetValue<string>("SUCode")).ToList();


                                                                                                			// The removal is not limited to SU entries. Any
                                                                                                			// put-away entry that has an SUCode property is
                                                                                                			// dropped when its code is missing from the
                                                                                                			// keep-list, and entries with no SUCode property are
                                                                                                			// always kept. Contains uses exact, case-sensitive
                                                                                                			// string equality, so "su1" does not match "SU1".
                                                                                                			if (itemsSUsCodes.Any())
                                                                                                				putawayItems?.Properties?.RemoveAll(k => k.Properties.Exists(w => w.Name.EqualsICIC("SUCode")) && !itemsSUsCodes.Contains(k.GetValue<string>("SUCode")));
                                                                                                		}

                                                                                                		/// <summary>
                                                                                                		/// PUT endpoint that confirms every detail line has
                                                                                                		/// been fully put away before the client moves on. It
                                                                                                		/// returns the item on success and a plain-text error
                                                                                                		/// otherwise.
                                                                                                		/// </summary>
                                                                                                		[HttpPut]
                                                                                                		[Route("api/InventoryTransfers/checkputaway")]
                                                                                                		public HttpResponseMessage CheckPutAway([FromBody] BusinessItem item)
                                                                                                		{
                                                                                                			var boCacheService = RootWorkItem.Services.Get<IBOCacheService>();
                                                                                                			// The parameter is reassigned, so the quantity check
                                                                                                			// and the serialized response both use the cached
                                                                                                			// object, not the posted body.
                                                                                                			item = boCacheService.GetCachedBO(item);

                                                                                                			bool hasItemsWithoutLocation = false;
                                                                                                			// Childs[1] is read as the detail lines. The loop
                                                                                                			// stops at the first mismatch. If Properties is
                                                                                                			// empty, the flag stays false and the request
                                                                                                			// succeeds. For example, Quantity 10 with
                                                                                                			// PutQuantity 10 passes, while Quantity 10 with
                                                                                                			// PutQuantity 6 sets the flag and breaks.
                                                                                                			foreach (var itemDetailsContainer in item.Childs[1].Properties)
                                                                                                			{
                                                                                                				// Both values are cast to decimal before comparing,
                                                                                                				// so the test is numeric: 5 and 5.0 compare equal.
                                                                                                				var targetQuantity = (decimal)itemDetailsContainer["Quantity"];
                                                                                                				if (targetQuantity != (decimal)itemDetailsContainer["PutQuantity"])
                                                                                                				{
                                                                                                					hasItemsWithoutLocation = true;
                                                                                                					break;
                                                                                                				}
                                                                                                			}
                                                                                                			if (hasItemsWithoutLocation)
                                                                                                			{
                                                                                                				// An incomplete put-away is reported as status 500
                                                                                                				// with the translated message as plain text, not as
                                                                                                				// a JSON body.
                                                                                                				var errorResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
                                                                                                				errorResponse.Content = new StringContent(Translator.Translate("Not all Items have set destination location."));
                                                                                                				return errorResponse;
                                                                                                			}
                                                                                                			else
                                                                                                			{
                                                                                                				var response = new HttpResponseMessage(HttpStatusCode.OK);
                                                                                                				// Success returns the whole cached item as JSON.
                                                                                                				// Nothing is passed to UpdateBO here, so the cache
                                                                                                				// is left as it was.
                                                                                                				response.Content = new StringContent(JsonConvert.SerializeObject(item));
                                                                                                				return response;
                                                                                                			}
                                                                                                		}

                                                                                                		/// <summary>
                                                                                                		/// Clears all put-away destinations from a transfer
                                                                                                		/// in two calls. The first call asks the user to
                                                                                                		/// confirm, and the second call, with ignoreQuestion
                                                                                                		/// true, performs the reset.
                                                                                                		/// </summary>
                                                                                                		[HttpPut]
                                                                                                		[Route("api/InventoryTransfers/clearputaway")]
                                                                                                		public HttpResponseMessage ClearPutAway([FromBody] BusinessItem item, bool ignoreQuestion = false)
                                                                                                		{
                                                                                                			var boCacheService = RootWorkItem.Services.Get<IBOCacheService>();
                                                                                                			item = boCacheService.GetCachedBO(item);

                                                                                                			HttpResponseMessage responseObj;
                                                                                                			// Without ignoreQuestion, the method returns a
                                                                                                			// confirmation response before changing the item or
                                                                                                			// the cache. Only a repeat call with ignoreQuestion
                                                                                                			// set to true reaches the reset below.
                                                                                                			if (!ignoreQuestion)
                                                                                                			{
                                                                                                				var message = Translator.Translate("Are you sure to clear Put away items?");
                                                                                                				var denyLabel = Translator.Translate("No");
                                                                                                				var confirmLabel = Translator.Translate("Yes");
                                                                                                				var cancellLabel = String.Empty;

                                                                                                				// The confirmation carries the translated question
                                                                                                				// and Yes and No labels, with the cancel label
                                                                                                				// passed as an empty string.
                                                                                                				responseObj = ResponseTools.GetConfirmationResponse(message, confirmLabel, denyLabel, cancellLabel);
                                                                                                				return responseObj;
                                                                                                			}
                                                                                                			// Removing the PutAwayItems child as a whole
                                                                                                			// discards all of its put-away entries at once. If
                                                                                                			// no such child exists, the list of children is left
                                                                                                			// unchanged.
                                                                                                			var putawayItemsBIChildProperty = item.Childs
                                                                                                						.Where(k => k.Id.EqualsICIC("PutAwayItems"))
                                                                                                						.FirstOrDefault();

                                                                                                			if (putawayItemsBIChildProperty != null)
                                                                                                				item.Childs.Remove(putawayItemsBIChildProperty);

                                                                                                			// Childs[0] is read after the removal, so it indexes
                                                                                                			// the child list as it stands once PutAwayItems is
                                                                                                			// gone. Each of its lines loses its target warehouse
                                                                                                			// and bin.
                                                                                                			foreach (var line in item.Childs[0].Properties)
                                                                                                			{
                                                                                                				line["ToBinAbs"] = string.Empty;
                                                                                                				line["ToBinCode"] = string.Empty;
                                                                                                				line["ToWhsCode"] = string.Empty;
                                                                                                			}

                                                                                                			// License plates get the same three destination
                                                                                                			// fields blanked as the lines, so no plate keeps a
                                                                                                			// target bin after the reset.
                                                                                                			item.LicensePlates.ForEach(k =>
                                                                                                			{
                                                                                                				k["ToWhsCode"] = string.Empty;
                                                                                                				k["ToBinAbs"] = string.Empty;
                                                                                                				k["ToBinCode"] = string.Empty;
                                                                                                			});


                                                                                                			// The header is blanked too, including ToWhsDisplay,
                                                                                                			// which the lines and plates do not carry here.
                                                                                                			item["ToWhsCode"] = string.Empty;
                                                                                                			item["ToBinAbs"] = string.Empty;
                                                                                                			item["ToBinCode"] = string.Empty;
                                                                                                			item["ToWhsDisplay"] = string.Empty;
                                                                                                			// PutAwaySelectedBinAbs is set to "-1" rather than
                                                                                                			// to an empty string like the other fields.
                                                                                                			item["PutAwaySelectedBinAbs"] = "-1";
                                                                                                			responseObj = new HttpResponseMessage(HttpStatusCode.OK);

                                                                                                			// UpdateBO receives the full cleared item before
                                                                                                			// ThinnerBO runs, so the cache keeps the complete
                                                                                                			// object and only the response uses ThinnerBO's
                                                                                                			// result. Swapping the two calls would hand
                                                                                                			// ThinnerBO's returned object to UpdateBO.
                                                                                                			boCacheService.UpdateBO(item);
                                                                                                			item = boCacheService.ThinnerBO(item);
                                                                                                			// The response body is the JSON of the object
                                                                                                			// ThinnerBO returned, with status 200 set when the
                                                                                                			// response was created above.
                                                                                                			responseObj.Content = new StringContent(JsonConvert.SerializeObject(item));
                                                                                                			return responseObj;
                                                                                                		}
                                                                                                	}
}
