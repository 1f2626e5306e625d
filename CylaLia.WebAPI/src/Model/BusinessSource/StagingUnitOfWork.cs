/*
 * Builds the staged batch and serial picks of an issue once, in the constructor. For each line,
 * the connection says whether its item is serialized, and that decides whether each numbered sub
 * line becomes a serial or a batch. The number is looked up to its ERP entry, and the line's bin
 * allocations with the same LineId are copied onto the pick. The two repositories then hold fixed
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Connection;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Model.DTO.SAPStaging;

namespace CylaLia.WebAPI.Model.BusinessSource
{
    /// The rows of one kind of staged pick.
    public class StagingRepository<T>
    {
        /// <summary>
        /// ToList makes a new list, so later changes to the source sequence do not reach Items.
        /// </summary>
        public StagingRepository(IEnumerable<T> rows) { Items = rows.ToList(); }

        public List<T> Items { get; }

        /// All the rows (Items).
        public StagingRepository<T> GetAll() => this;
    }

    /// The batches and serial numbers picked for a production order's issue and not posted yet: the sub lines (DistNumber) of the
    /// issue's lines, each with the bin allocations of its LineId.
    public class StagingUnitOfWork
    {
        public StagingUnitOfWork(WMSConnection conn, BusinessItem.BusinessItem issue)
        {
            var batches = new List<StagedBatch>();
            var serials = new List<StagedSerial>();
            // A null issue gives two empty repositories instead of failing.
            foreach (var line in issue?.Lines ?? new List<BusinessItem.SubBusinessItemContainer>())
            {
                string itemCode = line.GetValue<string>("ItemCode");
                bool serialItem = conn.IsSerializedItem(itemCode);
                // Sub lines without a DistNumber are skipped, so a line with no numbers adds no
                // pick.
                foreach (var sub in line.SubLines.Where(s => !string.IsNullOrEmpty(s.DistNumber)))
                {
                    int absEntry = serialItem ? conn.SerialAbs(itemCode, sub.DistNumber) : conn.BatchAbs(itemCode, sub.DistNumber);
                    StagedPick pick = serialItem ? new StagedSerial { SerialNumber = sub.DistNumber } : (StagedPick)new StagedBatch { BatchNumber = sub.DistNumber };
                    pick.ItemCode = itemCode;
                    pick.BaseEntry = absEntry;
                    // A looked-up entry of 0 marks the pick non-managed, but the pick is still
                    // added.
                    pick.IsNonManaged = absEntry == 0;
                    // Each copied allocation takes the pick's looked-up entry as its BaseEntry,
                    // and BaseLineNumber falls back to 0.
                    pick.Allocations.AddRange(line.BinAllocations.Where(a => a.GetValue<int>("LineId") == sub.GetValue<int>("LineId"))
                        .Select(a => new StagedAllocation { BaseEntry = absEntry, BaseLineNumber = a.GetValue("BaseLineNumber", 0) }));
                    if (pick is StagedSerial serial) serials.Add(serial); else batches.Add((StagedBatch)pick);
                }
            }
            BatchRepository = new StagingRepository<StagedBatch>(batches);
            SerialRepository = new StagingRepository<StagedSerial>(serials);
        }

        public StagingRepository<StagedBatch> BatchRepository { get; }
        public StagingRepository<StagedSerial> SerialRepository { get; }
    }
}
