/*
 * Handles a PUT that validates adding a new sub-line: it throws a translated error when the posted
 * item still carries a batch or serial number, a nonzero quantity or pending creations, and
 * otherwise returns no content.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools;
using System;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers.ProcessForce
{
    public partial class PickReceiptsController : BaseController
    {
        #region ValidateClickNext

        [HttpPut]
        [Route("api/PickReceipts/ValidateClickNextNewSubLine")]
        public HttpResponseMessage ValidateClickNextNewSubLine([FromBody]BusinessItem value)
        {
            string type = value.GetValue("Type", (string)null);
            var hasLotNumber = !string.IsNullOrEmpty(value["DistNumber"]);

            bool moreThenZero = value.GetValue("Quantity", (double)0) != 0;
            // Any positive NoOfCreate counts as pending, so SN with NoOfCreate 2 is rejected.
            bool lastItem = value.GetValue("NoOfCreate", (double)0) > 0;

            // BN rejects on any signal, SN ignores quantity, None checks only quantity, and other
            // types always pass.
            if (
                (type.Equals("BN") && (hasLotNumber || moreThenZero || lastItem)) ||
                (type.Equals("SN") && (hasLotNumber || lastItem)) ||
                (type.Equals("None") && moreThenZero)
            ) throw new Exception(Translator.Translate("You must pick last Item"));

            return ResponseTools.GetNoContentResponse();
        }

        #endregion
    }
}
