/*
 * Copies a child item's destination warehouse and bin values from its header into a container, but
 * only when the child names a non-empty destination warehouse.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.TimeActionFilter;
using OpenNETCF.IoC;
using System.Net.Http;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    [TimeActionFilter]
    public partial class StorageUnitsController : BaseController
    {
        /// <summary>
        /// When c is null nothing happens, and any container field whose name is missing from the
        /// header keeps its current value.
        /// </summary>
        private static void CopyLocationDataFromChild(BusinessItem child, SubBusinessItemContainer c)
        {
            if (c != null)
            {
                // A missing or empty ToWhsCode skips all three copies, bin fields included.
                if (child.Header.Exists(k => k.Name.EqualsICIC("ToWhsCode")) && !string.IsNullOrEmpty((string)child.Header["ToWhsCode"]))
                {
                    if (child.Header.Exists(k => k.Name.EqualsICIC("ToWhsCode")) && !string.IsNullOrEmpty((string)child.Header["ToWhsCode"]))
                        c["ToWhsCode"] = child.Header["ToWhsCode"];
                    // ToBinAbs is copied whenever the header has it, even if its value is null or
                    // empty, unlike the two code fields.
                    if (child.Header.Exists(k => k.Name.EqualsICIC("ToBinAbs")))
                        c["ToBinAbs"] = child.Header["ToBinAbs"];
                    if (child.Header.Exists(k => k.Name.EqualsICIC("ToBinCode")) && !string.IsNullOrEmpty((string)child.Header["ToBinCode"]))
                        c["ToBinCode"] = child.Header["ToBinCode"];
                }
            }
        }
    }
}
