// The project's layer over the ERP's DI API: StockTransferLinesBinAllocations, passed through to SAPbobsCOM.StockTransferLinesBinAllocations.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface StockTransferLinesBinAllocations : Lines
    {
        int BinAbsEntry { get; set; }
        double Quantity { get; set; }
        int SerialAndBatchNumbersBaseLine { get; set; }
        int BaseLineNumber { get; set; }
        BinActionTypeEnum BinActionType { get; set; }
    }
}
