/*
 * Lists the two batch number detail data interface kinds, which take the implicit values 0 and 1
 * and are tied to a COM type library by the attributes.
 */
using System.Runtime.InteropServices;

namespace SAPbobsCOM
{
    [Guid("BBA98EA6-8E30-4B59-83FE-924DB068F8FF")]
    [TypeIdentifier("FC8030BE-F5D2-4B8E-8F92-44228FE30100", "SAPbobsCOM.BatchNumberDetailsServiceDataInterfaces")]
    public enum BatchNumberDetailsServiceDataInterfaces
    {
        bndsBatchNumberDetail,
        bndsBatchNumberDetailParams
    }
}
