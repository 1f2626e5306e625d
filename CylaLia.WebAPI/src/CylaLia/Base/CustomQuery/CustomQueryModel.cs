/*
 * Carries to the custom query editor what one query of a transaction and query type needs: the
 * fields it must return, the parameters it can use, the field it binds to, its SQL text and the
 * fields a list can be filtered by.
 */
using System.Collections.Generic;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Documents;

namespace CylaLia.Base.CustomQuery
{
    /// What the custom query editor shows for one query of a transaction.
    public class CustomQueryModel
    {
        public TransactionWMS TransactionWMS { get; set; }
        public QueryTypeEnum QueryTypeEnum { get; set; }
        public IEnumerable<KeyValuePair<string, string>> RequiredFields { get; set; }
        public IEnumerable<KeyValuePair<string, string>> AvailableParameters { get; set; }
        public string BindField { get; set; }
        public string SQLValue { get; set; }
        public string ResourceName { get; set; }
        public string[] FilterParameters { get; set; }
        public int CountAvailableFields { get; set; }
    }
}
