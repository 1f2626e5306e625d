namespace CylaLia.WMS.Database
{
    /// The procedure an administrator creates in a company with the manufacturing add-on: it registers the WMS tables as user tables.
    public static class InstallProcedureService
    {
        public const string ProcedureName = "CT_WMS_PF_INSTALL";

        public static string PF_Install_Procedure =>
@"CREATE OR REPLACE PROCEDURE """ + ProcedureName + @"""()
LANGUAGE sql
AS $$
    INSERT INTO ""OUTB"" (""TableName"", ""Descr"", ""ObjectType"")
    SELECT substr(table_name, 2), substr(table_name, 2), 0 FROM information_schema.tables WHERE table_name LIKE '@CT\_WMS\_%'
    ON CONFLICT (""TableName"") DO NOTHING;
$$;";
    }
}
