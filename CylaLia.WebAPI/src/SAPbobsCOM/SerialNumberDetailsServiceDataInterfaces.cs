/*
 * Lists the two serial number detail data interface kinds, which take the implicit values 0 and 1
 * and get their COM identity from the attributes below.
 */
using System.Runtime.InteropServices;

namespace SAPbobsCOM
{
    [Guid("99F79975-6D5F-4FA3-917B-351CAC7B7738")]
    [TypeIdentifier("FC8030BE-F5D2-4B8E-8F92-44228FE30100", "SAPbobsCOM.SerialNumberDetailsServiceDataInterfaces")]
    public enum SerialNumberDetailsServiceDataInterfaces
    {
        sndsSerialNumberDetail,
        sndsSerialNumberDetailParams
    }
}
