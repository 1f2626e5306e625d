// The project's layer over the ERP's DI API: StockTransfer, passed through to SAPbobsCOM.StockTransfer.
using System;

namespace CylaLia.BaseLayer.DI
{
    /// <summary>
    /// Header of a transfer: FromWarehouse and ToWarehouse give defaults that a line's
    /// FromWarehouseCode and WarehouseCode can override.
    /// </summary>
    public interface StockTransfer : BusinessObject
    {
        int DocEntry { get; set; }
        int DocNum { get; set; }
        int Series { get; set; }
        string CardCode { get; set; }
        DateTime DocDate { get; set; }
        DateTime TaxDate { get; set; }
        DateTime DueDate { get; set; }
        string FromWarehouse { get; set; }
        string ToWarehouse { get; set; }
        string Comments { get; set; }
        string JournalMemo { get; set; }
        int AttachmentEntry { get; set; }
        BoStatus DocumentStatus { get; }
        StockTransfer_Lines Lines { get; }
        /// <summary>
        /// GetByKey returns false when no transfer has that DocEntry; Close returns the DI API's
        /// result code, 0 on success.
        /// </summary>
        bool GetByKey(int DocEntry);
        int Close();
    }
}
