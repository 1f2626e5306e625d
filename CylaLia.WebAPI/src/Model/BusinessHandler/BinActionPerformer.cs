using System.Linq;
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WMS.Core.Models;

namespace CylaLia.WebAPI.Model.BusinessHandler
{
    /// Performs a bin action on a document's lines (the bin its header's BinAbsEntry) as one stock transfer between bins, as the manager moves them.
    public class BinActionPerformer
    {
        private readonly BinActionManager manager;

        public BinActionPerformer(BinActionManager manager)
        {
            this.manager = manager;
        }

        /// prepareOnly: the moves are returned (Content) and not posted; isPartial: only the marked lines (Marked) move; without
        /// disableCheckingWhetherChildIsAssignableToParent a line outside the bin's warehouse stops the action.
        public ReturnItem PrepareAndPerformAction(BusinessItem.BusinessItem content, bool prepareOnly, bool isPartial, bool disableCheckingWhetherChildIsAssignableToParent)
        {
            var conn = ConnectionManager.Manager.GetConnection(content.WMSInstance) ?? throw new System.Exception("No connection for the WMS instance");
            int binAbs = content.GetValue("BinAbsEntry", 0);
            var binWhs = conn.ExecuteScalar<string>("SELECT \"WhsCode\" FROM \"OBIN\" WHERE \"AbsEntry\" = @p0", WMSConnection.Args(binAbs));
            if (binWhs == null)
                return new ReturnItem { Result = false, Message = "The bin of the action does not exist", Content = content };
            var lines = content.Lines.Where(l => !isPartial || l.GetValue("Marked", false)).ToList();
            if (lines.Count == 0)
                return new ReturnItem { Result = false, Message = "No line to move", Content = content };
            var outside = lines.FirstOrDefault(l => !disableCheckingWhetherChildIsAssignableToParent && l.GetValue<string>("WhsCode") != binWhs);
            if (outside != null)
                return new ReturnItem { Result = false, Message = $"Line {outside.GetValue<int>("WMSLineNum")} is not in the bin's warehouse {binWhs}", Content = content };

            var transfer = new BusinessItem.BusinessItem();
            transfer.Childs.Add(new SubBusinessItem { Id = ContainerItems.PutAwayItems, Properties = lines.Select(l => manager.Move(l, binAbs)).ToList() });
            if (prepareOnly || manager.ValidateOnly)
                return new ReturnItem { Result = true, Content = transfer };
            return new ReturnItem { Result = true, Content = content, DocEntry = new InventoryTransferService(conn).SaveDocument(transfer) };
        }
    }
}
