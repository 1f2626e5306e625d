// Named only by the using lines of PickReceiptsController.9 (the pick receipt handlers of another edition); nothing in this edition calls it.
namespace CylaLia.Base.General
{
    internal static class ApplicationExceptionType
    {
    }
}
