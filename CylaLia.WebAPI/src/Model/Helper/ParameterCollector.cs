using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.Helper
{
    /// The values of one row of a query and the document they are read for.
    public class ParameterCollector
    {
        public ParameterCollector(List<BusinessProperty> values, BusinessItem.BusinessItem document)
        {
            Values = values;
            Document = document;
        }

        public List<BusinessProperty> Values { get; }
        public BusinessItem.BusinessItem Document { get; }
    }
}
