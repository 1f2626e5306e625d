namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A storage unit (licence plate): a BusinessItem whose lines are its content and whose LicensePlates are the units inside it.
    public class LicensePlate : BusinessItem
    {
        public LicensePlate() { }

        /// The unit described by the item (its header, lines, inner units and user fields).
        public LicensePlate(BusinessItem source)
        {
            Header = source.Header;
            UserFields = source.UserFields;
            Childs = source.Childs;
            LicensePlates = source.LicensePlates;
            WorkflowID = source.WorkflowID;
        }
    }
}
