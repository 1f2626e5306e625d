/*
 * Adds an optional extra field to the pick-receipt workflow. When the bound item's Type is BN and
 * a SQL query is configured, the query's single result is stored on the item. If that result is
 * non-empty, the item is flagged to show the field, and two steps are relaid to make room for it.
 * Each of those steps is changed the same way: its btnIcon grows by 18 and controls in a middle
 * band move down by 18.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using CylaLia.WebAPI.Model.UI;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base.Extensions;
using CylaLia.Tools.SQL;
using CylaLia.Tools;
using CylaLia.SAP;
using CylaLia.Tools.CustomConfig;
using System.Collections.Immutable;
using System.Data;
using CylaLia.Core;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class PFPickReceipt
        {
            public void SetExtraField(Workflow workflow, WMSConnection connection)
            {
                var BusinessItem = workflow.DataBinding.Object;

                var customConfigReader = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(connection);

                var sqlquery = customConfigReader.ReadValue("PFPickReceiptPickBatchExtraFieldSqlQuery");

                // The Type match ignores case. When no query is configured, or Type differs, the
                // item is left unchanged, including ShowExtraField.
                if (BusinessItem.GetValue<string>("Type").Equals("BN", StringComparison.InvariantCultureIgnoreCase) && !String.IsNullOrEmpty(sqlquery))
                {
                    // The stored query text is expanded against the item and its user fields
                    // before it runs.
                    sqlquery = SQLTools.Manager.GetSQLQuery(connection, sqlquery, BusinessItem, null, null, BusinessItem.UserFields);
                    var extraFields = connection.ExecuteScalar<object>(sqlquery);

                    // A null result and an empty-string result both hide the field.
                    if (String.IsNullOrEmpty(extraFields?.ToString()))
                    {
                        BusinessItem["ShowExtraField"] = false;
                    }
                    else
                    {
                        BusinessItem["ExtraField"] = extraFields;
                        BusinessItem["ShowExtraField"] = true;

                        Step step = workflow.Steps.FirstOrDefault(x => x.Name.Equals("NewSubLine"));
                        // The icon grows by the same 18 the band below shifts, so it spans the
                        // inserted row.
                        Item item = step.Items.FirstOrDefault(x => x.Uid.Equals("btnIcon"));
                        if (item != null)
                            item.Height += 18;


                        // Only controls strictly between 58 and 272 move. For example, Top 100
                        // becomes 118, while controls at exactly 58 or 272 stay put.
                        var otherItems = step.Items.Where(x => x.Top > 58 && x.Top < 272);
                        foreach (Item other in otherItems)
                            other.Top += 18;


                        // The creation variant of the sub-line step gets the identical adjustment.
                        step = workflow.Steps.FirstOrDefault(x => x.Name.Equals("NewSubLineCreation"));
                        item = step.Items.FirstOrDefault(x => x.Uid.Equals("btnIcon"));
                        if (item != null)
                            item.Height += 18;

                        otherItems = step.Items.Where(x => x.Top > 58 && x.Top < 272);
                        foreach (Item other in otherItems)
                            other.Top += 18;
                    }
                }
            }

        }
    }
}
