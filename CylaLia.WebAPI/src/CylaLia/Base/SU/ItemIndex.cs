using System;

namespace CylaLia.Base.SU
{
    /// An item of a storage unit's content: item code, warehouse and unit of measure (equal when all three are, ignoring case).
    public class ItemIndex
    {
        public ItemIndex(string itemCode, string whsCode = "", string uom = "")
        {
            Itemcode = itemCode ?? "";
            WhsCode = whsCode ?? "";
            Uom = (uom ?? "").Trim();
        }

        public string Itemcode { get; }
        public string WhsCode { get; }
        public string Uom { get; }

        public override bool Equals(object obj) => obj is ItemIndex o && string.Equals(Itemcode, o.Itemcode, StringComparison.InvariantCultureIgnoreCase)
            && string.Equals(WhsCode, o.WhsCode, StringComparison.InvariantCultureIgnoreCase) && string.Equals(Uom, o.Uom, StringComparison.InvariantCultureIgnoreCase);

        public override int GetHashCode() => (Itemcode.ToUpperInvariant() + "|" + WhsCode.ToUpperInvariant() + "|" + Uom.ToUpperInvariant()).GetHashCode();

        public override string ToString() => Itemcode;
    }
}
