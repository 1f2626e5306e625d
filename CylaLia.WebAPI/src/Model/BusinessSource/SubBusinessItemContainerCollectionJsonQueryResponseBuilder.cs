using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model.BusinessSource
{
    /// The JSON answer of a query on lines: rows, one per item line (its values by name), and notSubItems, the lines that are no item
    /// (storage units, lines without an item code).
    public class SubBusinessItemContainerCollectionJsonQueryResponseBuilder : ExecutionResult.ExecutionResult
    {
        public SubBusinessItemContainerCollectionJsonQueryResponseBuilder(IEnumerable<SubBusinessItemContainer> lines)
        {
            foreach (var line in lines)
                (line.Type == SBOType.SubItem ? rows : notSubItems).Add(line.Properties.ToDictionary(p => p.Name, p => (object)p.Value));
        }

        public List<Dictionary<string, object>> rows { get; } = new List<Dictionary<string, object>>();
        public List<Dictionary<string, object>> notSubItems { get; } = new List<Dictionary<string, object>>();
    }

    /// Makes the answer of a query from its result.
    public static class CylaliaCommandQueryServerFactory
    {
        public static ExecutionResult.IExecutionResult CreateResponseBuilder(IEnumerable<SubBusinessItemContainer> lines) =>
            new SubBusinessItemContainerCollectionJsonQueryResponseBuilder(lines);
    }
}
