/*
 * Works out storage-unit details for goods receipt lines and decides whether automatic
 * storage-unit handling applies to a document. The static helper reads the storage unit from a
 * location text marked "In SU:", then walks that license plate's first child to fill the caller's
 * ref slots with the matching line, sub-line and bin allocation. The PUT endpoint sets an
 * "AutoSUEnabled" flag on the posted item and echoes the item back as JSON.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class GoodsReceiptPOController : CylaLia.Base.BaseController
    {
        /// <summary>
        /// Returns the text after the last "In SU:" marker, or empty; it searches only when
        /// childSubLine is null on entry, and the ref slots change only along the successful lookup
        /// path.
        /// </summary>
        private static string ChangeToItemFromSUWhenInSU(BusinessItem parent, BusinessItem item ,ref SubBusinessItemContainer itm, ref SubBusinessItemContainer childSubLine, ref SubBusinessItemContainer  childBinAllocations)
        {
            string ret = string.Empty;
            if(childSubLine == null)
            {
                
                // If Location lacks the marker, DefaultBinCode is searched instead; if that also
                // lacks it, inSUidx is -1 and nothing changes.
                string locationcolumn = item.GetValue<string>("Location").Contains("In SU:") ? "Location" : "DefaultBinCode";
                var inSUidx = item.GetValue<string>(locationcolumn).LastIndexOf("In SU:");
                if (inSUidx >= 0)
                {
                    // Example: "BIN-01 In SU:SU42" yields "SU42".
                    ret = item.GetValue<string>(locationcolumn).Substring(inSUidx + ("In SU:").Length);
                    if (!string.IsNullOrEmpty(ret))
                    {
                        LicensePlate lp = DocumentsTools.FindLicencePlate(parent, ret);
                        if (lp != null)
                        {
                            // Items of type "None" are matched by ItemCode, all others by
                            // DistNumber.
                            string distNumber = item["Type"] != "None" ? item.GetValue<string>("DistNumber") : item.GetValue<string>("ItemCode");
                            itm = lp.Childs[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == item["WMSLineNum"]);

                            childSubLine = itm?.SubLines.FirstOrDefault(prp => prp.GetValue<string>("DistNumber").EqualsICIC(distNumber));

                            if (childSubLine != null)
                            {
                                var lineId = childSubLine["LineId"];
                                // The bin allocation is tied to the sub-line through its LineId.
                                childBinAllocations = itm.BinAllocations.FirstOrDefault(prp => prp["LineId"] == lineId);
                            }
                        }
                    }
                }
            }
            return ret;
        }
    
      
        [HttpPut]
        [Route("api/GoodsReceiptPO/checkautosu")]
        public HttpResponseMessage CheckAutoSU([FromBody] BusinessItem item)
        {
            var conn = Connection;
            if (item.UserFields.Exists(k => k.Name.EqualsICIC("CTSPWhsCode")))
            {
                // A true EnableArea header turns the flag on without any warehouse checks.
                if (item.Header.Exists(k => k.Name.EqualsICIC("EnableArea")) && item["EnableArea"])
                {
                    item["AutoSUEnabled"] = true;
                }
                else
                {
                    string Whs = (string)item.UserFields["CTSPWhsCode"];
                    int BinAbsEntry = item.UserFields.Exists(k => k.Name.EqualsICIC("CTSPBinAbsEntry")) ? (int)item.UserFields["CTSPBinAbsEntry"] : 0;
                    bool binEnabled = !string.IsNullOrEmpty(Whs) && conn.BinEnabled(Whs);
                    // Example: warehouse "01" with bins enabled and BinAbsEntry 0 gives false even
                    // when the configuration value is true.
                    item["AutoSUEnabled"] = !string.IsNullOrEmpty(Whs) && (!binEnabled || (binEnabled && BinAbsEntry > 0)) && CustomConfiguration.ReadBoolValue("GRPOSkipStorageUnitDetails");
                }
            }
            else
            {
                item["AutoSUEnabled"] = false;
            }
            // Always answers 200, with the whole item serialized, flag included.
            HttpResponseMessage responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            responseMessage.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(item));

            return responseMessage;
        }
    }
}
