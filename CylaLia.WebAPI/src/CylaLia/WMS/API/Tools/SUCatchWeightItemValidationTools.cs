using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Tools.Documents;

namespace CylaLia.WMS.API.Tools
{
    public static class SUCatchWeightItemValidationTools
    {
        /// The storage-unit transactions (TransactionWMS SU...), in which catch-weight items may not go into storage units.
        public static HashSet<TransactionWMS> WMSTransactionCatchWeightSU() =>
            new HashSet<TransactionWMS>(Enum.GetValues(typeof(TransactionWMS)).Cast<TransactionWMS>().Where(t => t.ToString().StartsWith("SU")));
    }
}
