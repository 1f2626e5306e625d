/*
 * Holds small nested filter objects for the pick-and-pack controller, used as predicates over
 * sub-lines, license plates and property containers. Each method compares a container's values
 * with the object's own fields, so those fields must be set before the method is called or passed
 * on as a predicate.
 */
using System;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Controllers
{
    public partial class PickAndPackController : BaseController
    {
       private sealed partial class BinContentData
        {
           internal string itemCode;
           internal int binAbs, pickAbsEntry, pickListLineNum;

           /// <summary>
           /// A sub-line matches only when all four values equal the stored fields: item code, bin,
           /// pick entry and pick line number.
           /// </summary>
           internal bool filterFunction(SubBusinessItemContainer subline)
           {
               return subline.Properties["ItemCode"] == itemCode &&
                      subline["PKL2BinAbs"] == binAbs &&
                      subline.Properties["PickAbsEntry"] == pickAbsEntry &&
                      subline.Properties["PickLineNum"] == pickListLineNum;
           }
        }

        private sealed class LicensePlateFilter
        {
            public int binAbs;
            public string distNumber;

            internal bool MatchesBin(LicensePlate whs)
            {
                // A bin number of zero or less turns bin filtering off, so every license plate
                // matches.
                return binAbs > 0 ? whs["BinAbs"] == binAbs : true;
            }

            internal bool IsParentBatch(SubBusinessItemContainer w)
            {
                return w.GetValue<string>("ManageType").EqualsICIC("B") && w.GetValue<string>("DistNumber").EqualsICIC(distNumber);
            }
        }

        private sealed partial class BinDistNumberFilter
        {
            public int binAbs;
            public string distNumber;

            internal bool Matches(SubBusinessItemContainer prp)
            {
                // The bin can be stored under either BinAbs or BinAbsEntry; each name is looked up
                // first, so only a key that exists is read. The batch number must then also match,
                // with case ignored under the invariant culture.
                return (prp.Properties.Exists(k => k.Name.EqualsICIC("BinAbs")) && prp["BinAbs"] == binAbs
                        || prp.Properties.Exists(k => k.Name.EqualsICIC("BinAbsEntry")) && prp["BinAbsEntry"] == binAbs)
                       && prp["DistNumber"].Equals(distNumber, StringComparison.InvariantCultureIgnoreCase);
            }
        }
    }
}
