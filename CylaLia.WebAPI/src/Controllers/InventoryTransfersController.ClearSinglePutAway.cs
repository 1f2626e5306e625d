/*
 * Clears the put-away of one line on a cached inventory transfer object over a PUT request. Unless
 * ignoreQuestion is set, it only returns a confirmation prompt. Otherwise it finds the first
 * put-away line whose ItemCode and WMSLineNum match the second posted item's header. It resets
 * that line's bins, sublines and progress fields and removes the destination bin from the license
 * plate whose SUCode equals the posted ItemCode. It then recomputes PutAwaySelectedBinAbs, stores
 * the object back in the cache and returns a thinned copy as JSON.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using OpenNETCF.IoC;
using SAPbobsCOM;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : CylaLia.Base.BaseController
    {
        [HttpPut,Route("api/InventoryTransfers/clearsingleputaway")]
        public HttpResponseMessage ClearSinglePutAway([FromBody] BusinessItemPlaceholder items, bool ignoreQuestion = false)
        {
            // Nothing is cleared until the request carries ignoreQuestion=true.
            if (!ignoreQuestion)
            {
                var msg = Translator.Translate("Are you sure to clear Put away items?");
                var no = Translator.Translate("No");
                var yes = Translator.Translate("Yes");
                return ResponseTools.GetConfirmationResponse(msg, yes, no);
            }

            var bo = items.BusinessItems[0];
            var boCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            // The posted object is swapped for its cached version, so every edit below changes the
            // object that UpdateBO stores.
            bo = boCacheService.GetCachedBO(bo);
            var header = items.BusinessItems[1];
            //destination subline
            string suCode = header["ItemCode"];
            // ItemCode matches case-insensitively, WMSLineNum only by exact string equality.
            var putAwayLine = bo.Childs[1].Properties.FirstOrDefault(p => (p.Properties["ItemCode"].Equals(header.Header["ItemCode"], StringComparison.InvariantCultureIgnoreCase)) && (p.Properties["WMSLineNum"] == header.Header["WMSLineNum"]));
            var fromLine = bo.Childs[0].Properties.FirstOrDefault(p => (p.Properties["ItemCode"].Equals(header.Header["ItemCode"], StringComparison.InvariantCultureIgnoreCase)) && (p.Properties["WMSLineNum"] == header.Header["WMSLineNum"]));
            // With no match, the object is still saved and returned unchanged.
            if (putAwayLine != null)
            {
                putAwayLine.BinAllocations.Clear();
                putAwayLine.SubLines.Clear();
                putAwayLine["DisplayField4"] = $"{putAwayLine["UoM"]}";
                putAwayLine["Completed"] = "0";
                putAwayLine["DisplayQty"] = "0/1";
                var licensePlate = bo.LicensePlates.Where(x => x["SUCode"] == suCode).FirstOrDefault();
                if (licensePlate != null)
                {
                    // -1 with an empty code leaves the plate without a destination bin.
                    licensePlate["ToBinAbs"] = -1;
                    licensePlate["ToBinCode"] = string.Empty;
                }
                string selectedBinAbs = bo["PutAwaySelectedBinAbs"];
                // Runs after the line and plate resets so the recomputed value reflects them.
                var newSelectedBinAbs = this.UpdatePutAwaySelectedBinAbs(bo.Childs[1].Properties, bo.LicensePlates, selectedBinAbs, -1);
                bo["PutAwaySelectedBinAbs"] = newSelectedBinAbs;
            }


            var response = new HttpResponseMessage(HttpStatusCode.OK);
            boCacheService.UpdateBO(bo);
            // Thinning follows UpdateBO, so the cache keeps the full object and only the response
            // is reduced.
            bo = boCacheService.ThinnerBO(bo);
            response.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(bo));
            return response;
        }
    }
}
