/*
 * Declares the fields of a pick receipt's item line; PickReceiptRequiredItems implements them on
 * the UdoLines cursor.
 */
using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// A line of a pick receipt's items to receive.
    public interface IPickReceiptRequiredItems
    {
        int U_LineNum { get; set; }
        string U_ItemCode { get; set; }
        string U_WhsCode { get; set; }
        double U_PickedQty { get; set; }
        double U_Price { get; set; }
        string U_Classification { get; set; }
        string U_SuppRef { get; set; }
        /// <summary>
        /// User fields of the current line.
        /// </summary>
        IUDFItems UDFItems { get; }
    }
}
