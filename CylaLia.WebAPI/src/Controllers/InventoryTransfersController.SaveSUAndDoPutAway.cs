/*
 * Exposes the storage-unit and put-away HTTP PUT endpoints of the inventory transfers controller.
 * Saving a storage unit optionally fires a background notification and echoes the posted item.
 * Printing looks up the unit's DocEntry by its code and sends it to the named printer. Both
 * put-away routes resolve the posted business item through the cache service, then hand it to the
 * three-argument DoPutAway overload.
 */
using Newtonsoft.Json;

using System.Net;
using System.Net.Http;

using System.Threading.Tasks;
using System.Web.Http;
using CylaLia.WebAPI.Model.Printer;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WMS.API.BOCache;
using CylaLia.Base;
using CylaLia.Base.HttpTools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Collections.Concurrent;
using System.Data.SqlTypes;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using System;
using CylaLia.Configuration;
using OpenNETCF.IoC;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    [SemaphorFilterActions]
    public partial class InventoryTransfersController: BaseController {
        #region SU

        [HttpPut]
        [Route("api/InventoryTransfers/savesu", Name = "savesu")]
        public HttpResponseMessage SaveSU([FromBody]BusinessItem baseSU, string printerName)
        {
            // A notification is sent only when the Parent field is non-empty. It runs on a task
            // that is never awaited, so the response returns without waiting and no exception from
            // Send reaches this method. In every case the posted item is echoed back unchanged.
            if (!string.IsNullOrEmpty(baseSU["Parent"]))
            {
                var task = Task.Run(() => { AddToSUNotificationService.Instance.Send(new PlainDocument() { ObjectKey = "Parent", DocEntry = baseSU.DocEntry }); });
            }
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(baseSU)) };
        }

        [HttpPut]
        [Route("api/InventoryTransfers/printsu", Name = "printsu")]
        public HttpResponseMessage PrintSU([FromBody]BusinessItem baseSU, string printerName)
        {
            WMSConnection connection = Connection;
            string suCode = baseSU.Header["SUCode"];
            // Single quotes are doubled so the code can sit inside the SQL string literal, and a
            // null code becomes empty. For example, A'1 becomes A''1.
            string safeSuCode = (suCode ?? string.Empty).Replace("'", "''");
            int docEntry = connection.ExecuteScalar<int>(string.Format("SELECT \"DocEntry\" FROM \"@CT_WMS_OSTU\" WHERE \"U_Code\" = '{0}' ", safeSuCode));
            var printer = new Printer(DocumentType.StorageUnit, connection, printerName, false, default(PrinterDataType), null);
            printer.PrintAfterAddDoc(docEntry, "", 1, true);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonConvert.SerializeObject(baseSU)) };
        }

        #endregion

        [HttpPut]
        [Route("api/InventoryTransfers/scan/DoPutAway")]
        public HttpResponseMessage DoPutAway([FromBody]ScannerPlaceholder scannerData, bool skip = false)
        {
            IBOCacheService cacheService = RootWorkItem.Services.Get<IBOCacheService>();
            // The posted item is swapped for the one the cache service returns before delegating,
            // so both routes run the same put-away logic on the cached object.
            scannerData.BusinessItem = cacheService.GetCachedBO(scannerData.BusinessItem);
            return DoPutAway(scannerData.BusinessItem, cacheService, skip);
        }

        [HttpPut]
        [Route("api/InventoryTransfers/DoPutAway")]
        public HttpResponseMessage DoPutAwayEntryPoint([FromBody]BusinessItem item, bool skip = false)
        {
            IBOCacheService cacheService = RootWorkItem.Services.Get<IBOCacheService>();
            // This route accepts a bare business item instead of scanner data but resolves it
            // through the cache the same way.
            item = cacheService.GetCachedBO(item);
            return DoPutAway(item, cacheService, skip);
        }
    }
}
