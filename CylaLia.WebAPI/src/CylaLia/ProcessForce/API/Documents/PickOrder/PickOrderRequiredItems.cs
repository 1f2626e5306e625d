/*
 * Maps each field of a pick order's material lines onto the UdoLines cursor. Getters read the
 * current line, setters write it and add a new last line when the cursor is on none, and At gives
 * a cursor per line for enumeration.
 */
using CylaLia.ProcessForce.API.Core;

namespace CylaLia.ProcessForce.API.Documents.PickOrder
{
    /// The materials a pick order is to pick (@CT_PF_POR1).
    public class PickOrderRequiredItems : UdoLines<IPickOrderRequiredItems>, IPickOrderRequiredItems
    {
        /// <summary>
        /// current defaults to 0, so a fresh instance reads the first line; with no lines, getters
        /// return empty text or 0.
        /// </summary>
        public PickOrderRequiredItems(UdoBean owner, int current = 0) : base(owner, "CT_PF_POR1", current) { }

        protected override IPickOrderRequiredItems At(int index) => new PickOrderRequiredItems(Owner, index);

        public string U_ItemCode { get => Get(); set => Set(value); }
        public string U_Revision { get => Get(); set => Set(value); }
        public string U_SrcWhsCode { get => Get(); set => Set(value); }
        /// <summary>
        /// Number turns an empty field into 0, so an unset quantity reads 0.
        /// </summary>
        public double U_PlannedQty { get => Number(); set => Set(value); }
        public double U_PickedQty { get => Number(); set => Set(value); }
        public double U_IssuedQty { get => Number(); set => Set(value); }
        /// <summary>
        /// U_BaseEntry and U_BaseLineNo read 0 when the field is empty.
        /// </summary>
        public int U_BaseEntry { get => Int(); set => Set(value); }
        public int U_BaseLineNo { get => Int(); set => Set(value); }
        public string U_BaseRef { get => Get(); set => Set(value); }
        public string U_BaseType { get => Get(); set => Set(value); }
        public string U_DocType { get => Get(); set => Set(value); }
        public string U_AccCode { get => Get(); set => Set(value); }
        public string U_OcrCode { get => Get(); set => Set(value); }
        public string U_OcrCode2 { get => Get(); set => Set(value); }
        public string U_OcrCode3 { get => Get(); set => Set(value); }
        public string U_OcrCode4 { get => Get(); set => Set(value); }
        public string U_OcrCode5 { get => Get(); set => Set(value); }
        public string U_Project { get => Get(); set => Set(value); }
        public string U_BPCode { get => Get(); set => Set(value); }
    }
}
