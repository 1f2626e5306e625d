/*
 * Lists the put-aways that a PutAwayModel yields for receipt pallets, builds the transactions that
 * would post them, and builds the put-away of a single pallet by its entry.
 */
using System;
using System.Collections.Generic;
using CylaLia.WMS.API.Filters;
using CylaLia.WMS.API.Transactions;

namespace CylaLia.WMS.API.DocumentsServices
{
    public interface IInventoryInService : IDisposable
    {
        List<InventoryInRow> GetMatchingInventoryInPutaway(Filter filter, Sorter sorter, PutAwayModel model);
        TransactionWMS GetMatchingInventoryInPutawayTransactions(Filter filter, PutAwayModel model, bool doTest);
        InventoryIn CreateMatchingInventoryInPutaway(int receiptPalletDocEntry, PutAwayModel model);
    }
}
