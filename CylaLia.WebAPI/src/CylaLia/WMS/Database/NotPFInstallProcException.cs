using System;

namespace CylaLia.WMS.Database
{
    /// The manufacturing add-on is installed but its install procedure for the WMS (InstallProcedureService.PF_Install_Procedure) is not in the company database.
    public class NotPFInstallProcException : Exception
    {
        public NotPFInstallProcException() : base("The ProcessForce install procedure " + InstallProcedureService.ProcedureName + " is missing.") { }
    }
}
