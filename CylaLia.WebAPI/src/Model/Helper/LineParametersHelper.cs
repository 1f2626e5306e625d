/*
 * Turns one query row and its document into LineParameters. The row's values become a row header,
 * the document gives the transaction, and the connection looks up the item's manage type by the
 * row's ItemCode.
 */
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Model.Helper
{
    /// The parameters of a document line from a base document line's row.
    public class LineParametersHelper : IParametersHelper<LineParameters>
    {
        private readonly WMSConnection conn;

        public LineParametersHelper(WMSConnection conn)
        {
            this.conn = conn;
        }

        /// <summary>
        /// Makes one connection lookup per row, so the connection kept from the constructor must
        /// stay usable.
        /// </summary>
        public LineParameters GetParameters(ParameterCollector arguments)
        {
            var row = new SimpleBusinessItem { Header = new BusinessProperties(arguments.Values) };
            return new LineParameters
            {
                Row = row,
                Transaction = BusinessItemTools.GetTransactionWMS(arguments.Document),
                ManageType = conn.GetManageTypeWMS(row.GetValue<string>("ItemCode")),
            };
        }
    }
}
