using System.Globalization;
using CylaLia.Tools.CustomConfig;

namespace CylaLia.Base.Tools
{
    public static class DateTools
    {
        /// The culture scanned dates are read with: the custom configuration "ScanningGeneralDateCulture" (a culture name), else invariant.
        public static CultureInfo GetCultureInfoForScannedDateParsing(ICustomConfigReaderDB config)
        {
            var name = config?.ReadValue("ScanningGeneralDateCulture");
            try
            {
                return string.IsNullOrEmpty(name) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(name);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.InvariantCulture;
            }
        }
    }
}
