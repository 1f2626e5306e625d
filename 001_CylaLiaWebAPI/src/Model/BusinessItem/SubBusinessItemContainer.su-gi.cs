using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public partial class SubBusinessItemContainer
    {
        /// The line's sub lines (SubLines).
        [JsonIgnore]
        public SubBusinessItemContainers SubBusinessItemContainerLines => SubLines;

        /// Whether the line's item is managed in batches (ManageType B or BN).
        [JsonIgnore]
        public bool AreBatchesManaged => GetValue("ManageType", "") == "B" || GetValue("ManageType", "") == "BN";

        /// The line's batches (its sub lines).
        [JsonIgnore]
        public SubBusinessItemContainers Batches => SubLines;

        /// What the line took from its base document line.
        [JsonIgnore]
        public BaseDocumentLine baseDocumentLines => new BaseDocumentLine(this);

        public class BaseDocumentLine
        {
            private readonly SubBusinessItemContainer line;

            public BaseDocumentLine(SubBusinessItemContainer line) => this.line = line;

            /// The base document's units per unit of measure (NumPerMsr), 1 when the line has none.
            public double UnitsOfMeasurment => line.GetValue("NumPerMsr", 1d);
        }
    }
}
