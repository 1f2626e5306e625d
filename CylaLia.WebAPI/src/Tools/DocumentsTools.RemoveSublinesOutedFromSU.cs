/*
 * For each non-SU line in the first child of parent, drops sublines flagged OutFromSU whose source
 * SU is missing or listed in suCodes, along with their bin allocations. It then lowers the line's
 * quantities by the sublines that came from unlisted SUs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.WMS.API.Tools;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Base.Extensions;
using Microsoft.CSharp.RuntimeBinder;

namespace CylaLia.WebAPI.Tools
{
    partial class DocumentsTools : IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Needs parent.Childs to have at least one element; suCodes matching is exact and
        /// case-sensitive, unlike the property-name checks.
        /// </summary>
        public static void RemoveSublinesOutedFromSU(BusinessItem parent, List<string> suCodes)
        {
            //Usuwanie sublinii, ktorych w ogole nie powino byc
            parent.Childs[0].Properties
                  .Where(z => !z.Properties.Exists(w => w.Name.EqualsICIC("ItemType")) || !z.GetValue<string>("ItemType").EqualsICIC("SU"))
                  .ToList()
                  .ForEach(k =>
                  {
                      // Example: with suCodes ["A"], an unflagged subline from SU "B" with
                      // Quantity 3 adds 3 here but stays on the line.
                      var newQty = k.SubLines.Where(s => !s.Properties.Exists(q => q.Name.EqualsICIC("OutFromSU")) && (s.Properties.Exists(q => q.Name.EqualsICIC("FromSUCode")) && !suCodes.Contains(s.Properties["FromSUCode"]))).Sum(w => w.GetValue<double>("Quantity"));
                      var newQtyBaseUnits = k.SubLines.Where(s => !s.Properties.Exists(q => q.Name.EqualsICIC("OutFromSU")) && (s.Properties.Exists(q => q.Name.EqualsICIC("FromSUCode")) && !suCodes.Contains(s.Properties["FromSUCode"]))).Sum(w => w.GetValue<double>("QuantityBaseUnits"));

                      // This set never overlaps the one summed above, since that one requires
                      // OutFromSU to be absent.
                      var lstOutFromSU = k.SubLines.Where(s => s.Properties.Exists(q => q.Name.EqualsICIC("OutFromSU")) && (!s.Properties.Exists(q => q.Name.EqualsICIC("FromSUCode")) || suCodes.Contains(s.Properties["FromSUCode"]))).Select(x => (int)x["LineId"]).ToList();

                      if (lstOutFromSU.Any())
                      {
                          k.SubLines.RemoveAll(s => lstOutFromSU.Contains(s.GetValue<int>("LineId")));
                          // Bin allocations are matched to sublines by the same LineId.
                          k.BinAllocations.RemoveAll(s => lstOutFromSU.Contains(s.GetValue<int>("LineId")));
                      }


                      // Only the kept sublines summed above reduce the totals; the removed
                      // sublines subtract nothing.
                      k["Quantity"] -= newQty;
                      if (k.Properties.Exists(w => w.Name.EqualsICIC("QuantityBaseUnits")))
                          k["QuantityBaseUnits"] -= newQtyBaseUnits;
                  });
        }

    }

}
