// Stand-in for the manufacturing add-on's API (ProcessForce, not to be had): the records its pick receipt actions take and give back.
using System.Collections.Generic;
using CylaLia.ProcessForce.API.Structures.UDT.Detail;
using CylaLia.ProcessForce.API.Structures.UDT.Detail.Batch;
using CylaLia.ProcessForce.API.Structures.UDT.Detail.Position;
using CylaLia.ProcessForce.API.Structures.UDT.Detail.Serial;

namespace CylaLia.ProcessForce.API.Structures.UDT
{
    /// What a manufacturing order (DocEntry, @CT_PF_OMOR) gives to receive: its product's batches, serials or a plain quantity, with their bins;
    /// PickReceipt the pick receipt it goes on (a new one when it names none), filled once done.
    public class CreatePickReceiptForProductionOrderHeader
    {
        public int DocEntry { get; set; }
        public string U_CT_ID { get; set; }
        public string IncludeProperty { get; set; }
        public string WhsCode { get; set; }
        public double Quantity { get; set; }
        public List<BinPosition> Positions { get; set; } = new List<BinPosition>();
        public List<PickedBatch> Batches { get; set; } = new List<PickedBatch>();
        public List<PickedSerial> Serials { get; set; } = new List<PickedSerial>();
        public PickReceiptReference PickReceipt { get; set; } = new PickReceiptReference();
    }

    /// A pick order (DocEntry, @CT_PF_OPOR): the products of the manufacturing orders it picked for go on one new pick receipt (PickReceipt).
    public class CreatePickReceiptForPickListHeader
    {
        public int DocEntry { get; set; }
        public string U_CT_ID { get; set; }
        public PickReceiptReference PickReceipt { get; set; } = new PickReceiptReference();
    }
}

namespace CylaLia.ProcessForce.API.Structures.UDT.Detail
{
    /// A pick receipt (@CT_PF_OPRE) by its DocEntry and number.
    public class PickReceiptReference
    {
        public int DocEntry { get; set; }
        public int No { get; set; }
    }
}

namespace CylaLia.ProcessForce.API.Structures.UDT.Detail.Batch
{
    /// A received batch and how much of it, in the given bins.
    public class PickedBatch
    {
        public string DistNumber { get; set; }
        public double Quantity { get; set; }
        public List<BinPosition> Positions { get; set; } = new List<BinPosition>();
    }
}

namespace CylaLia.ProcessForce.API.Structures.UDT.Detail.Serial
{
    /// A received serial number, in the given bin.
    public class PickedSerial
    {
        public string DistNumber { get; set; }
        public List<BinPosition> Positions { get; set; } = new List<BinPosition>();
    }
}

namespace CylaLia.ProcessForce.API.Structures.UDT.Detail.Position
{
    /// A bin (OBIN AbsEntry) and the quantity put there.
    public class BinPosition
    {
        public int BinAbsEntry { get; set; }
        public double Quantity { get; set; }
    }
}
