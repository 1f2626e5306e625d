using System;
using System.Linq;
using CylaLia.Base;
using CylaLia.Base.SU;

namespace CylaLia.WebAPI.Model.BusinessItem
{
    public partial class BusinessItem
    {
        /// The name of the business object the item is of (its definition's Id).
        [Newtonsoft.Json.JsonIgnore] public string BusinessObjectName => BusinessObject?.Id;

        /// The first item this one depends on (SubElements) that is of the business object name and asks for the action actionType
        /// (its header ActionType, as number); null when there is none.
        public BusinessItem GetDependedObject(string name, string actionType) => SubElements.FirstOrDefault(e =>
            string.Equals(e.BusinessObjectName, name, StringComparison.InvariantCultureIgnoreCase) && e.Header.ContainsKey("ActionType")
            && Convert.ToString(e.Header.GetValueObject("ActionType") is Enum a ? Convert.ToInt32(a) : e.Header.GetValueObject("ActionType")) == actionType);

        /// Saves the unit as a storage unit over the item's connection (else the served request's); an error is given back, with what
        /// was written rolled back.
        public UpdateResult Add(LicensePlate lp)
        {
            var connection = ConnectionContext ?? BOManager.Instance.Connection;
            try
            {
                new SUManager(connection).SaveSU(lp);
                return new UpdateResult { Status = UpdateResult.ActionResult.Success };
            }
            catch (Exception e)
            {
                if (connection.InTransaction) connection.EndTransaction(SAPbobsCOM.BoWfTransOpt.wf_RollBack);
                return new UpdateResult { Status = UpdateResult.ActionResult.Error, MLV1 = new MLV(new SimpleException(e.Message), MLV.MLVType.Errored) };
            }
        }
    }
}
