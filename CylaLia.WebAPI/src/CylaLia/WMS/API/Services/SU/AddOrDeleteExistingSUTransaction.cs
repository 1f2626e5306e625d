/*
 * Holds one open transaction that adds existing storage units to a document or, with IsDelete,
 * removes them; SUTransactionService keeps it by Guid.
 */
using System;
using System.Collections.Generic;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;

namespace CylaLia.WMS.API.Services.SU
{
    public class AddOrDeleteExistingSUTransaction : ISUTransaction
    {
        public AddOrDeleteExistingSUTransaction(TransactionWMS transactionType, BusinessItem parent)
        {
            TransactionType = transactionType;
            ParentTransactionBI = parent;
        }

        public string Guid { get; set; }
        public TransactionWMS TransactionType { get; }
        public BusinessItem ParentTransactionBI { get; set; }
        public List<LicensePlate> LicensePlates { get; set; } = new List<LicensePlate>();
        public bool IsDelete { get; set; }
        /// <summary>
        /// Starts at creation time and is refreshed on register and lookup; idle transactions are
        /// freed by its age.
        /// </summary>
        public DateTime LastUsed { get; set; } = DateTime.Now;
    }
}
