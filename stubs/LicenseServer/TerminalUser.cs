// Stand-in for the CylaLia licence server's terminal-user record.
namespace CylaLia.License.Client
{
    public class TerminalUser
    {
        public string EmployeeName { get; set; }
    }
}
