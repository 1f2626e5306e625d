using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.SU;
using CylaLia.Connection;
using CylaLia.Tools;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Translations;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Tools.Extensions;

namespace CylaLia.WebAPI.Controllers
{
    public partial class SUPickAndPackController
    {
        /// The transaction and the document that AddBatchLinesFromSubBusinessItem builds lines for.
        private TransactionWMS transactionWMS;
        private BusinessItem value;

        /// The storage units' line data, read on this request's connection.
        private SULDHelper suldHelper;
        private SULDHelper SULDHelper => suldHelper ?? (suldHelper = new SULDHelper(Connection));

        /// The company of this request's connection.
        private CylaLia.BaseLayer.DI.Company SBOCompany => Connection.Company;

        /// A line of the delivery from a sales order line's row, added to root with the next WMSLineNum; its sAbsID is its order's DocEntry
        /// (the scan, scanner/docdetails, takes a line with sAbsID 0, one not from the orders, for an item not on them).
        private SubBusinessItemContainer CreateSO(WMSConnection conn, BusinessItem document, SubBusinessItem root, IParametersHelper<LineParameters> fn, LineParameters parameter)
        {
            value = document;
            transactionWMS = parameter.Transaction;
            parameter.Row["WMSLineNum"] = root.Properties.Count;
            AddBatchLinesFromSubBusinessItem(parameter.Row, root);
            var line = root.Properties.Last();
            line["ManageType"] = parameter.ManageType;
            line["sAbsID"] = line["BaseDocEntry"];
            return line;
        }

        /// The item screen of a delivery line ("deliveritem"): the document as sent or, without one, the session's under biUid; its line of that WMSLineNum.
        private HttpResponseMessage Workflow(BusinessItem value, string id, int wmsLineNum = -1, string biUid = "")
        {
            if (!id.EqualsICIC("deliveritem"))
                return ResponseTools.GetNoContentResponse();
            value = value ?? Session.Get<BusinessItem>(biUid);
            var line = value.Childs[0].Properties.First(l => l.GetValue<int>("WMSLineNum") == wmsLineNum);
            string itemCode = line["ItemCode"];
            string whsCode = line["WhsCode"];
            string manageType = line.GetValue("ManageType", Connection.GetManageTypeWMS(itemCode));
            bool binEnabled = Connection.BinEnabled(whsCode);
            var properties = new Dictionary<string, object>
            {
                ["TransactionWMS"] = value.GetTransactionWMS(),
                ["WorkflowParentID"] = value.WorkflowID,
                ["ItemCode"] = itemCode,
                ["ItemName"] = line["ItemName"],
                ["WhsCode"] = whsCode,
                ["Quantity"] = line["Quantity"],
                ["OpenQuantity"] = line["OpenQuantity"],
                ["Ordered"] = line["Ordered"],
                ["UoM"] = line["UoM"],
                ["WMSLineNum"] = wmsLineNum,
                ["BaseDocEntry"] = line["BaseDocEntry"],
                ["BaseDocLineNum"] = line["BaseDocLineNum"],
                ["Type"] = manageType,
                ["BinEnabled"] = binEnabled,
                ["ShowBinSelection"] = binEnabled,
                ["ShowBatchInfo"] = manageType.EqualsICIC("BN"),
                ["ShowSerialInfo"] = manageType.EqualsICIC("SN"),
                ["ShowNoneInfo"] = manageType.EqualsICIC("N"),
                ["StockQuantity"] = Connection.ItemOnHandQuantityForWhs(value.GetTransactionWMS(), itemCode, whsCode),
            };
            var item = new BusinessItem(GetBusinessObject(Path.Combine(FileTools.GetBusinessObjectsFolder(), "supickandpack/BODeliverItem.xml"), properties, "deliveritem"));
            var binData = new SubBusinessItem { Id = "BinData" };
            binData.Properties.AddRange(line.SubLines);
            item.Childs.Add(binData);
            var workflow = GetWorkflow(Path.Combine(FileTools.GetWorkflowFolder(), "supickandpack/deliveritem.xml"), item);
            WorkflowTranslator.TranslateWorkflow(workflow, Translator);
            return ResponseTools.GetWorkflowResponse(workflow);
        }
    }
}
