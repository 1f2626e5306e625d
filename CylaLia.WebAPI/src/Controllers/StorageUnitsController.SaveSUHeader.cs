/*
 * Serves the HTTP PUT endpoints of the storage unit (SU) pick-and-pack flow: saving an SU header,
 * filling main UDFs, moving into a sub SU, validating SSCC, warehouse and bin, and copying
 * location data into a document. Most endpoints take a placeholder whose BusinessItems list holds
 * the document at index 0 and the SU or child at index 1. Each endpoint answers 200 with a JSON
 * body and signals a failed check by throwing. ValidateSSCC is shared by the SSCC endpoint and
 * CopyLocationData, and both get the document from the IBOCacheService found in
 * RootWorkItem.Services.
 */
using CylaLia.Base;

using CylaLia.Base.SU;
using CylaLia.Base.Tools.SSCC;


using CylaLia.Connection;

using CylaLia.Tools;

using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Placeholders;

using CylaLia.WebAPI.Tools;

using CylaLia.WebAPI.Tools.UDF;

using System.Net.Http;

using System.Web.Http;

using CylaLia.WebAPI.Model.TimeActionFilter;

using System.Web.Http.Results;

using CylaLia.BaseLayer;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base.Extensions.Warehouse;

using System;
using CylaLia.Base.Extensions;

using System.Linq;

using NLog;

using CylaLia.WMS.API.BOCache;

using OpenNETCF.IoC;


namespace CylaLia.WebAPI.Controllers
{
    public partial class StorageUnitsController : BaseController
    {
        /// <summary>
        /// Shared by every controller instance; ValidateDoubleDataType uses it to log the real
        /// parse failure before throwing a generic message.
        /// </summary>
        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");
        [HttpPut]
        [Route("api/su/saveSuHeader", Name = "SaveSUHeader")]
        public HttpResponseMessage SaveSUHeader(BusinessItemPlaceholder bis)
        {
            // The SU is saved through SUManager first, and its header values are then copied onto
            // the matching license plate of the document, so the document sent back matches what
            // was saved.
            HttpResponseMessage rsp = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            BusinessItem doc = bis.BusinessItems[0];
            BusinessItem su = bis.BusinessItems[1];
            WMSConnection con = Connection;


            SUManager m = new SUManager(con);
            m.UpdateSUHeader(su);

            var suCode = su["SUCode"];

            // The plate is looked up by the SU's SUCode; when no plate matches, nothing is copied
            // and the document is returned as sent.
            var licencePlateSu = (LicensePlate) DocumentsTools.FindLicencePlate(doc, suCode);

            if (licencePlateSu != null)
            {
                // Only these six header fields are copied to the plate; other header fields stay
                // as they were on the plate.
                licencePlateSu["SSCC"]     = su["SSCC"];
                licencePlateSu["BinAbs"]   = su["BinAbs"];
                licencePlateSu["BinCode"]  = su["BinCode"];
                licencePlateSu["GrossWgt"] = su["GrossWgt"];
                licencePlateSu["NetWgt"]   = su["NetWgt"];
                licencePlateSu["CardCode"] = su["CardCode"];

                // User fields are merged by name, ignoring case; for example, if the SU has U_A
                // and U_B and the plate has only u_a, the plate's u_a takes U_A's value and U_B is
                // added.
                su.UserFields.ForEach(userField =>
                                      {
                                          var oldUserField = licencePlateSu.UserFields.FirstOrDefault(k => k.Name.EqualsICIC(userField.Name));
                                          if (oldUserField != null)
                                              oldUserField.Value = userField.Value;
                                          else
                                          {
                                              if (licencePlateSu.UserFields == null)
                                                  licencePlateSu.UserFields = new BusinessProperties();
                                              licencePlateSu.UserFields.Add(userField);
                                          }
                                      });

            }

            // The response carries the whole document, not the saved SU.
            rsp.Content = new ObjectContent<BusinessItem>(doc, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return rsp;
        }

        [HttpPut]
        [Route("api/su/saveSuMainUdfs")]
        public HttpResponseMessage SaveSuMainUdfs(BusinessItem su)
        {
            HttpResponseMessage rsp = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            WMSConnection con = Connection;
            // The manager is bound to the pick_and_pack transaction.
            var udfManager = new SUMainUdfManager(con, CylaLia.Tools.Documents.TransactionWMS.pick_and_pack);
            // When no main UDFs are configured, the SU is returned unchanged; otherwise the fields
            // are created before the values are mapped into them.
            if (udfManager.GetMainUdfCount() > 0)
            {
                udfManager.CreateUdfFields(su);
                udfManager.MapMainValuesToUdfs(su);
            }

            rsp.Content = new ObjectContent<BusinessItem>(su, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return rsp;
        }

        [HttpPut]
        [Route("api/su/moveintosubsu", Name = "moveintosubsu")]
        public HttpResponseMessage MoveIntoSubSU(BusinessItemPlaceholder bis)
        {
            // All moving logic lives in SUPickAndPackTools; this endpoint only wraps the returned
            // document.
            var doc = SUPickAndPackTools.MoveIntoSubSU(bis);
            HttpResponseMessage rsp = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            rsp.Content = new ObjectContent<BusinessItem>(doc, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return rsp;
        }

        [HttpPut]
        [Route("api/su/ValidateSSCC", Name = "validatesscc")]
        public HttpResponseMessage ValidateSSCCEntryPoint(BusinessItemPlaceholder bis)
        {
            // The sent document is swapped for the cached copy before validation, so the checks
            // see the server-side state.
            var boCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            bis.BusinessItems[0] = boCacheService.GetCachedBO(bis.BusinessItems[0]);
            return ValidateSSCC(bis, boCacheService);
        }
        /// <summary>
        /// Checks run in order: SSCC length, SSCC uniqueness among the document's other plates,
        /// uniqueness in the SU table, then the weights. Any failure throws, and the cache is
        /// updated only when all of them pass.
        /// </summary>
        HttpResponseMessage ValidateSSCC(BusinessItemPlaceholder bis,IBOCacheService boCacheService)
        {
            HttpResponseMessage rsp = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            WMSConnection con = Connection;

            var doc = bis.BusinessItems[0];
            var su = bis.BusinessItems[1];

            var sscc = su.GetValue<string>("SSCC");
            var suCode = su.GetValue<string>("SUCode");

            if (!string.IsNullOrEmpty(sscc))
            {
                // More than 18 characters fails; for example, a 19-character SSCC throws here.
                if (sscc.Length > 18) throw new SSCCException($"{"SSCC"} - Invalid string length");
            }

            //check LP
            if (!string.IsNullOrEmpty(sscc))
                if (doc.LicensePlates.Any(k =>
                                              !k.GetValue<string>("SUCode").EqualsICIC(suCode)
                                           && k.GetValue<string>("SSCC").EqualsICIC(sscc)))
                    throw new SSCCException("This SCCC already exists");

            // Rows with status 'C' and the SU's own code are excluded, so saving an SU with its
            // current SSCC does not count as a duplicate; both values go through EscapeSql.
            var query = $"SELECT TOP 1 \"U_SSCC\" FROM \"@CT_WMS_OSTU\" WHERE \"U_SSCC\" = '{EscapeSql(sscc)}' AND \"U_Status\" != 'C' AND \"U_Code\" != '{EscapeSql(suCode)}' ";
            var result = con.ExecuteScalar<string>(query);

            if (!string.IsNullOrEmpty(result)) throw new SSCCException("This SCCC already exists");

            ValidateGrossGetDataType(su);
            boCacheService.UpdateBO(doc);
            // The full document goes back into the cache, while the client gets the thinned
            // version.
            doc =  boCacheService.ThinnerBO(doc);
            rsp.Content = new ObjectContent<BusinessItem>(doc, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return rsp;
        }

        /// <summary>
        /// Linear search that ignores case and returns the first match or -1; for example, header
        /// [SUCode, GrossWgt] with name "grosswgt" gives 1.
        /// </summary>
        private static int FindBussinesPropertyIndex(BusinessProperties header, string name)
        {
            bool found;
            int index = 0;
            do
            {
                var p = header[index];
                found = p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase);
                if (!found)
                {
                    index++;
                }
            } while (!found && index < header.Count);

            if (found)
                return index;

            return -1;
        }

        private static void ValidateDoubleDataType(BusinessItem child, string fieldName)
        {
            // A parsed value above this limit counts as invalid.
            int MaxValue = 99999999;

            try
            {
                var index = FindBussinesPropertyIndex(child.Header, fieldName);
                // A missing field passes without error.
                if (index >= 0)
                {
                    var oldSeparator = CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.DecSeparatorSystem;
                    var newSeparator       = CylaLia.Tools.WMSConfiguration.FormattingSapSettings.Manager.DecSeparator;

                    var localValue = child.Header[index].Value.ToString();

                    // The configured display separator is replaced with the system one before
                    // parsing; for example, with DecSeparator "," and DecSeparatorSystem ".",
                    // "12,5" becomes "12.5".
                    localValue = localValue.Replace(newSeparator, oldSeparator);

                    var sapValue = double.Parse(localValue);

                    if (sapValue > MaxValue)
                        throw new Exception($"Value too big");
                }
            }
            catch(Exception ex)
            {
                // Any failure, including the too-big case, is logged in full and then replaced by
                // one message naming the field.
                _log.Error(ex, ex.Message + ex.StackTrace);
                throw new Exception($"{fieldName} - Invalid numeric value");
            }
        }
        
        private static void ValidateGrossGetDataType(BusinessItem child)
        {
            // Both weights use the same numeric rule.
            ValidateDoubleDataType(child, "GrossWgt");
            ValidateDoubleDataType(child, "NetWgt");
        }


        [HttpPut]
        [Route("api/su/ValidateWhsAndBin", Name = "validatewhsandbin")]
        public HttpResponseMessage ValidateWhsAndBin(BusinessItem child)
        {
            HttpResponseMessage rsp = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            WMSConnection con = Connection;

            var whsCode = child.GetValue<string>("WhsCode");

            if (string.IsNullOrEmpty(whsCode))
                throw new Exception(Translator.Translate("Warehouse cannot be empty"));

            // A bin is required only when BinEnabled reports bins for the warehouse; the error
            // texts pass through Translator.
            if (con.BinEnabled(whsCode) == true && string.IsNullOrEmpty(child.GetValue<string>("BinCode")))
                throw new Exception(Translator.Translate("Bin cannot be empty"));

            rsp.Content = new ObjectContent<BusinessItem>(child, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return rsp;
        }



        [HttpPut]
        [Route("api/su/copylocationdata", Name = "copylocationdata")]
        public HttpResponseMessage CopyLocationData(BusinessItemPlaceholder bis)
        {
            HttpResponseMessage rsp = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            WMSConnection con = Connection;

            IBOCacheService boCacheService = RootWorkItem.Services.Get<IBOCacheService>();

            var doc = bis.BusinessItems[0];
            // The cached document is the one that is changed and returned.
            doc = boCacheService.GetCachedBO(doc);

            var child = bis.BusinessItems[1];

            // The document row is matched by ItemCode equal to the child's Code, and the plate
            // below by SUCode, ignoring case.
            CopyLocationDataFromChild(child, doc.Childs[0].Properties.Where(k => k["ItemCode"] == child["Code"]).FirstOrDefault());
            var lp = doc.LicensePlates.Where(k => k.GetValue<string>("SUCode").EqualsICIC(child.GetValue<string>("Code"))).FirstOrDefault();
            if(lp != null)
            {
                // When a plate exists, the SSCC and weights are validated before the plate is
                // changed, so a failed check throws and leaves the plate as it was.
                ValidateSSCC(bis, boCacheService);
                CopyLocationDataFromChild(child,lp);
            }
            var subItem = doc.Childs[0].Properties.Where(k => k.GetValue<string>("ItemCode").EqualsICIC(child.GetValue<string>("Code"))).FirstOrDefault();

            if (subItem != null)
                subItem["ItemName"] = child["SSCC"];

            rsp.Content = new ObjectContent<BusinessItem>(doc, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return rsp;
        }

    }
}
