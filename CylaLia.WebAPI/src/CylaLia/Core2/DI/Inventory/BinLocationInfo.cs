using System;
using CylaLia.WMS.API.Extensions;

namespace CylaLia.Core2.DI.Inventory
{
    /// A bin holding an item (MDAbsEntry: the batch, 0 for none) and the quantity in it.
    public class BinLocationInfo : IBinAttributesInfo
    {
        public int BinAbsEntry { get; set; }
        public string BinCode { get; set; }
        public int MDAbsEntry { get; set; }
        public double OnHandQty { get; set; }
        public double BOSQuantity { get; set; }
        public double BOSOnHandQty { get; set; }
        public DateTime AdmissionDate { get; set; }
    }
}
