/*
 * Validates a business item's package numbers for a dispatch-control PUT and returns the item as
 * JSON when every check passes. It reads the configured scan count, requires all package number
 * fields filled and identical, rejects a number already stored on the OSTU table, then checks an
 * optional extra field; the first failed check returns an error response.
 */
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class DispatchControlController : BaseController
    {
        [HttpPut]
        [Route("api/dispatchcontrol/ValidationPackageNumberSU")]
        public HttpResponseMessage ValidationPackageNumberSU(BusinessItem value)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            // If the setting is missing or not an integer, TryParse leaves numOfScans at 0.
            int.TryParse(CustomConfiguration.ReadValue("DispatchControlPackageCodeNumberOfScan"), out int numOfScans);

            bool numbersFilled = Base.Tools.VDATool.CatalogNumbersFilled(value, "PackageNumber", numOfScans);

            if (!numbersFilled)
                return ResponseTools.GetErrorResponse("All Package No. must be filled");

            List<string> vdaPropsNames = Base.Tools.VDATool.GetVdaProperties("PackageNumber", numOfScans);
            BusinessProperty[] vdaProps = value.Header.Where(pr => vdaPropsNames.Contains(pr.Name)).ToArray();

            // Each value is compared with the first, so "A","A","B" is rejected.
            if (vdaProps.Any(o => o.Value != vdaProps.First().Value))
                return ResponseTools.GetErrorResponse("VDA Package number doesn't match");

            // All scans are equal here, so the first one stands for all; doubling quotes keeps the
            // SQL literal intact, e.g. O'Neil becomes O''Neil.
            string packageNumber = Convert.ToString((object)value["PackageNumber1"]).Replace("'", "''");
            bool countOfUsedInOstu = Connection.ExecuteScalar<int>(string.Format("SELECT COUNT(*) FROM \"@CT_WMS_OSTU\" WHERE \"U_BPPackageNo\" = '{0}'", packageNumber)) > 0;
            if (countOfUsedInOstu)
                return ResponseTools.GetErrorResponse("This number is already used in another SU");

            // The extra value is required only when an extra field name is given.
            if (!string.IsNullOrEmpty(value["ExtraFieldName"]) && string.IsNullOrEmpty(value["ExtraFieldValue"]))
                return ResponseTools.GetErrorResponse(value["ExtraFieldDesc"] + " must be filled");

            response.Content = new ObjectContent<BusinessItem>(value, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
