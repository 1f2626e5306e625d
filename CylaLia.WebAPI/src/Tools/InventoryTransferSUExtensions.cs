using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    /// The checks and splits of a storage unit moved by a bin-to-bin transfer document.
    public static class InventoryTransferSUExtensions
    {
        /// Refuses (400) a unit that is missing or is not a unit of the document's item.
        public static void CheckSUForDocumentInventoryTransfer(this SUTools tools, string itemCode, LicensePlate su)
        {
            if (su == null || !su.GetValue<string>("ItemCode").EqualsICIC(itemCode))
                throw new APIException(1, $"Object {itemCode}: the selected storage unit is not one of this item") { HttpStatusCode = 400, ExceptionType = ExceptionType.WithoutException };
        }

        /// The unit split for the transfer: a whole-unit transfer keeps it as it is, otherwise the units to detach are taken out.
        public static ReturnDecomp GetDetachedAndDecomposedSUs(this SUDecompose decompose, LicensePlate su, bool toBinFullSUTransfer)
        {
            var bi = new BusinessItem();
            bi.LicensePlates.Add(su);
            return toBinFullSUTransfer ? new ReturnDecomp { susDecomposed = bi, su = bi } : decompose.GetDecompose(bi);
        }
    }
}
