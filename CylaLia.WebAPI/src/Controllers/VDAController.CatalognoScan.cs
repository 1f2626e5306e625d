/*
 * Writes scanned catalog numbers into a business item's numbered "MnfCatalogNo" header properties
 * and checks whether all of those properties are filled. Each endpoint reads the slot count from
 * the "CommonVDANumberOfScan" setting. It passes that count to VDATool, both to list the slot
 * property names and to test whether every slot already holds a value. The endpoints that fill a
 * slot return the updated item as JSON. A static helper checks a card code against a configured
 * semicolon-separated list.
 */
using CylaLia.Base;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Tools;
using CylaLia.Barcode.Decoder;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class VDAController : BaseController
    {
        /// <summary>
        /// Returns true only when cardCode exactly equals one configured entry, using the default
        /// case-sensitive string comparison. For example, "C100;;C200" splits into "C100" and
        /// "C200", because empty entries are dropped. So "C200" matches, while "c200" and "" do
        /// not.
        /// </summary>
        public static bool CommonVerifyPartNumbersCardCodes(WMSConnection conn,string cardCode)
        {
            string CardCodes = CustomConfigurationManager.
                                        GetReader(conn).ReadValue("DispatchControlVerifyPartNumbersCardCodes");
            string[] strCardCodes = CardCodes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (strCardCodes.Contains(cardCode)) return true;

            return false;
        }

        #region GENERIC Functions

        /// <summary>
        /// Blanks the value of each given property. The properties themselves stay in place.
        /// </summary>
        private void ClearVdaProperties(IEnumerable<BusinessProperty> vdaProps)
        {
            foreach (var vda in vdaProps)
            {
                vda.Value = "";
            }
        }
        #endregion

        /// <summary>
        /// If Catalog No is not filled, first Catalogno placeholder is filled
        /// If Catalog No is filled, second Catalog No is filled
        /// </summary>
        [HttpPut]
        [Route("api/VDA/catalognoscan", Name = "catalognoscan")]
        public HttpResponseMessage CatalognoScan(BusinessItem bi, string scannerValue)
        {
            
            var responseMessage = new HttpResponseMessage();
            int numOfScan = 0;
            // If the setting is missing or not a number, TryParse leaves numOfScan at 0, and that
            // count is passed to VDATool.
            int.TryParse(CustomConfiguration.ReadValue("CommonVDANumberOfScan"), out numOfScan);

            bool ifCatFilled = VDATool.CatalogNumbersFilled(bi,"MnfCatalogNo", numOfScan);
            // When every catalog slot is full, the scan can only go into the extra field. That
            // happens for a "DispatchControlItem" workflow whose extra field has a name but no
            // value yet. Otherwise the caller gets an error.
            if (ifCatFilled)
            {
                
                if (bi.WorkflowID.Equals("DispatchControlItem", StringComparison.InvariantCultureIgnoreCase) && 
                    !string.IsNullOrEmpty(bi["ExtraFieldName"]) &&
                    string.IsNullOrEmpty(bi["ExtraFieldValue"]))
                {
                    bi["ExtraFieldValue"] = scannerValue;
                    responseMessage.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
                    return responseMessage;
                }
                else
                {
                    return ResponseTools.GetErrorResponse("Both Catalog No. are already filled");
                }
            }

            List<string> vdaPropsNames = VDATool.GetVdaProperties("MnfCatalogNo",numOfScan);
            // Takes the first header property, in header order, whose name is a slot name and
            // whose value is empty. With three slots and only the first filled, the scan goes into
            // the second slot.
            var firstEmptyProps = bi.Header.
                                           FirstOrDefault(pr => vdaPropsNames.Contains(pr.Name) && 
                                                                string.IsNullOrEmpty(bi.Header[pr.Name]));
            if (firstEmptyProps!=null)
            {
                firstEmptyProps.Value = scannerValue;
            }

            // If no empty slot was found, the item is returned unchanged.
            responseMessage.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return responseMessage;
        }




        /// <summary>
        /// This variant parses the raw scanner data with the controller's decoder but stores
        /// scannerValue itself. It does not fall back to the extra field, and it returns an error
        /// for no state. When nothing is empty, the item comes back unchanged with status OK.
        /// </summary>
        [HttpPut]
        [Route("api/VDA/scan/catalognoscan", Name = "catalognoscan1")]
        public HttpResponseMessage CatalognoScan1(ScannerPlaceholder scannerData, string scannerValue)
        {

            var responseMessage = new HttpResponseMessage(HttpStatusCode.OK);
            var bi = scannerData.BusinessItem;
            BarcodeDecoder decoder = this.Decoder;
            string str = scannerValue;
            decoder.Parse(scannerData.ScannerData.RawData);
           
            int numOfScan = 0;
            int.TryParse(CustomConfiguration.ReadValue("CommonVDANumberOfScan"), out numOfScan);

            bool ifCatFilled = VDATool.CatalogNumbersFilled(bi, "MnfCatalogNo", numOfScan);
            
            List<string> vdaPropsNames = VDATool.GetVdaProperties("MnfCatalogNo", numOfScan);
            var firstEmptyProps = bi.Header.FirstOrDefault(pr => vdaPropsNames.Contains(pr.Name) &&
                                                       string.IsNullOrEmpty(bi.Header[pr.Name]));
            if (firstEmptyProps != null)
                firstEmptyProps.Value = str;


            responseMessage.Content = new ObjectContent<BusinessItem>(bi, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return responseMessage;
        }

        /// <summary>
        /// Validate either Catalog No(1st, 2nd or 3rd) has filled or not.
        /// </summary>
        [HttpPut]
        [Route("api/VDA/scan/validatecatalogno", Name = "validatecatalognoscann")]
        public HttpResponseMessage validatecatalogno(ScannerPlaceholder scannerData, string scannerValue)
        {
            
            int numOfScan = 0;
            int.TryParse(CustomConfiguration.ReadValue("CommonVDANumberOfScan"), out numOfScan);
            // Inspects the placeholder's second business item, at index 1, so the placeholder must
            // hold at least two items. Validation is handed to CatalognoValidation only when every
            // slot is filled and the extra-field check passes. Otherwise an error response with an
            // empty message is returned.
            bool ifCatFilled = VDATool.CatalogNumbersFilled(scannerData.PlaceHolder.BusinessItems[1], "MnfCatalogNo", numOfScan);
            bool ifExFldPresent = ValidationExtraFieldDispatchControl(scannerData.PlaceHolder.BusinessItems[1]);
            if (ifCatFilled && ifExFldPresent) return CatalognoValidation(scannerData.PlaceHolder);

            return ResponseTools.GetErrorResponse("");
        }

    }
}
