using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using CylaLia.Base;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.ValueObjects;

namespace CylaLia.WebAPI.Controllers
{
    /// What the transfer helper actions of InventoryTransfersController.TransferByNumber run on: the caller's connection as the session,
    /// work on its ERP company, the sort order asked for, bin codes, transfer numbers, the transfer search and a patch by key.
    public partial class InventoryTransfersController
    {
        protected override void Initialize(HttpControllerContext controllerContext)
        {
            base.Initialize(controllerContext);
            ConnectionResolver.Request = controllerContext.Request;
        }

        public WMSConnection ConnectionSession => Connection;

        /// Runs the work on the company of the bag's session.
        protected T Execute<T>(SAPbobsCOM.Company company, ExecuteMetaDataBag<T> bag) => bag.Function(company);

        protected OrderBy GetOrderByRulers(string orderBy) => OrderBy.Parse(orderBy);

        private BinResolver sucCodeResolver => new BinResolver(ConnectionSession);
        private BinResolver BinResolver => sucCodeResolver;

        /// The DocEntry of the stock transfer with that DocNum.
        protected string GetDocEntryForDocNum(string docNum)
        {
            int.TryParse(docNum, out int number);
            var docEntry = ConnectionSession.ExecuteScalar<int>("SELECT \"DocEntry\" FROM \"OWTR\" WHERE \"DocNum\" = @p0", WMSConnection.Args(number));
            if (docEntry == 0)
                throw new SerializationPlugin.Models.Exceptions.ObjectNotFoundException("Inventory transfer with docnum=" + docNum);
            return docEntry.ToString();
        }

        /// Sets the header values of the request's item on the stock transfer (those that are its columns), then reads it back.
        protected async Task<BusinessItem> PatchByKey(string docEntry)
        {
            var value = await Request.Content.ReadAsAsync<BusinessItem>();
            var columns = ConnectionSession.ExecuteList("SELECT * FROM \"OWTR\" WHERE \"DocEntry\" = @p0", WMSConnection.Args(int.Parse(docEntry)), out int count)
                .Select(r => r.Header).FirstOrDefault();
            if (columns == null)
                throw new SerializationPlugin.Models.Exceptions.ObjectNotFoundException("Inventory transfer with DocEntry=" + docEntry);
            foreach (var property in value?.Header ?? new BusinessProperties())
            {
                var column = columns.GetProperty(property.Name);
                if (column != null && !string.Equals(column.Name, "DocEntry", StringComparison.InvariantCultureIgnoreCase))
                    ConnectionSession.ExecuteNonquery("UPDATE \"OWTR\" SET \"" + column.Name + "\" = @p0 WHERE \"DocEntry\" = @p1", WMSConnection.Args((object)property.Value, int.Parse(docEntry)));
            }
            return GetWhitDocEntry(docEntry);
        }

        /// The stock transfers that meet the search (DueDate is the transfer's DocDueDate), each with its lines, in the order of
        /// the query ("orderby=...") or of the search.
        protected BusinessItemDataContainer GetItems(object fields, string query, object paging, InventoryTransferSearchArguments search)
        {
            var order = OrderBy.Parse(query);
            var sql = "SELECT * FROM (SELECT h.*, h.\"DocDueDate\" AS \"DueDate\" FROM \"OWTR\" h) t WHERE " + search.Condition
                + (order.Rules.Count > 0 ? order : search.OrderBy).ToSql();
            var container = new BusinessItemDataContainer();
            foreach (var row in ConnectionSession.ExecuteList(sql, search.Parameters, out int count))
            {
                var item = ToData(row.Header);
                if (search.WithLines)
                    item.Lines.AddRange(ConnectionSession.ExecuteList("SELECT * FROM \"WTR1\" WHERE \"DocEntry\" = @p0 ORDER BY \"LineNum\"",
                        WMSConnection.Args(row.GetValue<int>("DocEntry")), out int lines).Select(l => ToData(l.Header)));
                container.BusinessItems.Add(item);
            }
            return container;
        }

        /// A row's values as fields: the user fields (U_...) as custom ones.
        private static BusinessItemData ToData(BusinessProperties row)
        {
            var data = new BusinessItemData();
            data.Fields.AddRange(row.Select(p => new BusinessItemField
            {
                Name = p.Name,
                Value = (object)p.Value,
                Type = p.Name.StartsWith("U_", StringComparison.InvariantCultureIgnoreCase) ? BusinessItemFieldType.Custom : BusinessItemFieldType.Standard
            }));
            return data;
        }
    }
}
