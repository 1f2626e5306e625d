/*
 * In its constructor, finds the connection user's OUSR row by USER_CODE, with the employee
 * left-joined. A user without an employee gets EmpID 0, and a missing printer name becomes an
 * empty string.
 */
using CylaLia.Connection;
using CylaLia.WebAPI.Model.Printer.Interface;

namespace CylaLia.WebAPI.Model.Printer
{
    /// The connection's ERP user (OUSR) with its employee (OHEM) and printer (OUSR.U_PrinterName).
    public class UserPrinter : IUserPrinter
    {
        public UserPrinter(WMSConnection conn)
        {
            CompanyName = conn.DatabaseName;
            var user = conn.ExecuteMultiFieldQuery(@"SELECT T0.""USERID"", COALESCE(T0.""U_PrinterName"", '') AS ""Printer"", COALESCE(T1.""empID"", 0) AS ""EmpID"" FROM ""OUSR"" T0 LEFT JOIN ""OHEM"" T1 ON T1.""userId"" = T0.""USERID"" WHERE T0.""USER_CODE"" = @p0",
                WMSConnection.Args(conn.UserName));
            // When the query gives no values, UserId and EmployeeId stay 0 and PrinterNameInSAP
            // keeps its empty default; CompanyName is already set. (Note: nothing here signals the
            // failed lookup to the caller.)
            if (user.Header.Count == 0) return;
            UserId = user.GetValue<int>("USERID");
            EmployeeId = user.GetValue<int>("EmpID");
            PrinterNameInSAP = user.GetValue<string>("Printer");
        }

        public string CompanyName { get; }
        public int UserId { get; }
        public int EmployeeId { get; }
        public string PrinterNameInSAP { get; } = "";
    }
}
