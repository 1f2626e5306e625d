using CylaLia.WebAPI.Model;

namespace CylaLia.WMS.API.Services.PickAndPack
{
    /// Checks a pick and pack request and gives what carries it out.
    public static class PickAndPackRequestValidator
    {
        /// A request needs a pick list, a pick line and a quantity; over-picking follows the user's settings.
        public static PickAndPackRequestExecution GetPickAndPackRequestExecution(GuiEngine engine, PickAndPackRequest request)
        {
            if (request.PickListAbsEntry <= 0) throw new CylaLiaBadRequestException("PickListAbsEntry");
            if (request.PickEntry < 0) throw new CylaLiaBadRequestException("PickEntry");
            if (request.Quantity == 0) throw new CylaLiaBadRequestException("Quantity");
            return new PickAndPackRequestExecution(engine.Connection, engine.QuantityOverPickEnabled, request.PickListAbsEntry, request.PickEntry, request.Quantity);
        }
    }
}
