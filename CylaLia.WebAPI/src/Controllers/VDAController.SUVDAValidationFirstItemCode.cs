/*
 * Validates VDA label numbers on a storage unit (SU) and finds the first item code inside an SU.
 * FindFirstItemInSU searches the first child's properties for a non-SU entry and otherwise
 * descends into each license plate. The PUT endpoint checks the posted item's two VDA fields, card
 * code and item code, then requires exactly one matching OSCN row before echoing the item back as
 * JSON. SUValidateVDA applies similar checks, gated by a configured card-code list, and reports
 * the outcome as a message string instead of an HTTP response.
 */
using CylaLia.Base;
using CylaLia.ProcessForce;
using CylaLia.ProcessForce.API;
using CylaLia.WMS.Database;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Tools;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Newtonsoft.Json;
using System.Web;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Controllers
{
    public partial class VDAController : BaseController
    {
        public static string FindFirstItemInSU(BusinessItem su, out string suCode) 
        {
            suCode = "";
            var code = "";
            // Only the first child's properties are searched; an entry counts as an item when its
            // ItemType is anything other than "SU".
            var firstNotSUItem = su.Childs[0].Properties.FirstOrDefault(prp => prp.Properties["ItemType"] != "SU");

            if (firstNotSUItem == null)
            {
                // With no direct item found, license plates are tried in order, and the first box
                // yielding a non-empty code supplies both results.
                foreach (var box in su.LicensePlates)
                {
                    code = FindFirstItemInSU(box);
                    if (!string.IsNullOrEmpty(code))
                    {
                        suCode = box["Code"];
                        break;
                    }
                }
            }
            else 
            {
                // A direct item was found, so the SU's own code is reported alongside it.
                suCode = su["Code"];
                code = firstNotSUItem.Properties["ItemCode"];
            }
            // Returns an empty string, with suCode empty, when neither the direct search nor any
            // box yields a code.
            return code;
        }
        [HttpPut()]
        [Route("api/VDA/SUVDAValidationFirstItemCode", Name = "SUVDAValidationFirstItemCode")]
        public HttpResponseMessage SUVDAValidationFirstItemCode(BusinessItem su)
        {
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.OK);

            var VDA1 = su["MnfCatalogNo1"];
            var VDA2 = su["MnfCatalogNo2"];
            string firstItemCode = su["FirsItemCode"];
            string bp = su["CardCode"];

            if (string.IsNullOrEmpty(VDA1)) return ResponseTools.GetErrorResponse("VDA1 must be filled");
            if (string.IsNullOrEmpty(VDA2)) return ResponseTools.GetErrorResponse("VDA2 must be filled");
            // The comparison is ordinal-insensitive but culture-based and case-sensitive, so "ab"
            // and "AB" are treated as different codes.
            if (string.Compare(VDA1, VDA2) != 0) return ResponseTools.GetErrorResponse("You have two different vda code");
            if (string.IsNullOrEmpty(bp)) return ResponseTools.GetErrorResponse("BP must be filled");
            if (string.IsNullOrEmpty(firstItemCode)) return ResponseTools.GetErrorResponse("ItemCode must be filled");

            // Single quotes are doubled so each value stays inside its SQL string literal.
            var vdaGood = Connection.ExecuteScalar<int>(string.Format(@"SELECT COUNT(*) FROM ""OSCN"" WHERE ""ItemCode"" = '{0}' AND ""CardCode"" = '{1}' AND ""Substitute"" = '{2}'", firstItemCode.Replace("'", "''"), bp.Replace("'", "''"), VDA1.Replace("'", "''")));
            // Exactly one matching row is required; zero or several matches are both rejected.
            if (vdaGood != 1)
            {
                return ResponseTools.GetErrorResponse("VDA Part number doesn't match to the item");
            }

            response.Content = new ObjectContent<BusinessItem>(su, new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return response;
        }

        /// <summary>
        /// Returns "OK" on success, otherwise an error message; callers must compare the result
        /// text.
        /// </summary>
        private string SUValidateVDA(BusinessItem bi, string vda1, string vda2, bool skipCardCodeValidation = false)
        {
            bool doVDAValidation = true;
            if (!skipCardCodeValidation)
            {
                var suVerifyCardCodes = CustomConfiguration.ReadValue("CommonSUVerifySuLabelsCardCodes");
                // sprawdzenie czy walidowany kod kontrahenta wpisany jest w CommonSUVerifySuLabelsCardCodes
                var bpList = suVerifyCardCodes.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                // The list is semicolon-separated and matched case-insensitively, so with "C1;C2"
                // a card code of "c2" is validated, while an unlisted one skips every check.
                if (!bpList.Contains((string)bi["CardCode"], StringComparer.InvariantCultureIgnoreCase))
                    doVDAValidation = false;
            }

            if (doVDAValidation)
            {
                if (String.IsNullOrEmpty(vda1))
                    return "VDA1 must be filled";
                if (String.IsNullOrEmpty(vda2))
                    return "VDA2 must be filled";
                // The database lookup and the license-plate scan below run only after both labels
                // are present and identical.
                if (String.Compare(vda1, vda2) != 0)
                    return "You have two different labels on SU";

                // sprawdza dodatkow∆ tablicƒô mo≈ºliwych sparowa≈Ñ po VDA1 do BPPackageNor
                if (Connection.ExecuteScalar<int>(string.Format(@"SELECT COUNT(*) FROM ""@CT_WMS_OSTU"" WHERE ""U_BPPackageNo"" = '{0}'", vda1.Replace("'", "''"))) > 0)
                    return "This number is already used in another SU";

                // wymaga by w paczce byly r√≥≈ºne labele po VDA1
                if (bi.LicensePlates.Count(su => su["BPPackageNo"].Equals(vda1, StringComparison.InvariantCultureIgnoreCase))
                    > 0)
                    return "This number is already used in another SU";
            }

            // Also reached when validation was skipped because the card code is not listed.
            return "OK";
        }
    }
}
