/*
 * Checks a store API step's warehouse code against OWHS: an unknown code fails with 1, an inactive
 * or locked warehouse with 2, any other passes.
 */
using CylaLia.Connection;

namespace CylaLia.Base
{
    /// The warehouse exists and is neither inactive nor locked.
    public class ValidatorValidWarehouse : Validator
    {
        private readonly string whsCode;

        public ValidatorValidWarehouse(string licenseInfo, WMSConnection connection, AdvancedSettings settings, string whsCode) : base(licenseInfo, connection, settings)
        {
            this.whsCode = whsCode;
        }

        public override ResponseData Validate()
        {
            var row = Connection.ExecuteMultiFieldQuery("SELECT \"Inactive\", \"Locked\" FROM \"OWHS\" WHERE \"WhsCode\" = @p0", WMSConnection.Args(whsCode ?? ""));
            if (row.Header.Count == 0) return Failed(1, "ErrInvalidWhsCode");
            // Either flag equal to Y fails the check; any other value, null included, passes.
            if (row.GetValue<string>("Inactive") == "Y" || row.GetValue<string>("Locked") == "Y") return Failed(2, "ErrWhsCodeInactive");
            return Passed();
        }
    }
}
