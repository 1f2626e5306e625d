/*
 * Turns bin codes into OBIN AbsEntry values, with one query per code.
 */
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;

namespace CylaLia.WebAPI.Model
{
    /// The bin locations (OBIN.AbsEntry) that bin codes name.
    public class BinResolver
    {
        private readonly WMSConnection connection;

        public BinResolver(WMSConnection connection) { this.connection = connection; }

        public IEnumerable<int> GetBinAbsEntries(string binCode) => GetBinAbsEntries(new List<string> { binCode });

        /// <summary>
        /// Results keep the order of the given codes, and ToList runs every query at once rather
        /// than on enumeration.
        /// </summary>
        public IEnumerable<int> GetBinAbsEntries(List<string> binCodes) =>
            binCodes.Select(code => connection.ExecuteScalar<int>("SELECT \"AbsEntry\" FROM \"OBIN\" WHERE \"BinCode\" = @p0", WMSConnection.Args(code))).ToList();
    }
}
