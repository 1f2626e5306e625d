/*
 * Bin locations read from OBIN. AbsEntry is also aliased as BinAbsEntry so the shared ByBin filter
 * works.
 */
namespace CylaLia.Connection.Queries
{
    /// Bin locations (AbsEntry, BinCode, WhsCode).
    public class LocationQuery : RowQuery<LocationQuery>
    {
        public LocationQuery(WMSConnection connection) : base(connection)
        {
        }

        protected override string Sql => "SELECT \"AbsEntry\", \"BinCode\", \"WhsCode\", \"AbsEntry\" AS \"BinAbsEntry\" FROM \"OBIN\"";

        /// <summary>
        /// A null code is compared as an empty string.
        /// </summary>
        public LocationQuery ByBinCode(string binCode) => WhereEqual("BinCode", binCode ?? "");
    }
}
