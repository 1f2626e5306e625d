// Named only by the using lines of PickReceiptsController.9 (the pick receipt handlers of another edition); nothing in this edition calls it.
namespace CylaLia.Core.DI.PF.PickReceipts
{
    internal static class PickReceiptQueries
    {
    }
}
