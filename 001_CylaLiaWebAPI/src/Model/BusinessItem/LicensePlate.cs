namespace CylaLia.WebAPI.Model.BusinessItem
{
    /// A storage unit (licence plate): a BusinessItem whose lines are its content and whose LicensePlates are the units inside it.
    public class LicensePlate : BusinessItem
    {
    }
}
