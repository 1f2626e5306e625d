/*
 * Prepares production-receipt sub lines (batch or serial entries) for display and checks new ones.
 * GetChildsLine wraps a container's sub lines in a "BinData" item and fills in display fields. A
 * sub line's Location comes from the bin allocation with the same LineId, or else from the
 * container's warehouse. AddNewSubLine builds a new sub line from the submitted item and numbers
 * it after the container's existing sub lines. For batch or serial types it also runs
 * forbidden-character, required-UDF and workflow checks. CheckBatchConditions rejects a batch
 * number that is already present when the one-batch setting is on.
 */
using CylaLia.Base.Extensions.Warehouse;
using static CylaLia.Base.UDF.UDFConfigReader;
using CylaLia.Base.WorkflowStepSettings.CustomFieldWorkflow;
using CylaLia.Connection;
using CylaLia.Tools.Extensions;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using static CylaLia.WebAPI.Tools.ControllerTools;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using CylaLia.Base;
using CylaLia.Base.Tools;
using SAPbobsCOM;
using CylaLia.Base.WorkflowStepSettings;
using CylaLia.Tools.Documents;
using CylaLia.Tools.Documents.Enums;
using CylaLia.WebAPI.Tools;
using CylaLia.WebAPI.Model;
using System.Xml.Serialization;

namespace CylaLia.WebAPI.Controllers
{
    /// <summary>
    ///     Operation controller for Production Receipt
    /// </summary>
    /// <seealso cref="CylaLia.Base.BaseController" />
    public partial class SAPProductionReceiptController : BaseController
    {

        /// <summary>
        /// Static serializers for workflow and business-object XML, shared by every instance of the
        /// controller.
        /// </summary>
        private static XmlSerializer serializerWorkflow = new XmlSerializer(typeof(Model.UI.Workflows.Workflow));
        private static XmlSerializer serializerBusinessobject = new XmlSerializer(typeof(Model.BO.BusinessObject));
        private static Logger _log = LogManager.GetLogger("CylaLia WMS Server");
        private SubBusinessItem GetChildsLine(Connection.WMSConnection conn, SubBusinessItemContainer line)
        {
            // Each of the container's sub lines becomes one entry of the "BinData" item, and the
            // loop below adds fields to each entry.
            var result = new SubBusinessItem { Id = "BinData" };
            result.Properties.AddRange(line.SubLines);
            result.Properties.ForEach(itm =>
            {
                // Highlighted and WMSLineNum are added only when missing, so existing values are
                // kept; WMSLineNum defaults to the sub line's LineId.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Highlighted")))
                    itm.Properties.Add(new BusinessProperty { Name = "Highlighted", Value = true });
                if (!itm.Properties.Exists(prp => prp.Name.Equals("WMSLineNum")))
                    itm.Properties.Add(new BusinessProperty { Name = "WMSLineNum", Value = itm.Properties.GetValue<int>("LineId") });

                // DisplayQty is added without checking for an existing one, and the quantity is
                // formatted with the SAP quantity number format.
                BusinessProperties properties = itm.Properties;
                BusinessProperty item = new BusinessProperty();
                item.Name = "DisplayQty";
                dynamic quantity = itm.Properties["Quantity"];
                item.Value = quantity.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo);
                ((List<BusinessProperty>)properties).Add(item);

                // Location is set only when it is absent. A bin allocation whose LineId matches
                // this sub line supplies its BinAbsEntry, which is turned into a bin code;
                // otherwise the container's WhsCode is used. The LineIds are compared as dynamic
                // values with ==.
                if (!itm.Properties.Exists(prp => prp.Name.Equals("Location")))
                {
                    if (line.BinAllocations.Exists(prp =>
                    {
                        dynamic allocationLineId = prp.Properties["LineId"];
                        return allocationLineId == itm.Properties["LineId"];
                    }))
                    {
                        var binAbsEntry = line.BinAllocations.FirstOrDefault(prp =>
                        {
                            dynamic allocationLineId = prp.Properties["LineId"];
                            return allocationLineId == itm.Properties["LineId"];
                        });
                        itm.Properties.Add(new BusinessProperty { Name = "Location", Value = conn.BinCode(binAbsEntry.GetValue<int>("BinAbsEntry")) });
                    }
                    else
                    {
                        itm.Properties.Add(new BusinessProperty { Name = "Location", Value = line["WhsCode"] });
                    }
                }

            });
            return result;
        }
        /// <summary>
        /// Throws a translated "Batch exists" error only when the ProductionReceptAllowOnlyOneBatch
        /// setting is on and a sub line under the first child's properties already has distNumber
        /// as its DistNumber. The comparison ignores case, so "lot1" matches "LOT1". Requires
        /// to.Childs to have at least one entry.
        /// </summary>
        private void CheckBatchConditions(BusinessItem to, string distNumber)
        {
            //check if batch exists and only one batch allowed
            if (CustomConfiguration.ReadBoolValue("ProductionReceptAllowOnlyOneBatch") &&
                to.Childs[0].Properties.Any(prp => prp.SubLines.Count(pr => pr.GetValue<string>("DistNumber").Equals(distNumber, StringComparison.InvariantCultureIgnoreCase)) > 0))
                throw new Exception(Translator.Translate("Batch exists"));
        }
        private SubBusinessItemContainer AddNewSubLine(Connection.WMSConnection conn, BusinessItem to, BusinessItem from, SubBusinessItemContainer itm)
        {
            int wmsLineNum = from["WMSLineNum"];
            string itemCode = from["ItemCode"];
            string whsCode = from["WhsCode"];
            string serialItemType = from["Type"];
            bool binEnabled = from["BinEnabled"];
            // Serial-number lines always count one unit each; other types use the submitted
            // Quantity.
            double qty = (serialItemType.Equals("SN") ? (dynamic)1 : (dynamic)from["Quantity"]);
            double catchWeightQty = from["QuantityCatchWeight"];
            // The bin's AbsEntry is looked up from the header's BinCode and WhsCode. It is written
            // back into the header and also used for the new line.
            int binAbs = from.Header["BinAbsEntry"] = conn.BinAbsEntry(from.Header.GetValue<string>("BinCode"), from.Header.GetValue<string>("WhsCode"));
            string dist = from.Header["DistNumber"];

            // LineId continues after the highest existing one: with LineIds 0, 1 and 4 the new
            // line gets 5, and an empty container starts at 0. Location is the item's BinCode when
            // BinEnabled is true, otherwise the warehouse code.
            SubBusinessItemContainer newItemLine = new SubBusinessItemContainer
            {
                ["Quantity"] = qty,
                ["QuantityCatchWeight"] = catchWeightQty,
                ["OpenQuantity"] = 0,
                ["DisplayQty"] = qty.ToString(FormattingSapSettings.Manager.QtyNumberFormatInfo),
                ["DistNumber"] = dist,
                ["BinAbs"] = binAbs,
                ["Location"] = binEnabled ? from["BinCode"] : whsCode,
                ["LineId"] = itm.SubLines.Count <= 0 ? 0 : itm.SubLines.Max(prp => (int)prp["LineId"]) + 1,
                ["InDb"] = false
            };

            // Batch (BN) and serial (SN) lines go through the same checks, each with its own UDF
            // configuration and workflow item type. Any other type returns the line without
            // copying user fields or running workflow updates.
            if (serialItemType.Equals("BN"))
            {
                if (conn.IsPFInstalled)
                {
                    // When IsPFInstalled is true, the revision and its name are copied into the
                    // user fields before the required-UDF check reads them.
                    from.UserFields["Revision"] = from["Revision"];
                    from.UserFields["RevisionDesc"] = from["RevisionName"];
                }
                CommonTools.Manager.CheckForbiddenCharacter(dist);
                HelperUDF.Manager.CheckRequiredUDF(conn, ConfigTransactionType.WMSProductionReceiptSubLine, null, from.UserFields);
                // The new line's user fields are replaced by the submitted item's collection. The
                // workflow reader then checks the submitted item's required fields and updates the
                // new sub line from it.
                newItemLine.UserFields.Clear();
                newItemLine.UserFields = from.UserFields;
                // Workflow
                CustomFieldWorkflowReader workflowReader = new CustomFieldWorkflowReader(conn, TransactionWMS.ReceiptsFromProduction, CustomFieldItemTypeEnum.BatchProductionReceipt);
                workflowReader.CheckRequiredFields(from);
                workflowReader.UpdateSubLine(conn, newItemLine, from);
                // Only batch lines record their batch number on the document as DocumentLastBatch.
                to["DocumentLastBatch"] = dist;
            }
            else if (serialItemType.Equals("SN"))
            {
                if (conn.IsPFInstalled)
                {
                    from.UserFields["Revision"] = from["Revision"];
                    from.UserFields["RevisionDesc"] = from["RevisionName"];
                }
                CommonTools.Manager.CheckForbiddenCharacter(dist);
                HelperUDF.Manager.CheckRequiredUDF(conn, ConfigTransactionType.WMSProductionReceiptSNSubLine, null, from.UserFields);
                newItemLine.UserFields.Clear();
                newItemLine.UserFields = from.UserFields;
                // Workflow
                CustomFieldWorkflowReader workflowReader = new CustomFieldWorkflowReader(conn, TransactionWMS.ReceiptsFromProduction, CustomFieldItemTypeEnum.SerialProductionReceipt);
                workflowReader.CheckRequiredFields(from);
                workflowReader.UpdateSubLine(conn, newItemLine, from);
            }
            // The line is returned but not added to itm.
            return newItemLine;
        }
    }
}
