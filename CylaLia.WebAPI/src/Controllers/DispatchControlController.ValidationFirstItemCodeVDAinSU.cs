/*
 * Validates a scanned VDA part against a dispatch item: the configured number of manufacturer
 * catalog number fields must all be filled and identical, and that shared value must be the
 * substitute of exactly one OSCN row for the given item and card code. On success the received
 * item is returned as JSON with status OK; any failed check returns an error response instead.
 */
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class DispatchControlController : Base.BaseController
    {
        [HttpPut]
        [Route("api/dispatchcontrol/ValidationFirstItemCodeVDAinSU")]
        public HttpResponseMessage ValidationFirstItemCodeVDAinSU([FromBody] BusinessItem value)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            
            dynamic cardcode = value["CardCode"];
            dynamic item = value["FirstItemCode"];

            int numberOfMnfCatalogNumbers = 0;
            // If the setting is missing or not numeric, TryParse leaves the count at 0.
            int.TryParse(CustomConfiguration.ReadValue("DispatchControlVDANumberOfScan"), out numberOfMnfCatalogNumbers);

            bool mnfCatalogsNumbersValid = VDATool.CatalogNumbersFilled(value, "MnfCatalogNo", numberOfMnfCatalogNumbers);
            if (!mnfCatalogsNumbersValid)
                return ResponseTools.GetErrorResponse("All Catalog No. must be filled");

            List<string> vdaPropsNames = VDATool.GetVdaProperties("MnfCatalogNo", numberOfMnfCatalogNumbers);
            var vdaProps = (value.Header.Where(pr => vdaPropsNames.Contains(pr.Name)));

            // Each value is compared with the first, so the values "A", "A", "B" fail.
            if (vdaProps.Any(o => o.Value != vdaProps.First().Value))
                return ResponseTools.GetErrorResponse("VDA Part number doesn't match");

            // Doubling single quotes keeps each value inside its quoted SQL literal.
            string itemCode = Convert.ToString((object)item).Replace("'", "''");
            string cardCode = Convert.ToString((object)cardcode).Replace("'", "''");
            string substitute = Convert.ToString((object)vdaProps.First().Value).Replace("'", "''");

            dynamic result = Connection.ExecuteScalar<int>($"SELECT COUNT(*) FROM \"OSCN\" WHERE \"ItemCode\" = '{itemCode}' AND \"CardCode\" = '{cardCode}' AND \"Substitute\" = '{substitute}'");

            // Both zero and several matching rows are rejected.
            if (result != 1)
                return ResponseTools.GetErrorResponse("VDA Part number doesn't match to the item");

            response.Content = new ObjectContent<BusinessItem>(value, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }
    }
}
