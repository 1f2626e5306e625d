using CylaLia.ProcessForce.API.Core;
using CylaLia.ProcessForce.API.Enumerators;

namespace CylaLia.ProcessForce.API.Documents.ManufacturingOrder
{
    /// The lines of a manufacturing order (@CT_PF_MOR1).
    public class ManufacturingOrderItems : UdoLines<IManufacturingOrderItems>, IManufacturingOrderItems
    {
        public ManufacturingOrderItems(UdoBean owner, int current = 0) : base(owner, "CT_PF_MOR1", current) { }

        protected override IManufacturingOrderItems At(int index) => new ManufacturingOrderItems(Owner, index);

        public string U_ItemCode { get => Get(); set => Set(value); }
        public string U_IssueType { get => Get(); set => Set(value); }
        public YesNoType U_Locked { get => Get() == "Y" ? YesNoType.ynYes : YesNoType.ynNo; set => Set(value == YesNoType.ynYes ? "Y" : "N"); }
    }
}
