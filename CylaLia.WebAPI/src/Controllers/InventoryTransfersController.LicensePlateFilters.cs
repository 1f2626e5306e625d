/*
 * Nested helper classes hold captured values and expose predicates over document lines
 * (SubBusinessItemContainer) and license plates, for filtering within
 * InventoryTransfersController. The values are a batch, an SU code, a line number, an item code,
 * an SSCC and a UoM. Each class's public fields must be set before its methods are called.
 * TransferContext is shared with QuantityUpdater, which finds a line of the target document by its
 * WMS line number. It then recalculates that line's quantities through HelperQty, using the
 * controller's connection.
 */
using System;
using System.Linq;

using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.SU;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        private sealed partial class BatchSelector
        {
            public string batch;

            internal bool HasBatch(SubBusinessItemContainer x)
            {
                // Compares the line's DistNumber text to batch with invariant, case-insensitive
                // rules, so "b01" matches "B01".
                return x["DistNumber"].ToString().Equals(batch, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        private sealed partial class TransferContext
        {
            public string suCode;

            public BusinessItem to;

            public InventoryTransfersController controller;

            internal bool IsSameLicensePlate(LicensePlate k)
            {
                // SUCode is read with a null default before the case-insensitive comparison with
                // suCode.
                return ((BusinessItem)k).GetValue<string>("SUCode", null).EqualsICIC(suCode);
            }

            internal bool MatchesItemCode(SubBusinessItemContainer k)
            {
                // ItemCode is trimmed first, so trailing padding on the stored code does not
                // prevent a match with suCode.
                return k.GetValue<string>("ItemCode").Trim().EqualsICIC(suCode);
            }

            internal bool MatchesChildItemCode(SubBusinessItemContainer k)
            {
                return k.GetValue<string>("ItemCode").Trim().EqualsICIC(suCode);
            }
        }

        private sealed class QuantityUpdater
        {
            public SUTools suTools;

            public TransferContext context;

            internal void UpdateLineQuantity(int wmslinenum)
            {
                // Only the first child collection of to is searched, and only the first line
                // carrying the requested WMSLineNum is taken; any later line with the same number
                // is left unchanged.
                SubBusinessItemContainer subBusinessItemContainer = context.to.Childs[0].Properties.Where<SubBusinessItemContainer>((SubBusinessItemContainer k) => k.GetValue<int>("WMSLineNum").Equals(wmslinenum)).FirstOrDefault<SubBusinessItemContainer>();
                // When no line has that number, nothing is updated.
                if (subBusinessItemContainer != null)
                {
                    string value = subBusinessItemContainer.GetValue<string>("ItemCode").Trim();
                    // The license plate argument is resolved by suTools from to's LicensePlates
                    // over the controller's connection; the remaining trailing arguments are fixed
                    // values.
                    HelperQty helperQty = new HelperQty(context.to, subBusinessItemContainer.Properties, context.controller.Connection, value, subBusinessItemContainer.GetValue<int>("WMSLineNum"), this.suTools.GetLicensePlateFromShortValue(context.controller.Connection, context.to.LicensePlates, true), -1, false, "", false);
                    helperQty.SetQuantityProperty();
                    helperQty.SetQuantityInSU();
                }
            }
        }

        private sealed partial class WmsLineFilter
        {
            public int wmslinenum;

            internal bool MatchesLine(SubBusinessItemContainer k)
            {
                return k.GetValue<int>("WMSLineNum").Equals(this.wmslinenum);
            }
        }

        private sealed partial class LicensePlateFilter
        {
            public string itemCode;

            public string susccc;

            public string lplCode;

            public string uoM;

            internal bool MatchesItemCode(SubBusinessItemContainer k)
            {
                return k.GetValue<string>("ItemCode").EqualsICIC(this.itemCode);
            }

            internal bool MatchesSscc(LicensePlate s)
            {
                return ((BusinessItem)s)["SSCC"].Equals(this.susccc, StringComparison.InvariantCultureIgnoreCase);
            }

            internal bool IsSavedLicensePlate(LicensePlate s)
            {
                // A plate with the matching SUCode satisfies exactly one of this check and
                // IsNewLicensePlate, depending on its InDB flag.
                return ((BusinessItem)s)["SUCode"].Equals(this.lplCode, StringComparison.InvariantCultureIgnoreCase) && ((BusinessItem)s)["InDB"];
            }

            internal bool IsNewLicensePlate(LicensePlate s)
            {
                return ((BusinessItem)s)["SUCode"].Equals(this.lplCode, StringComparison.InvariantCultureIgnoreCase) && !((BusinessItem)s)["InDB"];
            }

            internal bool MatchesLicensePlate(LicensePlate k)
            {
                // Unlike the two checks above, this reads SUCode from the plate's Header rather
                // than from the plate itself.
                return k.Header.GetValue<string>("SUCode").EqualsICIC(this.lplCode);
            }

            internal bool MatchesItemAndUoM(SubBusinessItemContainer ln)
            {
                // Both ItemCode and UoM must match, each case-insensitively; unlike
                // TransferContext, ItemCode is not trimmed here.
                return ln["ItemCode"].Equals(this.itemCode, StringComparison.InvariantCultureIgnoreCase) && ln["UoM"].Equals(this.uoM, StringComparison.InvariantCultureIgnoreCase);
            }
        }
    }
}
