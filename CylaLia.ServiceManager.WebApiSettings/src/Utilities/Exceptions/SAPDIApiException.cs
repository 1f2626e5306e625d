/*
 * Exception whose message is the EnumUtils description of a SAPDIApiStatus; LoadDataGridCompany
 * throws it without the DI API.
 */
using CylaLia.Tools;
using System;

namespace CylaLia.ServiceManager.WebApiSettings.Utilities.Exceptions
{
    using System.Resources;

    public class SAPDIApiException : Exception
    {
        protected SAPDIApiException()
          : base() { }

        public SAPDIApiException(SAPDIApiStatus status)
          : base(EnumUtils<SAPDIApiStatus>.GetDescription(status)) { }
    }
}
