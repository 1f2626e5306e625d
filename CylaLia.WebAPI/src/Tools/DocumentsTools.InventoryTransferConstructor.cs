/*
 * Gives the nested InventoryTransfer class a "WMS" logger and a parameterless constructor that
 * does nothing.
 */
using CylaLia.WMS.API.Tools;
using NLog;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        internal partial class InventoryTransfer
        {
            /// <summary>
            /// Initialized per instance, but NLog returns the same cached logger for every "WMS"
            /// request.
            /// </summary>
            Logger _logger = LogManager.GetLogger("WMS");

            public InventoryTransfer()
            {
            }
        }
    }

}
