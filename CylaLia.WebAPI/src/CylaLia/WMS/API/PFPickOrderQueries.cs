using CylaLia.Connection;

namespace CylaLia.WMS.API
{
    /// Settings of the manufacturing add-on that the pick order screens read.
    public class PFPickOrderQueries
    {
        /// Whether the add-on issues picked components itself (its configuration's U_AutoIssue 'Y'), for the connection registered under the token.
        public bool GetPFPickOrderAutoIssueOption(string token) =>
            ConnectionManager.Manager.GetConnection(token).ExecuteScalar<string>(@"SELECT ""U_AutoIssue"" FROM ""@CT_PF_CONFIG""") == "Y";
    }
}
