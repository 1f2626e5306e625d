// The project's layer over the ERP's DI API: SBObob, passed through to SAPbobsCOM.SBObob.
using System;

namespace CylaLia.BaseLayer.DI
{
    public interface SBObob : IDisposable
    {
        UserFields UserFields { get; }
        int Add();
        int Update();
        int Remove();
        string GetAsXML();
        void SaveToFile(string FileName);
        int UpdateFromXML(string FileName);
        Recordset GetFieldValidValues(string TableName, string FieldName);
        Recordset GetSystemPermission(string UserName, string PermissionID);
    }
}
