// Named only by the using lines of PickReceiptsController.9 (the pick receipt handlers of another edition); nothing in this edition calls it.
namespace ODBC.Queries.WMS
{
    internal static class PickReceiptQueries
    {
    }
}
