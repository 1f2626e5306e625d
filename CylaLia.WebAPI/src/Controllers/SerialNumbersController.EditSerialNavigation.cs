/*
 * Steps a client through a list of serial number entries, one position at a time. Each PUT carries
 * the whole BusinessItem. The value typed at the current Position is checked, then written into
 * the matching BinData entry. Position then moves, the entry found there is loaded into
 * EmptySerialEdit, and the item is returned as JSON, so the client holds the state between calls.
 */
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;


namespace CylaLia.WebAPI.Controllers
{
    using System.Linq;
    using CylaLia.WebAPI.Model.Placeholders;
    using CylaLia.Base;
    using CylaLia.Base.Extensions;
    using CylaLia.WebAPI.Tools;
    using CylaLia.WebAPI.Model.BusinessItem;
    using CylaLia.Connection;
    using CylaLia.WebAPI.Model.TimeActionFilter;
    using CylaLia.WebAPI.Model.BusinessItem.Base;
    using CylaLia.Core2;

    /// <summary>
    /// SerialNumbers Controller
    /// </summary>
    public partial class SerialNumbersController : BaseController
    {
        /// <summary>
        /// Maps Position into the last N BinData entries, where N is InDBCount when the header has
        /// that column and Quantity otherwise; with 10 entries, N 4 and Position 1, the index is 10
        /// - 4 + 1 = 7.
        /// </summary>
        private static SubBusinessItemContainer GetElementAt(int position, BusinessItem bi)
        {
            var itmsContainers = bi.Childs.Where(k => k.Id.EqualsICIC("BinData")).FirstOrDefault()
               .Properties;
            int selectedSN;
            if (bi.Header.Exists(k => k.Name.EqualsICIC("InDBCount")))
                selectedSN = (int)bi["InDBCount"];
            else
                selectedSN = (int)bi["Quantity"];

            return itmsContainers.ElementAt(itmsContainers.Count - selectedSN + (int)bi["Position"]);
        }

        private static void UpdateEmptyList(WMSConnection conn, BusinessItem bi)
        {
            // Lote/Series Number
            var serialNumber = bi["EmptySerialEdit"];
            var element = GetElementAt((int)bi["Position"], bi);
            element["DistNumber"] = serialNumber;
            element["EmptySerialEdited"] = true;
            // Quantity is forced to 1 whenever the header defines InDB, whatever that flag's
            // value.
            if (bi.Header.Exists(k => k.Name.EqualsICIC("InDB")))
                element["Quantity"] = 1;
        }

        /// <summary>
        /// Reverse of UpdateEmptyList: copies the stored DistNumber at Position back into the edit
        /// field, so the client shows that entry's value.
        /// </summary>
        private static void UpdateFromEmptyList(BusinessItem bi)
        {
            var itmsContainers = GetElementAt((int)bi["Position"], bi);
            bi["EmptySerialEdit"] = itmsContainers["DistNumber"];
        }
        private static void SetInfoEmptySerials(BusinessItem bi)
        {
            // Items flagged InDB show only the total; others show a 1-based counter, so Position 0
            // of Quantity 5 gives "1/5".
            if (bi.Header.Exists(k => k.Name.EqualsICIC("InDB")) && (bool)bi["InDB"])
                bi["PositionInfo"] = string.Format("{0}", bi["Quantity"]);
            else
                bi["PositionInfo"] = string.Format("{0}/{1}", (int)bi["Position"] + 1, bi["Quantity"]);
        }

        /// <summary>
        /// Edit one serial number entry previous to the current one
        /// </summary>
        /// <param name="bi"> BusinessItem containing the serial number data </param>
        /// <returns> HttpResponseMessage container BusinessItem </returns>

        [HttpPut]
        [Route("api/SerialNumbers/EditPrevSerial")]
        public HttpResponseMessage EditPrevSerial(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            WMSConnection conn = Connection;
            // On a failed check nothing is stored and Position is unchanged, so the same entry can
            // be retried.
            if (!ValidateDistNumber(conn, bi, true))
                return ResponseTools.GetErrorResponse(Translator.Translate("This serial number entry already exists"));

            // Saving before Position changes matters; moving first would write the value into the
            // neighbouring entry.
            UpdateEmptyList(conn, bi);

            // At the first entry the value is still saved, but Position stays at 0.
            if ((int)bi["Position"] > 0)
            {
                bi["Position"] -= 1;
                UpdateFromEmptyList(bi);
                SetInfoEmptySerials(bi);
            }

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());

            return response;
        }

        /// <summary>
        /// Edit one serial number entry subsequent to the current one
        /// </summary>
        /// <param name="bi"> BusinessItem containing the serial number data </param>
        /// <returns> HttpResponseMessage container BusinessItem </returns>

        [HttpPut]
        [Route("api/SerialNumbers/EditNextSerial")]
        public HttpResponseMessage EditNextSerial(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);

            WMSConnection conn = Connection;
            if (!ValidateDistNumber(conn, bi, true))
                return ResponseTools.GetErrorResponse(Translator.Translate("This serial number entry already exists"));

            UpdateEmptyList(conn, bi);

            // With Quantity 3, Positions 0 and 1 advance; at Position 2 the check 3 < 3 fails, so
            // the list is marked complete and Position stays on the last entry.
            if ((int)bi["Position"] + 1 < (int)bi["Quantity"])
            {
                bi["Position"] += 1;
                UpdateFromEmptyList(bi);
                SetInfoEmptySerials(bi);
            }
            else
            {
                // Reached the end
                bi["SerialsCompleted"] = true;
            }


            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());

            return response;
        }

        [HttpPut]
        [Route("api/SerialNumbers/EditNextSerialByScanner")]
        public HttpResponseMessage EditNextSerialByScanner(ScannerPlaceholder scannerData)
        {
            // Scanner input arrives wrapped in a placeholder; its BusinessItem follows the same
            // validate, save and advance path.
            return EditNextSerial(scannerData.BusinessItem);
        }
    }
}
