using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;

namespace CylaLia.Base.CustomQuery
{
    /// The default filter parameters of a custom query: the shown fields a list can be searched by.
    public class FilterParameters
    {
        public static FilterParameters Manager { get; } = new FilterParameters();

        public string[] GetFilterParameters(TransactionWMS transaction, QueryTypeEnum type) => new[] { "Code", "Field1", "Field2" };
    }
}
