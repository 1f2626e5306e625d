// The project's layer over the ERP's DI API: DocumentLinesBinAllocations, passed through to SAPbobsCOM.DocumentLinesBinAllocations.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface DocumentLinesBinAllocations : Lines
    {
        int BinAbsEntry { get; set; }
        double Quantity { get; set; }
        int SerialAndBatchNumbersBaseLine { get; set; }
        int BaseLineNumber { get; set; }
        BinActionTypeEnum BinActionType { get; set; }
        BoYesNoEnum AllowNegativeQuantity { get; set; }
    }
}
