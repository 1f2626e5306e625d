/*
 * One pallet and tray code pair of a container, with its SubBusinessItemContainer line; plain data
 * only.
 */
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Model
{
    public class MetadataContainerPallet
    {
        public string PalletCode { get; set; }
        public string TrayCode { get; set; }
        public SubBusinessItemContainer SubBusinessItemContainer { get; set; }
    }
}
