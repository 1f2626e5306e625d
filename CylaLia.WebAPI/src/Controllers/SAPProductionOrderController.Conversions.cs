using System;
using System.Globalization;
using CylaLia.Base;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SAPProductionOrderController : BaseController
    {
        /// A query value as int (0 when empty or not a number).
        private static int o2i(object value) => (int)Math.Round(o2d(value));

        /// A query value as double (0 when empty or not a number).
        private static double o2d(object value) =>
            value == null || value is DBNull ? 0 : double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }
}
