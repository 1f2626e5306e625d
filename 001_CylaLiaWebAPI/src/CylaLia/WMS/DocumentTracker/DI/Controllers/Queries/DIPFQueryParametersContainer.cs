// Named only by the using lines of PickReceiptsController.9 (the pick receipt handlers of another edition); nothing in this edition calls it.
namespace CylaLia.WMS.DocumentTracker.DI.Controllers.Queries
{
    internal static class DIPFQueryParametersContainer
    {
    }
}
