// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the bridge object's look-ups.
namespace SAPbobsCOM
{
    public class SBObob : BusinessObject
    {
        /// <summary>Valid values (value, description) of a user field, from CUFD/UFD1.</summary>
        public Recordset GetFieldValidValues(string TableName, string FieldName)
        {
            var rs = new Recordset(Company);
            Company.Query(() => rs.Run(@"SELECT v.""FldValue"", v.""Descr"" FROM ""UFD1"" v JOIN ""CUFD"" f ON f.""TableID"" = v.""TableID"" AND f.""FieldID"" = v.""FieldID""
                     WHERE f.""TableID"" = @t AND 'U_' || f.""AliasID"" = @f ORDER BY v.""IndexID""", ("t", TableName), ("f", FieldName)));
            return rs;
        }

        /// <summary>The user's permission value for a permission id, from USR3.</summary>
        public Recordset GetSystemPermission(string UserName, string PermissionID)
        {
            var rs = new Recordset(Company);
            Company.Query(() => rs.Run(@"SELECT p.""Permission"" FROM ""USR3"" p JOIN ""OUSR"" u ON u.""USERID"" = p.""UserLink"" WHERE u.""USER_CODE"" = @u AND p.""PermId"" = @p",
                ("u", UserName), ("p", PermissionID)));
            return rs;
        }
    }
}
