/*
 * Item lookups are cached in one shared ConcurrentDictionary per process. The key combines the
 * database and the item, so the same item code in two company databases is kept apart. A miss or a
 * reload runs one OITM query and stores the result.
 */
using System;
using System.Collections.Concurrent;
using CylaLia.Connection;
using SAPbobsCOM;

namespace CylaLia.ProcessForce.API
{
    /// Item master values by company database and item code, read from OITM once (again when reload is set).
    public class ItemCache
    {
        private readonly ConcurrentDictionary<string, ItemVersion> items = new ConcurrentDictionary<string, ItemVersion>();

        public static ItemCache Instance { get; } = new ItemCache();

        public ItemVersion GetItemDetails(WMSConnection company, string itemCode, bool reload)
        {
            var key = company.DatabaseName + "\u0001" + itemCode;
            // With reload set, the cache is skipped and the fresh row replaces the stored entry.
            if (!reload && items.TryGetValue(key, out var cached))
                return cached;
            var row = company.ExecuteMultiFieldQuery("SELECT \"ItemCode\", \"NumInSale\", \"ManSerNum\", \"ManBtchNum\", \"CodeBars\" FROM \"OITM\" WHERE \"ItemCode\" = @p0", WMSConnection.Args(itemCode));
            // A missing ItemCode column means no row came back; nothing is cached and a
            // ValidationException is thrown.
            if (!row.Header.Exists(p => p.Name == "ItemCode"))
                throw new CylaLia.Core.ValidationException($"Item {itemCode} not found");
            var item = new ItemVersion();
            item.Item.ItemCode = row.Header.GetValue<string>("ItemCode");
            // Math.Round rounds to even, so 2.5 becomes 2 and 3.5 becomes 4.
            item.Item.NumInSale = (int)Math.Round(row.Header.GetValue<double>("NumInSale"));
            item.Item.ManageSerialNumbers = row.Header.GetValue<string>("ManSerNum") == "Y" ? BoYesNoEnum.tYES : BoYesNoEnum.tNO;
            item.Item.ManageBatchNumbers = row.Header.GetValue<string>("ManBtchNum") == "Y" ? BoYesNoEnum.tYES : BoYesNoEnum.tNO;
            item.MetadataBusinessItem.Code = row.Header.GetValue<string>("CodeBars");
            // Two callers missing the same key at once both query, and the later store wins.
            return items[key] = item;
        }
    }
}
