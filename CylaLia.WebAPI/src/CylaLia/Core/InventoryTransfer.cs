/*
 * Holds a stock transfer request as plain settable properties and can hand out an independent copy
 * of itself; the list properties other than I_Lines start as empty lists, so callers can add to
 * them at once.
 */
using System;
using System.Collections.Generic;
using CylaLia.ProcessForce.API.Tools;
using CylaLia.WebAPI.Model;
using Force.DeepCloner;

namespace CylaLia.Core
{
    /// A stock transfer request of the document API: header, lines (source side) and the target warehouse/SU.
    public class InventoryTransfer
    {
        public int ID { get; set; }
        public DateTime Date { get; set; }
        public DateTime DocumentDate { get; set; }
        public string DocumentTime { get; set; }
        public string SUCode { get; set; }
        public string BinOperationType { get; set; }
        public string ObjectType { get; set; }
        /// The target warehouse.
        public string Warehouse { get; set; }
        /// <summary>
        /// Has no initializer, so it is null until set, unlike Lines.
        /// </summary>
        public List<InventoryTransferLine> I_Lines { get; set; }
        public bool Interactive { get; set; }
        public string NonInteractiveApprover { get; set; }
        public string Remarks { get; set; }
        public CodeDescriptionContainer BusinessPartner { get; set; }
        public List<InventoryTransferLine> Lines { get; set; } = new List<InventoryTransferLine>();
        public List<MetadataContainer> MetaDataContainers { get; set; } = new List<MetadataContainer>();
        public List<MetadataContainerPallet> SUPallets { get; set; } = new List<MetadataContainerPallet>();
        public List<AdditionalCancellationLineItem> AdditionalCancellationItems { get; set; } = new List<AdditionalCancellationLineItem>();

        /// <summary>
        /// DeepClone copies the whole object graph, lists and their items included, so edits to the
        /// clone leave this request unchanged.
        /// </summary>
        public InventoryTransfer Clone() => this.DeepClone();
    }
}
