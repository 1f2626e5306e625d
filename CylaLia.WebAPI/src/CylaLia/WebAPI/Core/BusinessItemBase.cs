/*
 * Builds BusinessItem data directly from a company's tables through DI API recordsets: a
 * document's header row, its lines ordered by LineNum, and the OBTL bin allocations of either the
 * whole document or one line. The header and line readers both go through BinAllocations, which
 * tags each allocation with the bin-allocation object type so that Filter.Line.OrderBy can later
 * sort those sub-lines apart from any others. Table names and the object type come from the given
 * TransferObjects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using SAPbobsCOM;

namespace CylaLia.WebAPI.Core
{
    /// Reads a document of the ERP company as a BusinessItem (header, lines with their bin allocations) and orders its lines.
    public static class BusinessItemBase
    {
        public static class Getter
        {
            public static class Header
            {
                /// The document's header values, its one group of lines (empty) and all its bin allocations under GetBinAllocationProperty().
                public static BusinessItem ByDocEntry(Company company, int docEntry, TransferObjects objects)
                {
                    // Takes the first row; when none is found the method throws
                    // ObjectNotFoundException naming the table and entry.
                    var row = Rows(company, "SELECT * FROM \"" + objects.HeaderTable + "\" WHERE \"DocEntry\" = @p0", docEntry).FirstOrDefault();
                    if (row == null)
                        throw new SerializationPlugin.Models.Exceptions.ObjectNotFoundException("Document " + objects.HeaderTable + " with DocEntry=" + docEntry);
                    var item = new BusinessItem { Header = row };
                    item.Childs.Add(new SubBusinessItem { Id = "Items" });
                    // Passing no line number drops the LineNum filter, so the header holds every
                    // allocation of the document.
                    item[objects.GetBinAllocationProperty()] = BinAllocations(company, docEntry, objects, null);
                    return item;
                }
            }

            public static class Lines
            {
                /// The document's lines (WMSLineNum = LineNum), each with its bin allocations as SubLines and under GetBinAllocationLineProperty(),
                /// its bin (BinAbsEntry/BinCode) the first of them.
                public static List<SubBusinessItemContainer> ByDocEntry(Company company, int docEntry, TransferObjects objects)
                {
                    return Rows(company, "SELECT * FROM \"" + objects.LinesTable + "\" WHERE \"DocEntry\" = @p0 ORDER BY \"LineNum\"", docEntry).Select(row =>
                    {
                        var line = new SubBusinessItemContainer { Properties = row };
                        int lineNum = line.GetValue<int>("LineNum");
                        line.SetValue("WMSLineNum", lineNum);
                        line.SetValue("DocLineNum", lineNum);
                        var allocations = BinAllocations(company, docEntry, objects, lineNum);
                        line.SubLines.AddRange(allocations);
                        // The same allocation objects go into SubLines and, as a separate list,
                        // under the line property, so sorting SubLines leaves that list's order
                        // untouched.
                        line.SetValue(objects.GetBinAllocationLineProperty(), allocations.ToList());
                        // A line with no allocation gets bin 0 and an empty bin code; with
                        // several, the first by LogInstanc wins.
                        line.SetValue("BinAbsEntry", allocations.Select(a => a.GetValue<int>("BinAbsEntry")).FirstOrDefault());
                        line.SetValue("BinCode", allocations.Select(a => a.GetValue<string>("BinCode")).FirstOrDefault() ?? string.Empty);
                        return line;
                    }).ToList();
                }
            }

            /// <summary>
            /// The left join keeps allocations whose bin is not in OBIN, giving them a null
            /// BinCode. The third parameter is always passed, as 0 when no line is given, but the
            /// SQL refers to it only when the line filter is appended.
            /// </summary>
            private static List<SubBusinessItemContainer> BinAllocations(Company company, int docEntry, TransferObjects objects, int? lineNum) =>
                Rows(company, "SELECT a.\"LineNum\" AS \"WMSLineNum\", a.\"BinAbs\" AS \"BinAbsEntry\", b.\"BinCode\", a.\"WhsCode\", a.\"ItemCode\", a.\"Quantity\", a.\"ActionType\" "
                    + "FROM \"OBTL\" a LEFT JOIN \"OBIN\" b ON b.\"AbsEntry\" = a.\"BinAbs\" WHERE a.\"BaseType\" = @p0 AND a.\"DocEntry\" = @p1"
                    + (lineNum.HasValue ? " AND a.\"LineNum\" = @p2" : "") + " ORDER BY a.\"LineNum\", a.\"LogInstanc\"", objects.ObjectType, docEntry, lineNum ?? 0)
                .Select(row =>
                {
                    // Marks the row as a bin allocation so OrderBy can tell it apart from other
                    // sub-lines.
                    row.SetValue("ObjectType", objects.GetBinAllocationObjectType());
                    return new SubBusinessItemContainer { Properties = row };
                }).ToList();

            private static List<BusinessProperties> Rows(Company company, string sql, params object[] values)
            {
                Recordset rs = company.GetBusinessObject(BoObjectTypes.BoRecordset);
                rs.DoQuery(sql, CylaLia.Connection.WMSConnection.Args(values));
                var rows = new List<BusinessProperties>();
                // Copies each field by name and value, moving forward until EoF; an empty result
                // gives an empty list.
                for (; !rs.EoF; rs.MoveNext())
                {
                    var row = new BusinessProperties();
                    for (int i = 0; i < rs.Fields.Count; i++)
                        row.SetValue(rs.Fields.Item(i).Name, (object)rs.Fields.Item(i).Value);
                    rows.Add(row);
                }
                return rows;
            }
        }

        public static class Filter
        {
            public static class Line
            {
                /// Sorts the lines by the order's fields, and the sub-lines of the given object type of each line the same way.
                public static void OrderBy(List<SubBusinessItemContainer> lines, string subLineObjectType, Model.OrderBy order)
                {
                    // A missing order or an order with no rules leaves everything as it is; Sort
                    // also needs at least one rule to build its ordering.
                    if (order == null || order.Rules.Count == 0) return;
                    Sort(lines, order);
                    foreach (var line in lines)
                    {
                        var sorted = line.SubLines.Where(s => s.GetValue<string>("ObjectType") == subLineObjectType).ToList();
                        Sort(sorted, order);
                        int i = 0;
                        // Writes the sorted allocations back into the slots that allocations held,
                        // so other sub-lines keep their places; example: [A qty 3, X, B qty 1]
                        // sorted by Quantity becomes [B, X, A].
                        for (int k = 0; k < line.SubLines.Count; k++)
                            if (line.SubLines[k].GetValue<string>("ObjectType") == subLineObjectType)
                                line.SubLines[k] = sorted[i++];
                    }
                }

                private static void Sort(List<SubBusinessItemContainer> items, Model.OrderBy order)
                {
                    IOrderedEnumerable<SubBusinessItemContainer> sorted = null;
                    foreach (var rule in order.Rules)
                    {
                        Func<SubBusinessItemContainer, object> key = c => (object)c.Properties.GetValueObject(rule.Field);
                        // The first rule starts the ordering, and each later rule only breaks its
                        // ties.
                        sorted = sorted == null
                            ? (rule.Descending ? items.OrderByDescending(key, Comparer.Instance) : items.OrderBy(key, Comparer.Instance))
                            : (rule.Descending ? sorted.ThenByDescending(key, Comparer.Instance) : sorted.ThenBy(key, Comparer.Instance));
                    }
                    var result = sorted.ToList();
                    // Sorts in place by refilling the same list, so references held by callers see
                    // the new order.
                    items.Clear();
                    items.AddRange(result);
                }

                /// Numbers as numbers, everything else as text; missing values first.
                private class Comparer : IComparer<object>
                {
                    public static readonly Comparer Instance = new Comparer();

                    public int Compare(object x, object y)
                    {
                        // Null sorts before any value, and two nulls are equal.
                        if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
                        // When both sides parse as numbers they compare numerically, so "9" comes
                        // before "10"; otherwise they compare as text ignoring case, where "10"
                        // would come first.
                        if (double.TryParse(x.ToString(), out var a) && double.TryParse(y.ToString(), out var b)) return a.CompareTo(b);
                        return string.Compare(x.ToString(), y.ToString(), StringComparison.InvariantCultureIgnoreCase);
                    }
                }
            }
        }
    }
}
