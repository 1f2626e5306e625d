// The project's layer over the ERP's DI API: PickLists_Lines, passed through to SAPbobsCOM.PickLists_Lines.
using System;

namespace CylaLia.BaseLayer.DI
{
    /// <summary>
    /// Count, SetCurrentLine, Add and Delete come from Lines, so each property below reads or
    /// writes the line last chosen with SetCurrentLine.
    /// </summary>
    public interface PickLists_Lines : Lines
    {
        int AbsoluteEntry { get; set; }
        int LineNumber { get; set; }
        int OrderEntry { get; set; }
        int OrderRowID { get; set; }
        int BaseObjectType { get; set; }
        double PickedQuantity { get; set; }
        double ReleasedQuantity { get; set; }
        double PreviouslyReleasedQuantity { get; set; }
        /// <summary>
        /// There is no setter, so the pick status can only be read through this interface.
        /// </summary>
        string PickStatus { get; }
        /// <summary>
        /// The batch, serial and bin collections each extend Lines, so each is positioned with its
        /// own SetCurrentLine.
        /// </summary>
        BatchNumbers BatchNumbers { get; }
        SerialNumbers SerialNumbers { get; }
        DocumentLinesBinAllocations BinAllocations { get; }
    }
}
