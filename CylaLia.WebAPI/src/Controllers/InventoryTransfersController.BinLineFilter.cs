/*
 * Provides two predicates that match a sub-item on bin entry, a BinAction of "from" or "to", and
 * line id, comparing against the bin reference and line id held in the filter's fields.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using System;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    public partial class InventoryTransfersController : BaseController
    {
        private sealed partial class BinLineFilter
        {
            /// <summary>
            /// binRef is dynamic, so its binAbs member is bound at run time and must exist when
            /// either predicate runs.
            /// </summary>
            public dynamic binRef;
            public int binRefLineId;

            internal bool MatchesFromBinLine(SubBusinessItemContainer x)
            {
                // The BinAction existence check comes before BinAction is read, so &&
                // short-circuiting returns false for items lacking it without reading its value.
                return x["BinAbsEntry"] == binRef.binAbs
                    && x.Properties.Exists(w => w.Name.EqualsICIC("BinAction"))
                    && x["BinAction"].ToString().Equals("from", StringComparison.InvariantCultureIgnoreCase)
                    && x["LineId"] == binRefLineId;
            }

            internal bool MatchesToBinLine(SubBusinessItemContainer x)
            {
                // Same test as MatchesFromBinLine, except BinAction must equal "to", ignoring
                // case.
                return x["BinAbsEntry"] == binRef.binAbs
                    && x.Properties.Exists(w => w.Name.EqualsICIC("BinAction"))
                    && x["BinAction"].ToString().Equals("to", StringComparison.InvariantCultureIgnoreCase)
                    && x["LineId"] == binRefLineId;
            }
        }
    }
}
