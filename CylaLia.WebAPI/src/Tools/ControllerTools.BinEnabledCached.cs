/*
 * Caches, per warehouse code, whether the warehouse uses bins, so each code is looked up through
 * the connection at most once per instance. BinEnabled and its alias IsBinEnabled fill the cache
 * on a miss, and SaveBinEnabled fills it from a storage unit and its nested units without a query.
 * Once a code has an entry, that entry is never replaced.
 */
using System.Collections.Generic;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public class BinEnabledCached
        {
            Dictionary<string, bool> binEnabledDict = null;
            public BinEnabledCached()
            {
                binEnabledDict = new Dictionary<string, bool>();
            }

            public bool BinEnabled(WMSConnection conn, string whsCode)
            {
                bool binEnabled;
                if (binEnabledDict.ContainsKey(whsCode))
                {
                    binEnabledDict.TryGetValue(whsCode, out binEnabled);
                    return binEnabled;
                }

                binEnabled = conn.BinEnabled(whsCode);
                binEnabledDict.Add(whsCode, binEnabled);
                return binEnabled;

            }

            public bool IsBinEnabled(WMSConnection conn, string whsCode) => BinEnabled(conn, whsCode);

            /// Remembers the bin flag of the storage unit's warehouse (a unit with a bin is in a bin warehouse), and of the units inside it.
            public void SaveBinEnabled(LicensePlate lp)
            {
                if (lp == null) return;
                string whsCode = lp.GetValue<string>("WhsCode");
                // Empty codes are skipped, and a warehouse already known keeps its first value.
                // For example, BinAbs 0 stores false and BinAbs 12 stores true.
                if (!string.IsNullOrEmpty(whsCode) && !binEnabledDict.ContainsKey(whsCode))
                    binEnabledDict.Add(whsCode, lp.GetValue<int>("BinAbs") > 0);
                lp.LicensePlates.ForEach(SaveBinEnabled);
            }
        }
    }
}
