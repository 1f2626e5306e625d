/*
 * Checks a scanned VDA part number against the item and business partner of one document line,
 * through an HTTP PUT. The request's first business item is the document and the second is the
 * scanned VDA item. The VDA item's ItemCode and WMSLineNum pick a document line, whose CardCode is
 * then used. The configured number of catalog fields must be filled and identical, and OSCN must
 * hold exactly one matching substitute row. Each failed check returns an error response at once,
 * and success returns the VDA item as JSON.
 */
using CylaLia.Base.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class VDAController : CylaLia.Base.BaseController
    {
        [HttpPut]
        [Route("api/VDA/catalognovalidation", Name = "catalognovalidation")]
        public HttpResponseMessage CatalognoValidation(BusinessItemPlaceholder bItems)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            
            // The request must carry at least two business items: index 0 is the document and
            // index 1 is the VDA item, and fewer than two throws here.
            BusinessItem docBusinessItem = bItems.BusinessItems[0];
            BusinessItem vdaBusinessItem = bItems.BusinessItems[1];
            dynamic itemCode = vdaBusinessItem["ItemCode"];
            if (string.IsNullOrEmpty(itemCode))
            {
                return ResponseTools.GetErrorResponse("ItemCode must be filled");
            }
            // The explicit int cast throws if WMSLineNum is missing or null.
            int wmsLineNum = (int)vdaBusinessItem["WMSLineNum"];
            SubBusinessItemContainer containerRow = docBusinessItem.Childs[0].Properties.FirstOrDefault(l => l["WMSLineNum"] == wmsLineNum);
            if (containerRow == null)
            {
                return ResponseTools.GetErrorResponse("Wrong line selected");
            }

            dynamic cardCode = containerRow["CardCode"];
            if (string.IsNullOrEmpty(cardCode))
            {
                return ResponseTools.GetErrorResponse("BP must be filled");
            }

            // When the flag is on and this check returns false, the VDA item is returned with OK
            // status and every later check is skipped.
            if (CustomConfiguration.ReadBoolValue("DispatchControlVerificationAllBusinessPartners") && !CommonVerifyPartNumbersCardCodes(Connection, cardCode))
            {
                response.Content = new ObjectContent<BusinessItem>(vdaBusinessItem, new JsonMediaTypeFormatter());
                return response;
            }

            int quantityOfScannedVda = 0;
            // A missing or non-integer setting falls back to one scan.
            if (!int.TryParse(CustomConfiguration.ReadValue("CommonVDANumberOfScan"), out quantityOfScannedVda))
            {
                quantityOfScannedVda = 1;
            }

            if (!VDATool.CatalogNumbersFilled(vdaBusinessItem, "MnfCatalogNo", quantityOfScannedVda))
            {
                return ResponseTools.GetErrorResponse("Both Catalog No. must be filled");
            }

            var vdaPropsNames = VDATool.GetVdaProperties("MnfCatalogNo", quantityOfScannedVda);

            var vdaProps = vdaBusinessItem.Header.Where(pr => vdaPropsNames.Contains(pr.Name));

            // Every selected property must equal the first one; for example "A","A" passes and
            // "A","B" fails.
            if (vdaProps.Any(o => o.Value != vdaProps.First().Value))
            {
                return ResponseTools.GetErrorResponse("VDA Part number doesn't match");
            }

            // Only the first value is used, since all values are equal by now.
            var count = Connection.ExecuteScalar<int>(string.Format("SELECT COUNT(*) FROM \"OSCN\" WHERE \"ItemCode\" = '{0}' AND \"CardCode\" = '{1}' AND \"Substitute\" = '{2}'", EscapeSqlValue(itemCode), EscapeSqlValue(cardCode), EscapeSqlValue(vdaProps.First().Value)));

            // Zero rows and duplicate rows are both rejected.
            if (count != 1)
            {
                return ResponseTools.GetErrorResponse("VDA Part number doesn't match to the item");
            }
            // The extra-field and quantity checks apply only to the DispatchControlItem workflow,
            // with the name compared case-insensitively.
            if (vdaBusinessItem.WorkflowID.Equals("DispatchControlItem", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!string.IsNullOrEmpty(vdaBusinessItem["ExtraFieldName"]) && string.IsNullOrEmpty(vdaBusinessItem["ExtraFieldValue"]))
                {
                    return ResponseTools.GetErrorResponse(vdaBusinessItem["ExtraFieldDesc"] + " must be filled");
                }

                if (vdaBusinessItem["CheckQty"] && vdaBusinessItem["Quantity"] != vdaBusinessItem["CheckQuantity"])
                    return ResponseTools.GetErrorResponse("Quantity is not correct with the quantity on the document");
            }
            // This runs only after every check has passed.
            ClearVdaProperties(vdaProps);
            response.Content = new ObjectContent<BusinessItem>(vdaBusinessItem, new JsonMediaTypeFormatter());
            return response;

        }

        /// <summary>
        /// Doubles each single quote so that the value stays inside its quoted SQL literal, and a
        /// null value becomes an empty string.
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }
    }
}
