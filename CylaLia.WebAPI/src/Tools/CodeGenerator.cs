using CylaLia.Connection;

namespace CylaLia.WebAPI.Tools
{
    /// Codes of a master-data UDO's rows: one past the highest numeric code in @udoCode, zero-padded to the length.
    public class CodeGenerator
    {
        private readonly string udoCode;
        private readonly int length;

        public CodeGenerator(string udoCode, int length)
        {
            this.udoCode = udoCode;
            this.length = length;
        }

        public string GenerateCode(WMSConnection conn) =>
            (conn.ExecuteScalar<long>($"SELECT COALESCE(MAX(CAST(\"Code\" AS bigint)), 0) FROM \"@{udoCode}\" WHERE \"Code\" ~ '^[0-9]+$'") + 1).ToString().PadLeft(length, '0');
    }
}
