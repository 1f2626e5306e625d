using System;
using System.Globalization;

namespace CylaLia.WebAPI
{
    /// Names shared by the whole service.
    public static partial class Global
    {
        /// The property of a sub line that holds the id of the line it belongs to.
        public const string ParentIdFieldName = "ParentId";

        /// A date as the ERP keeps it in a number (yyyyMMdd).
        public static int ParseSapDate(DateTime date) => date.Year * 10000 + date.Month * 100 + date.Day;

        /// The moment of an ERP date (yyyyMMdd) and time (HHmm).
        public static DateTime ParseSapDate(int date, int time) =>
            DateTime.ParseExact(date.ToString(CultureInfo.InvariantCulture), "yyyyMMdd", CultureInfo.InvariantCulture).AddHours(time / 100).AddMinutes(time % 100);
    }
}
