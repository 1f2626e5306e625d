/*
 * Maps a pick receipt's item lines onto the UdoLines cursor. Getters read the current line and
 * setters write it, adding a new last line when there is none.
 */
using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickReceipt
{
    /// The items a pick receipt is to receive (@CT_PF_PRE1).
    public class PickReceiptRequiredItems : UdoLines<IPickReceiptRequiredItems>, IPickReceiptRequiredItems
    {
        /// <summary>
        /// current defaults to 0, the first line; At gives each index its own cursor.
        /// </summary>
        public PickReceiptRequiredItems(UdoBean owner, int current = 0) : base(owner, "CT_PF_PRE1", current) { }

        protected override IPickReceiptRequiredItems At(int index) => new PickReceiptRequiredItems(Owner, index);

        public string U_ItemCode { get => Get(); set => Set(value); }
        /// <summary>
        /// Int reads 0 when the field is empty.
        /// </summary>
        public int U_BaseEntry { get => Int(); set => Set(value); }
        public string U_WhsCode { get => Get(); set => Set(value); }
        public double U_PlannedQty { get => Number(); set => Set(value); }
        public double U_PickedQty { get => Number(); set => Set(value); }
        public double U_Price { get => Number(); set => Set(value); }
        public string U_Classification { get => Get(); set => Set(value); }
        public string U_SuppRef { get => Get(); set => Set(value); }
    }
}
