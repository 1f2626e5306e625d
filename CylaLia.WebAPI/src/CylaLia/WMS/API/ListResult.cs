using System.Collections.Generic;

namespace CylaLia.WMS.API
{
    /// One page of a list (List) and the number of rows the whole list has (Count).
    public class ListResult<T>
    {
        public List<T> List { get; set; }
        public int Count { get; set; }
    }
}
