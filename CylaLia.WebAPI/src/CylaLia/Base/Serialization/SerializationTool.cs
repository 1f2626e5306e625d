using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;
using Newtonsoft.Json.Linq;

namespace CylaLia.Base.Serialization
{
    /// The serialization add-on's steps for batches whose units carry serial numbers: the selection workflow and the selected serials ("Serials" child).
    public static class SerializationTool
    {
        const string SerialsChild = "Serials";
        const int StatusStored = 5;
        static readonly TransactionWMS[] Incoming = { TransactionWMS.Return, TransactionWMS.CustomerReturns, TransactionWMS.SalesReturn, TransactionWMS.ARReturns,
            TransactionWMS.GoodsReceipt, TransactionWMS.GoodsReceiptPO, TransactionWMS.GRPO, TransactionWMS.ReceiptPO };

        static List<SubBusinessItemContainer> Selected(BusinessItem item) =>
            item.Childs.FirstOrDefault(c => c.Id.EqualsICIC(SerialsChild))?.Properties ?? new List<SubBusinessItemContainer>();

        /// The serial selection workflow of the add-on bound to the item; alreadySelected ({SN, DN|DistNumber}) are shown as taken. Throws when the add-on is missing.
        public static Workflow GetStandardSerializationWorkflow(BaseController controller, BusinessItem item, IEnumerable<object> alreadySelected = null)
        {
            if (!controller.Connection.IsSerializationInstalled)
                throw new Exception(controller.Translator.Translate("Serialization is not installed"));
            var taken = new SubBusinessItem { Id = "SelectedSerials" };
            foreach (var o in alreadySelected ?? Enumerable.Empty<object>())
            {
                var sn = JObject.FromObject(o);
                taken.Properties.Add(new SubBusinessItemContainer { ["SN"] = (string)sn["SN"], ["DistNumber"] = (string)(sn["DN"] ?? sn["DistNumber"]) });
            }
            item.Childs.RemoveAll(c => c.Id.EqualsICIC(taken.Id));
            item.Childs.Add(taken);
            return controller.GetWorkflow(Path.Combine(FileTools.GetWorkflowFolder(), "Serialization", "SerializationData.xml"), item);
        }

        /// The selection workflow for a scanned item and batch (no document line yet).
        public static Workflow GetDynamicSerializationWorkflow(BaseController controller, string itemCode, string distNumber, string whsCode, string binCode, string sscc, TransactionWMS transaction)
        {
            var item = new BusinessItem();
            item["ItemCode"] = itemCode;
            item["DistNumber"] = distNumber;
            item["WhsCode"] = whsCode;
            item["BinCode"] = binCode;
            item["SSCC"] = sscc;
            item["TransactionWMS"] = transaction;
            item["Type"] = "BN";
            item["SerializationEnabled"] = true;
            item["SerializationDataSelected"] = false;
            return GetStandardSerializationWorkflow(controller, item);
        }

        /// True when the item brings selected serials; throws when one of them is already on the line.
        public static bool VerifySerializationData(SubBusinessItemContainer line, BusinessItem from)
        {
            var selected = Selected(from);
            var twice = selected.FirstOrDefault(s => line.SerialNumbers.Any(e => e.GetValue<string>("SN").EqualsICIC(s.GetValue<string>("SN"))));
            if (twice != null)
                throw new Exception(string.Format("Serial number {0} already selected", twice.GetValue<string>("SN")));
            return selected.Count > 0;
        }

        /// Adds the item's selected serials to the line's serial numbers, with the item's batch.
        public static void CopySerializationData(SubBusinessItemContainer to, BusinessItem from)
        {
            foreach (var s in Selected(from).Where(s => !to.SerialNumbers.Any(e => e.GetValue<string>("SN").EqualsICIC(s.GetValue<string>("SN")))))
            {
                var sn = (SubBusinessItemContainer)s.Clone();
                sn["DistNumber"] = from.GetValue<string>("DistNumber") ?? to.DistNumber;
                to.SerialNumbers.Add(sn);
            }
        }

        /// Drops a previous selection, so the next quantity goes through the workflow again.
        public static void ClearSerializationData(BusinessItem item)
        {
            item.Childs.RemoveAll(c => c.Id.EqualsICIC(SerialsChild));
            item["SerializationDataSelected"] = false;
        }

        /// With serials selected, their number must match the quantity: the whole Quantity when it is added (addedQuantity),
        /// else the new total less the batch's serials already on the line.
        public static void VerifySerializationDataFullSelection(BusinessItem item, SubBusinessItemContainer line, bool addedQuantity)
        {
            if (!item.GetValue<bool>("SerializationEnabled") || !item.GetValue<bool>("SerializationDataSelected"))
                return;
            double required = item.GetValue<double>("Quantity");
            if (!addedQuantity && line != null)
                required -= line.SubLines.Where(s => s.GetValue<string>("DistNumber").EqualsICIC(item.GetValue<string>("DistNumber"))).Sum(s => s.SerialNumbers.Count);
            int count = Selected(item).Count;
            if (required > 0 && count != required)
                throw new Exception(string.Format("Select {0} serial numbers ({1} selected)", required, count));
        }

        /// A serial of the add-on may go into an incoming document only when not in stock (status 5), out of stock only when in it.
        public static void VerifySerializationDataIsAvailableByLStatus(TransactionWMS transaction, object lStatus)
        {
            bool stored = Convert.ToInt32(lStatus) == StatusStored;
            if (stored == Incoming.Contains(transaction))
                throw new Exception(stored ? "This serial number is already in stock" : "This serial number is not in stock");
        }
    }
}
