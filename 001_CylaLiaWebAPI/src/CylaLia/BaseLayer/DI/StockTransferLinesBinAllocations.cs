// The project's layer over the ERP's DI API: StockTransferLinesBinAllocations, passed through to SAPbobsCOM.StockTransferLinesBinAllocations.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface StockTransferLinesBinAllocations : IDisposable
    {
        UserFields UserFields { get; }
        int Count { get; }
        void SetCurrentLine(int LineNum);
        void Add();
        void Delete();
        int BinAbsEntry { get; set; }
        double Quantity { get; set; }
        int SerialAndBatchNumbersBaseLine { get; set; }
        int BaseLineNumber { get; set; }
        BinActionTypeEnum BinActionType { get; set; }
    }
}
