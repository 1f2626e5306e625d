using System.Collections.Generic;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.API.Barcoder;

namespace CylaLia.WebAPI.Model.DataContracts
{
    /// A receipt line as the client shows it, with its sub-lines and (optionally) all lines of the document.
    public class LineDataContract
    {
        public LineDataContract(int lineId, string itemCode, List<LineDataContract> lines)
        {
            LineId = lineId;
            ItemCode = itemCode;
            Lines = lines;
        }

        public LineDataContract(int lineId, string itemCode, string whsCode, string uom, string baseUom, decimal baseQty, string toWhsCode, string itemName, decimal quantity,
            string baseType, string uomEntry, string itemDescription, string message, string messageType, int treeType, bool newMessage, List<SubBusinessItemContainer> subLines,
            List<BarcodeDecoderHeader> decoders = null, List<LineDataContract> lines = null, decimal inWhsQuantity = 0) : this(lineId, itemCode, lines)
        {
            WhsCode = whsCode; Uom = uom; BaseUom = baseUom; BaseQty = baseQty; ToWhsCode = toWhsCode; ItemName = itemName; Quantity = quantity;
            BaseType = baseType; UomEntry = uomEntry; ItemDescription = itemDescription; Message = message; MessageType = messageType; TreeType = treeType;
            NewMessage = newMessage; SubLines = subLines ?? new List<SubBusinessItemContainer>(); Decoders = decoders; InWhsQuantity = inWhsQuantity;
        }

        public int LineId { get; set; }
        public string ItemCode { get; set; }
        public string WhsCode { get; set; }
        public string Uom { get; set; }
        public string BaseUom { get; set; }
        public decimal BaseQty { get; set; }
        public string ToWhsCode { get; set; }
        public string ItemName { get; set; }
        public decimal Quantity { get; set; }
        public string BaseType { get; set; }
        public string UomEntry { get; set; }
        public string ItemDescription { get; set; }
        public string Message { get; set; }
        public string MessageType { get; set; }
        public int TreeType { get; set; }
        public bool NewMessage { get; set; }
        public decimal InWhsQuantity { get; set; }
        public LocationType WarehouseLocationType { get; set; }
        public List<SubBusinessItemContainer> SubLines { get; set; } = new List<SubBusinessItemContainer>();
        public List<BarcodeDecoderHeader> Decoders { get; set; }
        public List<LineDataContract> Lines { get; set; }
    }
}
