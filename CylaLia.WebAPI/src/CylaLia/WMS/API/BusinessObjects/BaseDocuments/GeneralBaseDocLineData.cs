/*
 * Holds one base document line as plain settable data for copying into a target document: its open
 * quantities, pricing, tree type and the expenses charged on the line. LineExpenses starts as an
 * empty list, not null.
 */
using System.Collections.Generic;
using CylaLia.BaseLayer.DI;

namespace CylaLia.WMS.API.BusinessObjects.BaseDocuments
{
    /// A base document's line as read from the database, with the manufacturing add-on's revision fields.
    public class GeneralBaseDocLineData
    {
        public string U_Revision { get; set; }
        public string U_RevisionName { get; set; }
        public int LineNum { get; set; }
        public string ItemCode { get; set; }
        public string WarehouseCode { get; set; }
        public double Quantity { get; set; }
        public double RemainingOpenQuantity { get; set; }
        public double RemainingOpenInventoryQuantity { get; set; }
        public double UnitsOfMeasurment { get; set; }
        public double UnitPrice { get; set; }
        public double Price { get; set; }
        public string Currency { get; set; }
        public int SlpCode { get; set; }
        public BoItemTreeTypes TreeType { get; set; }
        public List<BaseDocumentExpense> LineExpenses { get; set; } = new List<BaseDocumentExpense>();
    }
}
