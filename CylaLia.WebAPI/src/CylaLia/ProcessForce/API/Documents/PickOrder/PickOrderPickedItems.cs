/*
 * Maps a pick order's picked-line fields onto the UdoLines cursor; each setter writes the current
 * line, adding a line first when there is none.
 */
using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickOrder
{
    /// The picked lines of a pick order (@CT_PF_POR2).
    public class PickOrderPickedItems : UdoLines<IPickOrderPickedItems>, IPickOrderPickedItems
    {
        public PickOrderPickedItems(UdoBean owner, int current = 0) : base(owner, "CT_PF_POR2", current) { }

        protected override IPickOrderPickedItems At(int index) => new PickOrderPickedItems(Owner, index);

        /// <summary>
        /// An empty field or no current line reads as 0.
        /// </summary>
        public int U_ReqItmLn { get => Int(); set => Set(value); }
        public string U_ItemCode { get => Get(); set => Set(value); }
        public double U_Quantity { get => Number(); set => Set(value); }
        /// <summary>
        /// Get already turns a missing value into an empty string.
        /// </summary>
        public string U_BnDistNumber { get => Get() ?? ""; set => Set(value); }
        public string U_SnDistNumber { get => Get(); set => Set(value); }
        public int U_SnSysNumber { get => Int(); set => Set(value); }
    }
}
