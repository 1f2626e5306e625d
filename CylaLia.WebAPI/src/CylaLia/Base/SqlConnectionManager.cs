using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;
using SAPbobsCOM;

namespace CylaLia.Base
{
    /// Runs SQL on a company's database with the values of an object's properties as parameters (@Name).
    public class SqlConnectionManager
    {
        public static SqlConnectionManager Instance { get; } = new SqlConnectionManager();

        public SqlContext Context(Company company) => new SqlContext(company);

        public class SqlContext
        {
            private readonly Company company;

            public SqlContext(Company company) { this.company = company; }

            /// The first column of each row, converted to T.
            public IEnumerable<T> Query<T>(string sql, object parameters)
            {
                var args = parameters?.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(parameters)) ?? new Dictionary<string, object>();
                Recordset rs = company.GetBusinessObject(BoObjectTypes.BoRecordset);
                rs.DoQuery(sql, args);
                var result = new List<T>();
                for (; !rs.EoF; rs.MoveNext())
                    result.Add(BusinessProperty.Convert<T>((object)rs.Fields.Item(0).Value));
                return result;
            }
        }
    }
}
