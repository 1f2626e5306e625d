namespace CylaLia.WebAPI.Model.Printer.Interface
{
    /// Who a print request is made for: the company, the ERP user and employee, and the user's printer set in the ERP.
    public interface IUserPrinter
    {
        string CompanyName { get; }
        int UserId { get; }
        int EmployeeId { get; }
        string PrinterNameInSAP { get; }
    }
}
