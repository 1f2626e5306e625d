/*
 * Reports whether a serial number already appears as the DistNumber of some line other than the
 * current one, where lines are told apart by LineId.
 */
using CylaLia.Base;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using SAPbobsCOM;
using System;
using System.Dynamic;
using System.Linq.Expressions;
using System.Web;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SerialNumbersController : BaseController
    {
        private static bool IsSerialUsedOnOtherLine(
            SubBusinessItemContainer line,
            SubBusinessItemContainer current,
            dynamic emptySerialEdit)
        {
            // A line with the current LineId returns false before its DistNumber is read.
            // Otherwise the comparison ignores case under the invariant culture, so "sn01" matches
            // "SN01".
            return line.Properties.GetValue<int>("LineId") != (int)current.Properties["LineId"]
                && ((string)line.Properties["DistNumber"]).Equals(emptySerialEdit, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
