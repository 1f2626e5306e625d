using System.Linq;
using NLog;
using static CylaLia.Connection.WMSConnection;

namespace CylaLia.Base.SU
{
    /// The pick orders a storage unit is picked for.
    public class SuPickPackOrders
    {
        private readonly Logger logger;
        private readonly SULDHelper helper;

        public SuPickPackOrders(Logger logger, SULDHelper helper)
        {
            this.logger = logger;
            this.helper = helper;
        }

        /// The pick order of the unit's pick order line of that WMSLineNum: Code its DocNum, ObjectKey its DocEntry, PickByQuantity N when its
        /// item is picked unit by unit (serial numbers), Response its line as {"Code":[{"Value":"WMSLineNum::DocNum::LineNum"}]}; Error when the line or
        /// the order is not there, or the order is no longer open.
        public PostResult GetPickOrder(WebAPI.Model.BusinessItem.LicensePlate su, int parentWMSLineNum)
        {
            var line = su.GetSubBusinessItemsContainer("PickOrderLines").FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == parentWMSLineNum);
            if (line == null)
                return PostResult.Failed("The unit has no pick order line " + parentWMSLineNum);
            var order = helper.Connection.ExecuteList("SELECT \"DocEntry\", \"DocNum\", \"U_Status\" FROM \"@CT_PF_OPOR\" WHERE \"DocEntry\" = @p0",
                Args(line.GetValue<int>("DocEntry")), out int count).FirstOrDefault();
            if (order == null || order.GetValue<string>("U_Status") != "O")
            {
                logger.Warn("Pick order {0} of storage unit {1} is not open", line.GetValue<int>("DocEntry"), su["Code"]);
                return PostResult.Failed("Pick Order is deleted.");
            }
            var result = new PostResult
            {
                Result = ResultType.OK,
                Code = order.GetValue<int>("DocNum").ToString(),
                ObjectKey = order.GetValue<int>("DocEntry"),
                Response = "{\"Code\":[{\"Value\":\"" + parentWMSLineNum + "::" + order.GetValue<int>("DocNum") + "::" + line.GetValue<int>("LineNum") + "\"}]}",
            };
            result.Values.SetValue("PickByQuantity", SystemHelper.GetUnitOfMeasure(helper, line.GetValue<string>("ItemCode")) == 0 ? "N" : "Y");
            return result;
        }
    }
}
