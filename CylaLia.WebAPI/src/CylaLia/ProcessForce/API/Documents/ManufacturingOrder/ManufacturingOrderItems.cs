using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Enumerators;

namespace CylaLia.ProcessForce.API.Documents.ManufacturingOrder
{
    /// The lines of a manufacturing order (@CT_PF_MOR1).
    public class ManufacturingOrderItems : UdoLines<IManufacturingOrderItems>, IManufacturingOrderItems
    {
        /// <summary>
        /// current defaults to 0, the first line; on an order with no lines, setting a field adds a
        /// line first.
        /// </summary>
        public ManufacturingOrderItems(UdoBean owner, int current = 0) : base(owner, "CT_PF_MOR1", current) { }

        protected override IManufacturingOrderItems At(int index) => new ManufacturingOrderItems(Owner, index);

        public string U_ItemCode { get => Get(); set => Set(value); }
        public string U_IssueType { get => Get(); set => Set(value); }
        /// The line's key in its table (LineId).
        public int U_LineID => Int("LineId");
        public string U_WhsCode => Get();
        public double U_PlannedQty => Number();
        public double U_ActualQty => Number();
        public double U_Result => Number();
        public string U_OcrCode => Get();
        public string U_OcrCode2 => Get();
        public string U_OcrCode3 => Get();
        public string U_OcrCode4 => Get();
        public string U_OcrCode5 => Get();
        public string U_Project => Get();
        /// <summary>
        /// Only a stored "Y" reads as ynYes; an empty field or no current line reads ynNo. Setting
        /// writes "Y" or "N".
        /// </summary>
        public YesNoType U_Locked { get => Get() == "Y" ? YesNoType.ynYes : YesNoType.ynNo; set => Set(value == YesNoType.ynYes ? "Y" : "N"); }
    }
}
