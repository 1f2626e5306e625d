using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A line of a document being built (BusinessItemContainer.SubLines); it shares the values and sub lines of the line it was added as.
    public class ContainerLine : SubBusinessItemContainer
    {
        /// The line as a container line (itself when it is one).
        public static ContainerLine Of(SubBusinessItemContainer line) => line as ContainerLine ?? (line == null ? null : new ContainerLine
        {
            Name = line.Name, Id = line.Id, Properties = line.Properties, SubLines = line.SubLines, BinAllocations = line.BinAllocations,
            BatchNumbers = line.BatchNumbers, SerialNumbers = line.SerialNumbers, UserFields = line.UserFields
        });

        /// The line taken as a business item (sharing its values), as a storage unit line is read.
        public static explicit operator BusinessItem(ContainerLine line) => line == null ? null : new BusinessItem { Header = line.Properties };
    }

    /// The lines of a document being built.
    public class ContainerLines : Collection<ContainerLine>
    {
        public ContainerLines() { }

        public ContainerLines(IEnumerable<SubBusinessItemContainer> lines) : base(lines.Select(ContainerLine.Of).ToList()) { }

        public void Add(SubBusinessItemContainer line) => base.Add(ContainerLine.Of(line));

        public void Insert(int index, SubBusinessItemContainer line) => base.Insert(index, ContainerLine.Of(line));

        public void AddRange(IEnumerable<SubBusinessItemContainer> lines)
        {
            foreach (var line in lines.ToList()) Add(line);
        }

        public ContainerLine Find(Predicate<ContainerLine> match) => this.FirstOrDefault(l => match(l));

        public ContainerLine FindLast(Predicate<ContainerLine> match) => this.LastOrDefault(l => match(l));

        public int FindIndex(Predicate<ContainerLine> match)
        {
            for (int i = 0; i < Count; i++) if (match(this[i])) return i;
            return -1;
        }

        public static implicit operator ContainerLines(List<SubBusinessItemContainer> lines) => lines == null ? null : new ContainerLines(lines);

        public static implicit operator ContainerLines(List<ContainerLine> lines) => lines == null ? null : new ContainerLines(lines);
    }
}
