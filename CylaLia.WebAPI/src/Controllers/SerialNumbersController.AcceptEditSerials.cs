/*
 * Provides PUT endpoints that accept or cancel edits to a business item's serial numbers, which
 * are held as entries with LineId and DistNumber under its BinData child. Accepting first runs
 * UpdateEmptyList, then checks the edited serial for duplicates, then checks that the relevant
 * lines are filled. Either failure returns a translated error, and success echoes the item back as
 * JSON. Cancelling either clears every BinData entry or removes only the empty ones and resets the
 * item's totals.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Connection;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;



using CylaLia.Base.Extensions.Warehouse;

using CylaLia.Base.Managers;
using CylaLia.WebAPI.Managers;

using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Placeholders;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SerialNumbersController : BaseController
    {
        /// <summary>
        /// Checks the serial in EmptySerialEdit against the line at Position. It is valid only if
        /// no other line holds it, compared case-insensitively, and IsSerialNumber returns false
        /// for it on the connection.
        /// </summary>
        private bool ValidateDistNumber(WMSConnection conn, BusinessItem bi, bool allowEmpty = false)
        {
            dynamic emptySerialEdit = bi["EmptySerialEdit"];
            int position = (int)bi["Position"];

            // A null or empty edit yields allowEmpty. The only shown caller uses the default, so
            // there an empty edit is rejected.
            if (string.IsNullOrEmpty(emptySerialEdit))
                return allowEmpty;

            var distNumbersProperty = bi.Childs.Where(k => k.Id.EqualsICIC("BinData")).FirstOrDefault().Properties;

            var currentLine = GetElementAt(position, bi);

            // Entries sharing the current line's LineId are skipped, so the line being edited
            // never counts as its own duplicate.
            bool isUnique = !distNumbersProperty.Any(w => w.Properties.GetValue<int>("LineId") != (int)currentLine.Properties["LineId"] && ((string)w.Properties["DistNumber"]).Equals(emptySerialEdit, StringComparison.InvariantCultureIgnoreCase));

            return (bool)((isUnique) && !WarehouseExtensions.IsSerialNumber(conn, emptySerialEdit));
        }

        private bool ValidateDistNumbers(BusinessItem bi)
        {
            int startIndex = 0;

            int quantity = (int)bi["Quantity"];
            int quantityFake = quantity;

            if (bi.Header.Exists(k => k.Name.EqualsICIC("InDB")))
            {
                startIndex = bi["Position"];
                quantity = bi["InDBCount"];
                quantityFake = 1;
            }

            // Checks a window at the end of the first child's list. For example, with 10 entries
            // and Quantity 3 the window starts at 7 and covers the last three. With InDB present,
            // InDBCount 4 and Position 2, it starts at 8 and covers one entry.
            var list = bi.Childs[0].Properties.GetRange(bi.Childs[0].Properties.Count - quantity + startIndex, quantityFake);

            // Only an exact empty string counts as missing here.
            return !list.Any(w => ((string)w.Properties["DistNumber"]).Equals(string.Empty, StringComparison.InvariantCultureIgnoreCase));

        }


        [HttpPut, Route("api/SerialNumbers/AcceptAfterCompleted")]
        public HttpResponseMessage AcceptEditSerials(ScannerPlaceholder scannerData)
        {
            return AcceptEditSerials(scannerData.BusinessItem);
        }

        [HttpPut, Route("api/SerialNumbers/AcceptEditSerials")]
        public HttpResponseMessage AcceptEditSerials(BusinessItem bi)
        {

            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Connection;

            // UpdateEmptyList runs before both checks, so they see its result.
            UpdateEmptyList(conn, bi);

            if (!ValidateDistNumber(conn, bi))
                return ResponseTools.GetErrorResponse(Translator.Translate("This serial number entry already exists"));

            if (!ValidateDistNumbers(bi))
                return ResponseTools.GetErrorResponse(Translator.Translate("One or more serials are empty"));

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut, Route("api/SerialNumbers/CancelEditSerials")]
        public HttpResponseMessage CancelEditSerials(BusinessItem bi)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            var distNumbersProperty = bi.Childs.Where(k => k.Id.EqualsICIC("BinData")).FirstOrDefault().Properties;

            // Drops every serial entry, the filled ones included, and returns the emptied item.
            distNumbersProperty.Clear();

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }

        [HttpPut, Route("api/SerialNumbers/DoCancelEditSerials")]
        public HttpResponseMessage DoCancelEditSerials(BusinessItemPlaceholder items, bool ignoreQuestion = false, string printerName = "")
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);
            var conn = Connection;
            BusinessItem bi = items.BusinessItems[0];
            BusinessItem inputBI = items.BusinessItems[1];


            var distNumbersProperty = bi.Childs.Where(k => k.Id.EqualsICIC("BinData")).FirstOrDefault().Properties;
            // Keeps the entries EmptySerialManager does not treat as empty, then clears the item's
            // own DistNumber and zeroes its Quantity.
            distNumbersProperty.RemoveAll(k => EmptySerialManager.Manager.IsSerialEmpty(k["DistNumber"]));

            bi["DistNumber"] = string.Empty;
            bi["Quantity"] = 0;

            response.Content = new ObjectContent<BusinessItem>(bi, new JsonMediaTypeFormatter());
            return response;
        }
    }
}
