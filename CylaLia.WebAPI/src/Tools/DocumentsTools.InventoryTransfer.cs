/*
 * Gives InventoryTransfer one shared instance, created the first time Manager is read and returned
 * on every later read.
 */
using CylaLia.Core.DI;
using CylaLia.WMS.API;
using CylaLia.WMS.API.Tools;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools
    {
        internal partial class InventoryTransfer
        {
            private static DocumentsTools.InventoryTransfer _manager { get; set; }
            public static DocumentsTools.InventoryTransfer Manager
            {
                get
                {
                    // A new instance is built only while the backing property is still null.
                    if (_manager == null)
                        _manager = new DocumentsTools.InventoryTransfer();
                    return _manager;
                }
            }

           
        }
    }
}
