/*
 * Lets a bin list's query string filter or sort by AbsEntry, BinCode or WhsCode, matched
 * case-insensitively and mapped to the OBIN columns.
 */
using System.Collections.Generic;

namespace CylaLia.WMS.API.Filters
{
    public class BinLocationQuery : SubQuery
    {
        protected override Dictionary<string, string> Fields => new Dictionary<string, string> { ["AbsEntry"] = FilterConsts.BinLocation.Fields.DocumentEntry, ["BinCode"] = FilterConsts.BinLocation.Fields.BinCode, ["WhsCode"] = FilterConsts.BinLocation.Fields.WarehouseId };
    }
}
