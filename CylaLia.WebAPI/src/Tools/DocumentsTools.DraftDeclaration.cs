using COREDI = CylaLia.Core.DI;
using SAPbobsCOM;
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
