// The project's layer over the ERP's DI API: StockTransfer_Lines, passed through to SAPbobsCOM.StockTransfer_Lines.
using System;

namespace CylaLia.BaseLayer.DI
{
    /// <summary>
    /// A cursor over the transfer's lines, like Document_Lines: pick the current line with
    /// SetCurrentLine or Add before reading or writing any field.
    /// </summary>
    public interface StockTransfer_Lines : Lines
    {
        int DocEntry { get; set; }
        int LineNum { get; set; }
        string ItemCode { get; set; }
        string ItemDescription { get; set; }
        double Quantity { get; set; }
        double InventoryQuantity { get; set; }
        double RemainingOpenQuantity { get; set; }
        double RemainingOpenInventoryQuantity { get; set; }
        /// <summary>
        /// FromWarehouseCode is where the stock leaves and WarehouseCode where it arrives, per
        /// line.
        /// </summary>
        string FromWarehouseCode { get; set; }
        string WarehouseCode { get; set; }
        int UoMEntry { get; set; }
        string UoMCode { get; set; }
        BoYesNoEnum UseBaseUnits { get; set; }
        int BaseType { get; set; }
        int BaseEntry { get; set; }
        int BaseLine { get; set; }
        /// <summary>
        /// LineStatus has no setter here, unlike on Document_Lines, so a transfer line's status can
        /// only be read.
        /// </summary>
        BoStatus LineStatus { get; }
        string ProjectCode { get; set; }
        string DistributionRule { get; set; }
        string DistributionRule2 { get; set; }
        string DistributionRule3 { get; set; }
        string DistributionRule4 { get; set; }
        string DistributionRule5 { get; set; }
        string CostingCode { get; set; }
        string CostingCode2 { get; set; }
        string CostingCode3 { get; set; }
        string CostingCode4 { get; set; }
        string CostingCode5 { get; set; }
        string COGSCostingCode { get; set; }
        string COGSCostingCode2 { get; set; }
        string COGSCostingCode3 { get; set; }
        string COGSCostingCode4 { get; set; }
        string COGSCostingCode5 { get; set; }
        /// <summary>
        /// These collections follow the current line; a bin allocation's BinActionType tells
        /// whether it takes stock out of a bin or puts it in, and SerialAndBatchNumbersBaseLine
        /// ties it to a batch or serial entry.
        /// </summary>
        BatchNumbers BatchNumbers { get; }
        SerialNumbers SerialNumbers { get; }
        StockTransferLinesBinAllocations BinAllocations { get; }
    }
}
