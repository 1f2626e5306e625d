/*
 * Builds an extra-fields screen for one document line and saves the edited values back. The
 * GET/PUT action loads a workflow definition, then appends a label and an input control for each
 * field name that SAPLineFieldsManager returns for the given key. Each field starts with the value
 * from the owner line whose WMSLineNum matches. A ShipToCode field becomes a remote lookup that
 * calls ShipToCodeList with that line's CardCode. The save action copies the edited header values
 * onto the matching child line, or onto the receipt header when no line matches.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.Base;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.TimeActionFilter;
using Newtonsoft.Json;
using CylaLia.Base.Managers;
using CylaLia.WebAPI.Model.UI.AppDescription;
using System.Data;
using System.Linq;
using CylaLia.Core2;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.Placeholders;
using System;
using System.Collections.Generic;
using Item = CylaLia.WebAPI.Model.UI.AppDescription.Item;
using Specific = CylaLia.WebAPI.Model.UI.AppDescription.Specific;
using CylaLia.Base.Extensions;
using System.Linq.Expressions;

namespace CylaLia.WebAPI.Controllers
{
    public class SAPLineAdditionalFieldsController : BaseController
    {

        /// <summary>
        /// The owner item comes from the request, and wmsLineNum selects one of its child lines.
        /// The default of -1 matches only a line that actually carries -1.
        /// </summary>
        [HttpGet, HttpPut, Route("api/SAPLineAdditionalFields", Name = "SAPLineAdditionalFieldsControllerWorkflow")]
        public IHttpActionResult GetSAPLineAdditionaFields(WebAPI.Model.BusinessItem.BusinessItem owner, string key, int wmsLineNum = -1)
        {
            var fieldsItem = new CylaLia.WebAPI.Model.BusinessItem.BusinessItem();
            // WMSLineNum goes into the fields item's header first, so it travels with the
            // generated field values.
            fieldsItem.Header.Add(new BusinessProperty() { Name = "WMSLineNum", Value = wmsLineNum, DataType = PropertyDataType.ndtInt32 });

            var path = "SAPDocumentAdditionalFields/SAPAdditionalFields.xml";
            var workflow = GetWorkflow(path, fieldsItem);

            // These are pixel layout constants. Each row takes seHeight plus vspace (20 + 8 = 28),
            // so row n starts at 55 + 28n; for example, index 2 starts at 111.
            var seTop = 55;
            var seHeight = 20;

            var labelLeft = 110;
            var labelWidth = 120;
            var labelLeftShrink = 5;
            var vspace = 8;
            var fontSize = Convert.ToSingle(8);

            // This searches only the first child collection. ownerLine is null when no line has
            // the number, and later steps then fall back to empty values and an empty CardCode.
            var ownerLine = owner.Childs[0].Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == wmsLineNum);

            int currentTop = seTop;
            var step = workflow.Steps[0];
            // The existing step items are copied so the generated controls are appended after the
            // ones from the XML definition. The list is written back after the loop.
            List<Item> items = new List<Item>(step.Items);
            SAPLineFieldsManager fieldsManager = new SAPLineFieldsManager();

            var fields = fieldsManager.GetFields(this.Connection, key);

            for (var fieldIndex = 0; fieldIndex < fields.Count(); fieldIndex++)
            {
                // The label sits at left 5 with width 100, so it ends at 105, leaving a 5-pixel
                // gap before the input control at 110. Uids are made unique by the field's
                // position.
                var labelitem = new Item()
                {
                    Enabled = 1,
                    FontSize = fontSize,
                    Height = seHeight,
                    Left = labelLeftShrink,
                    Top = currentTop,
                    Type = 15,
                    Uid = $"lblSAP{fieldIndex}",
                    Width = 100,
                    BackgroundColor = "255;255;255;",
                    ForeColor = 0,
                    Specyfic = new Specific()
                    {
                        Title = fields.ElementAt(fieldIndex),
                    }
                };
                items.Add(labelitem);

                // A fresh PropertyInfo is added for every field, and its DataType is reused below
                // for the seeded BusinessProperty.
                var prop = new CylaLia.WebAPI.Model.BO.PropertyInfo();

                fieldsItem.BusinessObject.Header.Add(prop);

                var name = $"{fields.ElementAt(fieldIndex)}";
                Item edit;

                // A field named ShipToCode (compared through EqualsIC) gets a list control instead
                // of a plain edit box.
                if (name.EqualsIC("ShipToCode"))
                {
                    edit = new Item()
                    {
                        Enabled = 1,
                        FontSize = 9,
                        Height = seHeight,
                        Left = labelLeft,
                        Top = currentTop,
                        Type = 17,
                        Uid = $"ShipToCode{fieldIndex}",
                        Width = labelWidth,
                        BackgroundColor = "255;255;255;",
                        ForeColor = 0,
                        Specyfic = new Specific()
                        {
                            Title = "",
                            Databind = new DatabindDescription()
                            {
                                BindField = name,
                                Type = "local",
                                DatasourceId = "Header",
                            }
                        }
                    };

                    // The code column is hidden and the name column is shown, while ValueMember
                    // stores the code. The list query fills both columns from the same Address
                    // value.
                    edit.Specyfic.Databind.DisplayColumns = new DisplayColumn[]
                    {
                        new DisplayColumn()
                        {
                            Alias = "ShipToCode" , ColumnType = 0, Visible = false, Bounds = "0,0,-1,30"
                        },
                        new DisplayColumn()
                        {
                            Alias = "ShipToName" , ColumnType = 0, Visible = true, Bounds = "0,0,-1,30"
                        }

                    };
                    edit.Specyfic.Databind.ValueMember = "ShipToCode";

                    // The URL routes to ShipToCodeList with the owner line's CardCode, or an empty
                    // segment when there is no owner line.
                    edit.Specyfic.Databind.Url = string.Format("api/SAPLineAdditionalFields/{0}", ownerLine is null?  string.Empty: ownerLine["CardCode"] );
                    // These lines replace the local binding set in the initializer with a remote
                    // one, keeping the Header datasource.
                    edit.Specyfic.Databind.DatasourceId = "Header";
                    edit.Specyfic.Databind.Type = "remote";
                    edit.Specyfic.RowHeight = seHeight;
                    items.Add(edit);
                }
                else
                {
                    edit = new Item()
                    {
                        Enabled = 1,
                        FontSize = 9,
                        Height = seHeight,
                        Left = labelLeft,
                        Top = currentTop,
                        Type = (int)ControlType.ttEdit,
                        Uid = $"eSAP{fieldIndex}",
                        Width = labelWidth,
                        BackgroundColor = "255;255;255;",
                        ForeColor = 0,
                        Specyfic = new Specific()
                        {
                            Title = "",
                            Databind = new DatabindDescription()
                            {
                                BindField = name,
                                Type = "local",
                                DatasourceId = "Header",
                            }
                        }
                    };
                    items.Add(edit);
                }

                var bp = new BusinessProperty() { Name = name, DataType = prop.DataType };
                // A value is taken from the owner line only if it has a property with this name,
                // compared case-insensitively. Otherwise the value is an empty string, so every
                // generated field still gets a header entry.
                if (ownerLine != null && ownerLine.Properties.Any(ln => ln.Name.Equals(bp.Name, StringComparison.InvariantCultureIgnoreCase))) bp.Value = ownerLine[bp.Name];
                else bp.Value = "";

                fieldsItem.Header.Add(bp);

                // Moves the next label and input pair one row down.
                currentTop += seHeight + vspace;
            }

            // Without this assignment, the generated controls would not appear in the returned
            // workflow.
            step.Items = items.ToArray();

            var response = CylaLia.WebAPI.Tools.ResponseTools.GetWorkflowResponse(workflow);
            return ResponseMessage(response);
        }


        [HttpGet, Route("api/SAPLineAdditionalFields/{id}", Name = "ShipToCodelist")]
        public IHttpActionResult ShipToCodeList(string id)
        {
            var totalCount = 0;

            // Single quotes are doubled so the id can sit inside the SQL string literal, and a
            // null id becomes an empty card code.
            var cardCode = (id ?? string.Empty).Replace("'", "''");
            // Returns the Address of each CRD1 row for the card code whose AdresType is 'S',
            // ordered by Address, aliased both as ShipToCode and ShipToName to match the lookup's
            // display columns.
            var retList = this.Connection.ExecuteList($"SELECT T0.\"Address\" AS \"ShipToCode\",T0.\"Address\" AS \"ShipToName\" FROM \"CRD1\" T0 WHERE T0.\"CardCode\" = '{cardCode}' AND  T0.\"AdresType\"  = 'S' ORDER BY T0.\"Address\"", ref totalCount);
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // The header is built from retList.Count, and the query itself applies no paging.
            var paginationHeader = CylaLia.WebAPI.Tools.ResponseTools.GetPaginationHeaderString(this.Request, "validvaluesforudf", 0, retList.Count, 1, retList.Count);
            CylaLia.WebAPI.Tools.ResponseTools.AddPaginationHeader(response, paginationHeader);
            response.Content = new ObjectContent<SimpleBusinessItem[]>(retList.ToArray(), new System.Net.Http.Formatting.JsonMediaTypeFormatter());
            return ResponseMessage(response);
        }

        [HttpPut, Route("api/SAPLineAdditionalFields/save", Name = "saveSAPLineAdditionalFields")]
        public IHttpActionResult SaveDimensions(BusinessItemPlaceholder items, int wmsLineNum = -1)
        {
            // The placeholder must hold the receipt at index 0 and the edited fields item, as
            // built by the GET action, at index 1.
            BusinessItem receiptItem = items.BusinessItems[0];
            BusinessItem lineItem = items.BusinessItems[1];

            SubBusinessItemContainer receiptLine;
            // This uses the same line lookup as the GET action, so both actions must receive the
            // same wmsLineNum.
            receiptLine = receiptItem.Childs[0].Properties.FirstOrDefault(l => l.GetValue<int>("WMSLineNum") == wmsLineNum);

            if (receiptLine is object)
            {

                // Every header property is copied, including the WMSLineNum entry added by the GET
                // action. Null values are written as empty strings.
                foreach (var headerProperty in lineItem.Header)
                {

                    if ( headerProperty.Value is object)
                    {
                        receiptLine[headerProperty.Name] = headerProperty.Value;
                    }
                    else
                    {
                        receiptLine[headerProperty.Name] = "";
                    }
                }
            }
            else
            {
                // When no line matches, the values land on the receipt header instead.
                foreach (var headerProperty in lineItem.Header)
                {

                    if (headerProperty.Value is object)
                    {
                        receiptItem[headerProperty.Name] = headerProperty.Value;
                    }
                    else
                    {
                        receiptItem[headerProperty.Name] = "";
                    }
                }
            }

            // The updated receipt is returned to the caller. This method does not store it
            // anywhere.
            return Content(System.Net.HttpStatusCode.OK, receiptItem);
        }

    }
}
