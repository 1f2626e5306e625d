using System;
using System.Collections.Generic;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Services.SU
{
    /// Adding existing storage units to (or removing them from) a document, kept across requests until completed.
    public interface ISUTransaction
    {
        string Guid { get; set; }
        TransactionWMS TransactionType { get; }
        BusinessItem ParentTransactionBI { get; set; }
        List<LicensePlate> LicensePlates { get; set; }
        bool IsDelete { get; set; }
        DateTime LastUsed { get; set; }
    }
}
