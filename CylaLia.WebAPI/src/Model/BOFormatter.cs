using System;
using System.Data;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model
{
    /// Turns stored rows into items for the client.
    public class BOFormatter
    {
        public static BOFormatter Instance { get; } = new BOFormatter();

        /// An item whose header values are the first row's columns (empty without rows).
        public BusinessItem.BusinessItem DbDataTableToBusinessItem(DataTable table)
        {
            var bi = new BusinessItem.BusinessItem();
            if (table.Rows.Count > 0)
                foreach (DataColumn c in table.Columns) bi.Header.Add(new BusinessProperty(c.ColumnName, table.Rows[0][c] == DBNull.Value ? null : table.Rows[0][c]));
            return bi;
        }
    }
}
