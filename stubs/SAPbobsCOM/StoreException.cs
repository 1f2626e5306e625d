// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: a refused business object operation with its DI error code.
using System;

namespace SAPbobsCOM
{
    internal class StoreException : Exception
    {
        internal readonly int Code;

        internal StoreException(int code, string message) : base(message ?? "Operation failed")
        {
            Code = code;
        }
    }
}
