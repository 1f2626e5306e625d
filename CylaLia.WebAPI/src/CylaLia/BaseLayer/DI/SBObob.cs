// The project's layer over the ERP's DI API: SBObob, passed through to SAPbobsCOM.SBObob.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface SBObob : BusinessObject
    {
        Recordset GetFieldValidValues(string TableName, string FieldName);
        Recordset GetSystemPermission(string UserName, string PermissionID);
    }
}
