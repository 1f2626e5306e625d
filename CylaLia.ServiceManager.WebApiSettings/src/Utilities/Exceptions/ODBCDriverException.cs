/*
 * Exception whose message is the EnumUtils description of the ODBCDriverStatus that failed the
 * ODBC driver check.
 */
using CylaLia.Tools;
using System;

namespace CylaLia.ServiceManager.WebApiSettings.Utilities.Exceptions
{
    using System.Resources;

    public class ODBCDriverException : Exception
    {
        protected ODBCDriverException()
          : base(){ }

        public ODBCDriverException(ODBCDriverStatus status)
          : base(EnumUtils<ODBCDriverStatus>.GetDescription(status)) { }
    }
}
