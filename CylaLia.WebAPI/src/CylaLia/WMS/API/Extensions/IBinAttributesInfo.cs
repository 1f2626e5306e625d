using System;

namespace CylaLia.WMS.API.Extensions
{
    /// The stock of an item (or one batch of it) in a bin.
    public interface IBinAttributesInfo
    {
        int BinAbsEntry { get; }
        int MDAbsEntry { get; }
        double OnHandQty { get; }
        double BOSOnHandQty { get; }
        DateTime AdmissionDate { get; }
    }
}
