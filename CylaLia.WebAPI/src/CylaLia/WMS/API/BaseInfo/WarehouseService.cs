/*
 * Answers the warehouse queries by building SQL text and passing it to one Read helper. Read
 * appends the Filter's conditions and the Sorter's ORDER BY, runs the query on the shared
 * WMSConnection and pages the rows in memory. Warehouse queries differ only in the join to OCRD.
 * LEFT keeps every warehouse, and INNER keeps only those whose U_CardCode names an existing
 * business partner. Each base query ends in a WHERE clause so the filter's " AND ..." conditions
 * can follow it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Filters;

namespace CylaLia.WMS.API.BaseInfo
{
    /// Warehouses (OWHS, bound to a business partner OCRD by U_CardCode), their bins (OBIN) and the receipt pallets waiting to be put away.
    public class WarehouseService : IWarehouseService
    {
        /// <summary>
        /// The connection comes from the caller and is not disposed here, because Dispose is empty.
        /// </summary>
        private readonly WMSConnection connection;

        public WarehouseService(WMSConnection connection)
        {
            this.connection = connection;
        }

        public ListResult<Warehouse> GetList(Filter filter, Sorter sorter) => Warehouses(filter, sorter, "LEFT");

        /// <summary>
        /// A null code becomes empty, and Filter.Add adds no condition for it, so the query then
        /// returns all warehouses and this yields the first one in WhsCode order.
        /// </summary>
        public Warehouse GetByKey(string whsCode) =>
            Warehouses(new Filter().Add(FilterConsts.Warehouse.Fields.WhsCode, whsCode ?? ""), new Sorter(), "LEFT").List.FirstOrDefault();

        public ListResult<BinLocation> GetListOfBinLocations(Filter filter, Sorter sorter) =>
            Read(filter, "SELECT T0.\"AbsEntry\", T0.\"BinCode\", T0.\"WhsCode\" FROM \"OBIN\" T0 WHERE 1 = 1", sorter.ToSql("T0.\"BinCode\""), r => new BinLocation(r));

        public ListResult<Warehouse> GetListOfBindedWarehouses(Filter filter, Sorter sorter) => Warehouses(filter, sorter, "INNER");

        public Warehouse GetBindedWarehouseByKey(Filter filter) => Warehouses(filter, new Sorter(), "INNER").List.FirstOrDefault();

        /// <summary>
        /// BaseEntry is the highest target document entry among the type-20 registrations of the
        /// pallet's unit code.
        /// </summary>
        public ListResult<ReceiptPallet> GetListOfReceiptPallets(Filter filter, Sorter sorter) =>
            Read(filter, "SELECT T0.\"DocEntry\", T0.\"U_Code\" AS \"SUCode\", T0.\"U_WhsCode\" AS \"WhsCode\", T0.\"U_BinAbs\" AS \"BinAbs\", T0.\"U_BinCode\" AS \"BinCode\", "
                + "T0.\"U_CardCode\" AS \"CardCode\", (SELECT MAX(R0.\"U_TrgDocEnt\") FROM \"@CT_WMS_IRG1\" R1 JOIN \"@CT_WMS_OIRG\" R0 ON R0.\"Code\" = R1.\"Code\" "
                + "WHERE R1.\"U_LplCode\" = T0.\"U_Code\" AND R0.\"U_TrgDocType\" = 20) AS \"BaseEntry\" FROM \"@CT_WMS_OSTU\" T0 WHERE " + ReceiptPallet.Condition,
                sorter.ToSql("T0.\"DocEntry\""), r => new ReceiptPallet(r));

        private ListResult<Warehouse> Warehouses(Filter filter, Sorter sorter, string join) =>
            Read(filter, "SELECT T0.\"WhsCode\", T0.\"WhsName\", T0.\"BinActivat\", T0.\"Inactive\", T0.\"U_Reserved\", T0.\"U_CardCode\" FROM \"OWHS\" T0 "
                + join + " JOIN \"OCRD\" T1 ON T1.\"CardCode\" = T0.\"U_CardCode\" WHERE 1 = 1", sorter.ToSql("T0.\"WhsCode\""), r => new Warehouse(r));

        /// The rows of the query with the filter's conditions, in the sorter's order, paged as the filter asks.
        private ListResult<T> Read<T>(Filter filter, string sql, string orderBy, Func<SimpleBusinessItem, T> map)
        {
            var args = new Dictionary<string, object>();
            // The query returns every matching row, and Paged then cuts out the page in memory;
            // for example PageSize 20 and Page 2 keep rows 41 to 60.
            var rows = connection.ExecuteList(sql + filter.ToSql(args) + orderBy, args, out int count);
            return new ListResult<T> { List = filter.Paged(rows).Select(map).ToList(), Count = count };
        }

        public void Dispose()
        {
        }
    }
}
