using CylaLia.Core.UI.Mvc.SBOForm;
using COREDI = CylaLia.Core.DI;
using CORECOM = CylaLia.Core.Common;
using SAPbobsCOM;
using static CylaLia.WMS.API.Tools.SystemInformation;
namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools
    {
        /// <summary>
        /// Nested in the partial DocumentsTools class; it declares no members, so for now it serves
        /// only as a type name.
        /// </summary>
        internal partial class Draft
        {
           
        }

    }
}
