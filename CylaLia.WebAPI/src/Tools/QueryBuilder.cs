using System.Collections.Generic;
using System.Linq;
using CylaLia.Core2.DI.Database;

namespace CylaLia.WebAPI.Tools
{
    /// Pieces of SQL built from values (the values written as escaped literals).
    public static class QueryBuilder
    {
        /// `column NOT IN (v1, v2)`; quote: the values are text (else written as given, e.g. numbers).
        public static string BuildNotInQuery(string column, List<string> values, bool quote) =>
            $"{column} NOT IN ({string.Join(", ", values.Select(v => quote ? ParamBuilder.ParseParameter(v) : ParamBuilder.ParseParameter(double.Parse(v, System.Globalization.CultureInfo.InvariantCulture))))})";

        /// With PFPickReceiptShowOnlyPickedItems on, only the pick receipt lines (alias) with a picked quantity.
        public static string PFPickReceiptShowOnlyPickedItems(CylaLia.Connection.WMSConnection conn, string alias) =>
            CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("PFPickReceiptShowOnlyPickedItems") ? $" AND {alias}.\"U_PickedQty\" > 0" : "";

        /// With PFPickReceiptShowOnlyFinalGoodItem on, only the pick receipt lines (alias) of the final good (item type FG).
        public static string PFPickReceiptShowOnlyFinalGoodItem(CylaLia.Connection.WMSConnection conn, string alias) =>
            CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("PFPickReceiptShowOnlyFinalGoodItem") ? $" AND {alias}.\"U_ItemType\" = 'FG'" : "";
    }
}
