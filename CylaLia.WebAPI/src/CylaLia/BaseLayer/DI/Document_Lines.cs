// The project's layer over the ERP's DI API: Document_Lines, passed through to SAPbobsCOM.Document_Lines.
using System;

namespace CylaLia.BaseLayer.DI
{
    /// <summary>
    /// Each property reads or writes the line the inherited cursor points at: SetCurrentLine(n)
    /// picks an existing line (0 to Count − 1) and Add appends one, so set the cursor before
    /// touching any field.
    /// </summary>
    public interface Document_Lines : Lines
    {
        int DocEntry { get; set; }
        int LineNum { get; set; }
        string ItemCode { get; set; }
        string ItemDescription { get; set; }
        string ItemDetails { get; set; }
        /// <summary>
        /// Quantity is counted in the line's unit of measure (UoMEntry, UoMCode), while
        /// InventoryQuantity and RemainingOpenInventoryQuantity carry the same amounts in inventory
        /// units.
        /// </summary>
        double Quantity { get; set; }
        double InventoryQuantity { get; set; }
        double RemainingOpenQuantity { get; set; }
        double RemainingOpenInventoryQuantity { get; set; }
        string WarehouseCode { get; set; }
        string FromWarehouseCode { get; set; }
        double UnitsOfMeasurment { get; set; }
        int UoMEntry { get; set; }
        string UoMCode { get; set; }
        BoYesNoEnum UseBaseUnits { get; set; }
        double UnitPrice { get; set; }
        double Price { get; set; }
        double LineTotal { get; set; }
        /// <summary>
        /// StockInmPrice, GrossBase and GrossBuyPrice have no setter, like the LastBuy values
        /// below, so they can only be read back from a stored document.
        /// </summary>
        double StockInmPrice { get; }
        int GrossBase { get; }
        double GrossBuyPrice { get; }
        double PriceAfterVAT { get; set; }
        string Currency { get; set; }
        /// <summary>
        /// BaseType, BaseEntry and BaseLine together name the source document line that this line
        /// is copied from.
        /// </summary>
        int BaseType { get; set; }
        int BaseEntry { get; set; }
        int BaseLine { get; set; }
        BoStatus LineStatus { get; set; }
        int SalesPersonCode { get; set; }
        double PackageQuantity { get; set; }
        BoItemTreeTypes TreeType { get; set; }
        string ProjectCode { get; set; }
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
        string AccountCode { get; set; }
        string FreeText { get; set; }
        string ShipToCode { get; set; }
        double Height1 { get; set; }
        double Width1 { get; set; }
        double Weight1 { get; set; }
        double Lengh1 { get; set; }
        double Factor1 { get; set; }
        double Factor2 { get; set; }
        double Factor3 { get; set; }
        double Factor4 { get; set; }
        double LastBuyInmPrice { get; }
        double LastBuyDistributeSum { get; }
        double LastBuyDistributeSumFc { get; }
        double LastBuyDistributeSumSc { get; }
        /// <summary>
        /// These four child collections belong to whichever document line is current, and each
        /// keeps a cursor of its own; bin allocations point at batch or serial entries through
        /// SerialAndBatchNumbersBaseLine.
        /// </summary>
        BatchNumbers BatchNumbers { get; }
        SerialNumbers SerialNumbers { get; }
        DocumentLinesBinAllocations BinAllocations { get; }
        Document_LinesAdditionalExpenses Expenses { get; }
    }
}
