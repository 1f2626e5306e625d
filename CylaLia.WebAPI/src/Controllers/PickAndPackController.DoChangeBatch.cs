/*
 * Provides two pick-and-pack helpers for a BusinessItem whose first child holds the pick lines.
 * One finds or creates the line that a pick line should use for a target bin, appending an emptied
 * clone when no matching line exists. The other, an HTTP PUT endpoint, switches the item into
 * batch-change mode, keeps the current bin and batch number as source values, and returns the
 * updated item as JSON.
 */
#region using CylaLia.Base;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.BaseLayer;
using CylaLia.Connection;
using CylaLia.Core2;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WMS.API;
using Force.DeepCloner;
using Hangfire;
using Hangfire.Common;
using Newtonsoft.Json;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
#endregion

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
        #region API
        /// <summary>
        /// Returns the line matching WMSLineNum when bins are disabled. Otherwise it returns a
        /// sibling line for the same pick entry, pick line, item and UoM that is already assigned
        /// to binAbsEntry and not marked UnAssigned, or it adds a new line to parent and returns
        /// that.
        /// </summary>
        private static SubBusinessItemContainer GetAddLineFromParent(WMSConnection conn, BusinessItem parent, bool binEnabled, int binAbsEntry, int WMSLineNum)
        {
            var copy = parent.Childs[0].Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == WMSLineNum);


            int pickAbsEntry = (int)copy["PickAbsEntry"];
            int pickLineNum = (int)copy["PickLineNum"];
            string itemCode = (string)copy["ItemCode"];
            string uom = (string)copy["UoM"];



            if (!binEnabled)
                return copy;

            var __copy = parent.Childs[0].Properties.FirstOrDefault(l =>
                                                                     l.GetValue<int>("PickAbsEntry") == pickAbsEntry &&
                                                                     l.GetValue<int>("PickLineNum") == pickLineNum &&
                                                                     !l.Properties.Exists(k => k.Name.EqualsICIC("UnAssigned")) &&
                                                                     l.GetValue<string>("ItemCode") == itemCode &&
                                                                     l.GetValue<string>("UoM") == uom &&
                                                                     l.Properties.Exists(k => k.Name.EqualsICIC("PKL2BinAbs")) &&
                                                                     l.GetValue<int>("PKL2BinAbs") == binAbsEntry);

            if (__copy != null)
                return __copy;


            // Cloning leaves the source line unchanged. Allocations, sublines and quantity are
            // reset so the new line starts empty. For example, with existing WMSLineNum values 1,
            // 2 and 5, the clone gets 6.
            copy = copy.DeepClone();

            copy.BinAllocations.Clear();
            copy.SubLines.Clear();
            copy["WMSLineNum"] = parent.Childs[0].Properties.Max(k => k.GetValue<int>("WMSLineNum")) + 1;
            copy["QtyShowSU"] = string.Empty;

            copy["PKL2BinAbs"] = binAbsEntry;
            copy["FirstLocation"] = WarehouseExtensions.BinCode(conn, binAbsEntry);

            copy["Quantity"] = 0;

            copy.Properties.RemoveAll(k => k.Name.EqualsICIC("UnAssigned"));
            parent.Childs[0].Properties.Add(copy);


            return copy;
        }

        [HttpPut]
        [Route("api/PickAndPack/DoChangeBatch")]
        public HttpResponseMessage DoChangeBatch(BusinessItem bi)
        {
            var result = new HttpResponseMessage(HttpStatusCode.OK);
            bi["ShowBatchQueue"] = true;
            bi["DoFastScan"] = false;
            if (bi["BinEnabled"])
                bi["ShowBinSelection"] = true;

            bi["ChangeBatch"] = true;
            // The current bin and batch are saved as source values before DistNumber is cleared,
            // so the previous values remain available after it is emptied.
            bi["BinAbsEntrySrc"] = bi["BinAbsEntry"];
            bi["DistNumberSrc"] = bi["DistNumber"];
            bi["DistNumber"] = "";
            bi["ChangeDistNumber"] = true;
            result.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return result;
        }

        #endregion
    }
}
