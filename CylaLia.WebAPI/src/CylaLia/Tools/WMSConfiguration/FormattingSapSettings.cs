/*
 * Reads one company's formatting settings from OADM and exposes them as format strings and a
 * NumberFormatInfo. Building an instance from a connection also replaces the static Manager, so
 * Manager always reflects the company loaded most recently, while the private constructor keeps
 * the property defaults.
 */
using System.Globalization;
using CylaLia.Connection;

namespace CylaLia.Tools.WMSConfiguration
{
    /// The company's display formats (quantity decimals, separators, date and time format) from its administration record (OADM).
    public class FormattingSapSettings
    {
        /// The formats of the company loaded last (defaults until one is loaded).
        public static FormattingSapSettings Manager { get; private set; } = new FormattingSapSettings();

        private FormattingSapSettings() { }

        public FormattingSapSettings(WMSConnection conn)
        {
            var adm = conn.ExecuteMultiFieldQuery("SELECT \"QtyDec\", \"DecSep\", \"ThousSep\", \"DateFormat\", \"DateSep\", \"TimeFormat\" FROM \"OADM\"");
            QtyPrecision = adm.GetValue<int>("QtyDec");
            // Null separators fall back to the same defaults the properties start with.
            DecSeparator = adm.GetValue<string>("DecSep") ?? ".";
            ThousandsSeparator = adm.GetValue<string>("ThousSep") ?? ",";
            DateSeparator = adm.GetValue<string>("DateSep") ?? ".";
            // The code is taken modulo 7: code 3 with separator "." gives "MM.dd.yyyy", and code 7
            // wraps to "dd/MM/yy".
            DateFormat = DateFormats[adm.GetValue<int>("DateFormat") % DateFormats.Length].Replace("/", DateSeparator);
            // Code 1 gives a 12-hour clock with an AM/PM designator; any other code gives 24-hour.
            TimeFormat = adm.GetValue<int>("TimeFormat") == 1 ? "hh:mm tt" : "HH:mm";
            Loaded = true;
            // Set last, so a query or parse failure above leaves the previous Manager in place.
            Manager = this;
        }

        // ERP date format codes 0..6.
        private static readonly string[] DateFormats = { "dd/MM/yy", "dd/MM/yyyy", "MM/dd/yy", "MM/dd/yyyy", "yyyy/MM/dd", "dd/MMMM/yyyy", "yy/MM/dd" };

        public bool Loaded { get; }
        public int QtyPrecision { get; } = 2;
        public string DecSeparator { get; } = ".";
        public string ThousandsSeparator { get; } = ",";
        /// <summary>
        /// Comes from the server's current culture, not from the company settings.
        /// </summary>
        public string DecSeparatorSystem => CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
        public string DateSeparator { get; } = ".";
        public string DateFormat { get; } = "dd.MM.yyyy";
        public string TimeFormat { get; } = "HH:mm";
        /// <summary>
        /// QtyPrecision 3 gives "0.000"; zero or less gives "0".
        /// </summary>
        public string QtyPrecisionFormat => QtyPrecision > 0 ? "0." + new string('0', QtyPrecision) : "0";

        /// <summary>
        /// A new instance on each read, built from the company's separators rather than the
        /// culture's.
        /// </summary>
        public NumberFormatInfo QtyNumberFormatInfo => new NumberFormatInfo { NumberDecimalSeparator = DecSeparator, NumberGroupSeparator = ThousandsSeparator, NumberDecimalDigits = QtyPrecision };
    }
}
