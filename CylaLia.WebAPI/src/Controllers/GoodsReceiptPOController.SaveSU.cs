/*
 * Handles a PUT that takes a receipt item and a storage unit. When the unit names a parent license
 * plate, it flags that plate as stored and applies default warehouse and bin values, then returns
 * the receipt as JSON. A helper checks whether a batch or serial number is already taken, first
 * through DocumentsTools and then across every sub-line of the first child.
 */
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Force.DeepCloner;

using System.Data.Common;
using System.Threading.Tasks;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model.Placeholders;
using Newtonsoft.Json;
using CylaLia.ProcessForce.API;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Returns true if either check finds a match. The first check uses the sub-item's own
        /// DistNumber, and the second compares the given distNumber case-insensitively.
        /// </summary>
        private static bool IsAlreadyPickedDistNumber(BusinessItem to, SubBusinessItemContainer subItem, string distNumber)
        {
            string prop = subItem.GetValue<string>("DistNumber");
            bool exists = DocumentsTools.SUHasItemWithDistNumber(to, prop);

            if (!exists)
            {
                var allSubs = to.Childs[0].Properties.SelectMany(z => z.SubLines).ToList();
                // Sub-lines that have no DistNumber property are skipped before their value is
                // read.
                var filteredSubs = allSubs.Where(sub => sub.Properties.Exists(g => g.Name.EqualsICIC("DistNumber")) &&
                                        sub.GetValue<string>("DistNumber").EqualsICIC(distNumber));

                exists = filteredSubs.Any();
            }

            return exists;
        }

        [HttpPut, Route("api/GoodsReceiptPO/savesu", Name = "savesu2")]
        public HttpResponseMessage SaveSU(BusinessItemPlaceholder bis, string printerName)
        {
            // The placeholder must carry at least two items, or indexing throws: index 0 is the
            // receipt and index 1 is the storage unit.
            var receiveItem = bis.BusinessItems[0];
            var child = bis.BusinessItems[1];

            var baseSU = child.DeepClone();

            if (!string.IsNullOrEmpty(baseSU["Parent"]))
            {
                Task.Run(() =>
                {
                });
            }

            if (!string.IsNullOrEmpty(baseSU["Parent"]))
            {
                // Matches the plate by SSCC. If no plate matches, nothing is flagged, but the
                // default warehouse and bin are still applied.
                LicensePlate licensePlate = receiveItem.LicensePlates.Where(z => z.SSCC == baseSU["Parent"]).FirstOrDefault();

                if (licensePlate != null) licensePlate["InDb"] = true;

                SUAreaTools.SetDefaultWhsAndLocationOnFirst(Connection, receiveItem, child, child["whsCode"], child["BinAbs"]);
            }

            // The response returns the receipt item whether or not it was changed.
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(receiveItem))
            };
        }

    }
}
