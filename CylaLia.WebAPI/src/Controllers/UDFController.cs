/*
 * Builds a paged form description for editing the user-defined fields of a cached business object
 * and returns it as a workflow response. The action loads the owner from the BO cache and picks
 * the source table, with overrides for inventory transfer requests and for serial or batch info.
 * It reads that table's user fields and clones the first step of a template workflow for each page
 * of up to nine rows. Each displayed field gets a label, an edit control typed from its data type
 * and valid values, and a matching header property on a new BusinessItem; some objects also get
 * batch status combos. Save actions are then adjusted, current values are copied in, and the owner
 * goes back into the cache.
 */
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Base.Tools.Workflows;
using CylaLia.Base.UDF;
using CylaLia.Connection;
using CylaLia.Core;
using CylaLia.Core2;
using CylaLia.Core2.DI.Setup.UDO.Model;
using CylaLia.Core2.DI.Tools;
using CylaLia.ProcessForce.API;
using CylaLia.ProcessForce.API.Core;
using CylaLia.Tools.UDF;
using CylaLia.WebAPI.Model.BO;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.TimeActionFilter;
using CylaLia.WebAPI.Model.UI.AppDescription;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLia.WebAPI.Tools;
using CylaLia.WMS.API.BOCache;
using Newtonsoft.Json;
using OpenNETCF.IoC;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;

namespace CylaLia.WebAPI.Controllers
{
    /// <summary>
    /// Api to read and write data to Database
    /// </summary>
    [TimeActionFilter]
    public partial class UDFController : BaseController
    {
        /// <summary>
        /// Answers GET and PUT on api/udf/{id}. It returns 204 No Content when the chosen table
        /// yields no user fields; otherwise it returns the generated workflow. A wmsLineNum of -1
        /// means header-level fields; 0 or more selects a document line through HelperUDF.Manager.
        /// </summary>
        [HttpGet]
        [HttpPut]
        [Route("api/udf/{id}", Name = "udfhandler")]
        public IHttpActionResult Workflow(BusinessItem udfOwner, string id, string table, string objectCode, int wmsLineNum = -1, string itemCode = "", string whsCode = "", string printerName = "")
        {
            // Layout values for generated controls. Each row moves actualTop down by controlHeight
            // + commonOffset = 25 from a start of 46, so the ninth row on a page sits at 46 + 8 *
            // 25 = 246. Labels start at left 5 and editors at left 110.
            int topInitPosition = 46;
            int controlHeight = 20;
            int controlLeft = 110;
            int controlWidth = 120;
            int commonOffset = 5;
            // A new page starts when rowNumber is a positive multiple of this value: rows 0 to 8
            // go on the first step, and row 9 opens the second.
            int udfCountPerPage = 9;
            float fontSizeSmall = 8f;
            double fontSize = 9d;
            int labelHeight = 16;
            int labelWidth = 115;
            string backgroundColor = "255;255;255;";
            int foreColor = 0;

            // Control type codes written to Item.Type for the generic field editor; the switch
            // below picks one per field.
            const int typeTextBox = 0;
            const int typeStaticCombobox = 2;
            const int typeDate = 11;
            const int typeNumber = 13;
            const int typeTextBoxWithDataSource = 17;

            // The posted owner is replaced by the cached instance. Changes made to it below, such
            // as the emptied UserFields or an added child line, are on the object that UpdateBO
            // stores at the end.
            IBOCacheService bOCacheService = RootWorkItem.Services.Get<IBOCacheService>();
            udfOwner = bOCacheService.GetCachedBO(udfOwner);

            // Data object of the generated form. It carries the routing values set below and one
            // header property for each displayed field.
            BusinessItem businessItemUDF = new BusinessItem();
            businessItemUDF["TransactionWMS"] = udfOwner["TransactionWMS"];

            UDFConfigReader udfConfigReader = new UDFConfigReader();
            var connection = Connection;

            string udfManagerId = "";
            // When the owner header has ParentWorkflowID equal to INVENTORYTRANSFER, ignoring
            // case, objectCode is cleared. That turns off every BatchInfo and PFPickReceipt branch
            // below.
            if (udfOwner.Header.Exists(k => k.Name.EqualsICIC("ParentWorkflowID")) && (udfOwner.Header.GetValue<string>("ParentWorkflowID").EqualsICIC("INVENTORYTRANSFER"))) objectCode = "";

            // True only when BaseDocType exists with this exact value and BaseDocEntry is not -1.
            // Fields are then read from OWTQ instead of the requested table.
            bool isInventoryTransfer = udfOwner.Header.Exists(k => k.Name.EqualsICIC("BaseDocType")) && udfOwner.Header.GetValue<string>("BaseDocType").EqualsICIC("1250000001") && udfOwner["BaseDocEntry"] != -1;

            if (isInventoryTransfer)
                table = "OWTQ";

            // The template's first step is the pattern for every page, and its DataBinding header
            // receives the current values near the end.
            Workflow workflowUDF = GetWorkflow(@"udf/udf.xml", businessItemUDF);

            // The title change needs the template to contain a step named UDF with an item
            // lblTitle. Otherwise a FirstOrDefault returns null and the chained access throws.
            if (!string.IsNullOrEmpty(objectCode) && objectCode.Equals("BatchInfo", StringComparison.InvariantCultureIgnoreCase) && CustomConfiguration.ReadBoolValue("BatchesEnableChangeStatusBatchInBatchInfo"))
                workflowUDF.Steps.FirstOrDefault(prp => prp.Name.Equals("UDF", StringComparison.InvariantCultureIgnoreCase)).Items.FirstOrDefault(prp => prp.Uid.Equals("lblTitle", StringComparison.InvariantCultureIgnoreCase)).Specyfic.Title = "Batch Details / UDF";

            // Later branches may change this value, and SetValuesForHelperUDF can also change it
            // through ref. LoadDataUDF uses the final value to decide how values are loaded.
            TypeHelperUDFEnum typeHelperUDFEnum = TypeHelperUDFEnum.Dafault;
            if (!string.IsNullOrEmpty(objectCode) && objectCode.Equals("BatchInfo", StringComparison.InvariantCultureIgnoreCase))
            {
                // For BatchInfo, type SN reads OSRN, and type BN reads OBTN only when PF is not
                // installed. In every other case the passed table stays.
                if (udfOwner.Header.GetValue<string>("Type").EqualsICIC("SN")) table = "OSRN";
                else if (!connection.IsPFInstalled && udfOwner.Header.GetValue<string>("Type").EqualsICIC("BN")) table = "OBTN";
                typeHelperUDFEnum = TypeHelperUDFEnum.BatchInfo;

                //for BatchInfo remove all UDF added in model because it will be added again if query is not empty
                var removeCount = udfOwner.UserFields.Count;
                // Because udfOwner is the cached instance, the emptied list is what later code and
                // the cache see.
                udfOwner.UserFields.RemoveRange(0, removeCount);
            }
            List<ICustomField> userFields = new List<ICustomField>();
            // An empty table name leaves the list empty, so the request ends with 204 on the next
            // line.
            if (!string.IsNullOrEmpty(table))
                userFields = UDFTools.GetUDFFromSystemTable(Connection.Token, table);

            // Returns before any layout work or cache write-back.
            if (userFields.Count == 0) return StatusCode(HttpStatusCode.NoContent);

            // parent stays null for header-level requests. udfObject is the source of existing
            // values passed to PrepareEditControlWithSQL, and it defaults to the owner's header
            // fields.
            SubBusinessItemContainer parent = null;
            var udfObject = udfOwner.UserFields;

            //in place of transCode we use wmsLineNum
            if (wmsLineNum > -1)
            {
                // An owner with no lines gets one blank SubBusinessItem before the line lookup.
                if (udfOwner.Childs.Count == 0) udfOwner.Childs.Add(new SubBusinessItem());
                parent = HelperUDF.Manager.GetLineFromParent(Request, udfOwner, connection, wmsLineNum, itemCode, whsCode, this.Session);
                // If the lookup finds no line, values keep coming from the owner's own UserFields.
                if (parent != null) udfObject = parent.UserFields;
            }

            // actualTop is the vertical position of the next row on the current page. rowNumber
            // counts rows across all pages, including status combos, and drives both paging and
            // the udfBack removal.
            int actualTop = topInitPosition;
            int rowNumber = 0;

            Step tempStep = workflowUDF.Steps[0];
            // Serializing the template step once lets each page be rebuilt as an independent deep
            // copy by deserializing, so no two pages share Item objects.
            string tempStepString = JsonConvert.SerializeObject(tempStep);

            //FIRST STEP
            List<Step> steps = new List<Step>();

            var mainStep = JsonConvert.DeserializeObject<Step>(tempStepString);
            // Collects the current page's items, starting with the template's items. The list is
            // written back to mainStep.Items whenever a page is closed.
            List<Item> actualItems = new List<Item>(mainStep.Items);

            steps.Add(mainStep);

            //BusinessItem UDF => general workflow
            businessItemUDF["ParentWorkflowID"] = udfOwner.WorkflowID;
            // Empty or null arguments are stored as empty strings, so these keys always hold a
            // string in the form data.
            businessItemUDF["Table"] = table;
            businessItemUDF["Id"] = id;
            businessItemUDF["ItemCode"] = string.IsNullOrEmpty(itemCode) ? "" : itemCode;
            businessItemUDF["WhsCode"] = string.IsNullOrEmpty(whsCode) ? "" : whsCode;
            businessItemUDF["PrinterName"] = string.IsNullOrEmpty(printerName) ? "" : printerName;
            businessItemUDF["ObjectCode"] = !string.IsNullOrEmpty(objectCode) ? objectCode : "";

            // May set udfManagerId and typeHelperUDFEnum through ref, based on the owner, table
            // and line number.
            SetValuesForHelperUDF(businessItemUDF, udfOwner, table, ref udfManagerId, ref typeHelperUDFEnum, wmsLineNum);

            if (connection.IsPFInstalled && !string.IsNullOrEmpty(objectCode) && objectCode.Equals("BatchInfo", StringComparison.InvariantCultureIgnoreCase))
            {
                businessItemUDF["Table"] = "@CT_PF_OABT";
                udfManagerId = "BatchInfo";
                typeHelperUDFEnum = TypeHelperUDFEnum.BatchInfo;
                // Overwrites the itemCode argument with the owner's header value. The later
                // GetLineFromParent call for the UDF manager model therefore uses this code, not
                // the request's.
                itemCode = udfOwner.Header["ItemCode"];
                int AbsEntry = udfOwner.Header["AbsEntry"];

                var DistNumber = string.Empty;
                var SysNumber = 0;
                // A serial number's DistNumber comes from its AbsEntry, and its SysNumber from the
                // item code plus that DistNumber. Batches follow the same two steps with the batch
                // lookups.
                if (udfOwner.Header.GetValue<string>("Type").EqualsICIC("SN"))
                {
                    businessItemUDF["Table"] = table;
                    DistNumber = WarehouseExtensions.SerialNumber(connection, AbsEntry);
                    SysNumber = WarehouseExtensions.SysNumberForSerialNumber(connection, itemCode, DistNumber);
                }
                else
                {
                    DistNumber = WarehouseExtensions.BatchDistNumber(connection, AbsEntry);
                    SysNumber = WarehouseExtensions.SysNumberForBatch(connection, itemCode, DistNumber);
                }

                businessItemUDF["DistNumber"] = DistNumber;
                businessItemUDF["SysNumber"] = SysNumber;

                // The two status rows are added only for batches with the option on. They take
                // rows 0 and 1, so with the nine-per-page rule the first page then holds at most
                // seven user fields, which start at top 96.
                if (udfOwner.Header.GetValue<string>("Type").EqualsICIC("BN"))
                {
                    if (CustomConfiguration.ReadBoolValue("BatchesEnableChangeStatusBatchInBatchInfo"))
                    {
                        // The label sits 2 below the row top so it lines up with the combo placed
                        // at the row top.
                        Item itemLblStatus = new Item()
                        {
                            Enabled = 1,
                            FontSize = fontSizeSmall,
                            Height = labelHeight,
                            Left = commonOffset,
                            Top = actualTop + 2,
                            Type = 4,
                            Uid = "lblStatus",
                            Width = labelWidth,
                            BackgroundColor = backgroundColor,
                            ForeColor = foreColor,
                            Specyfic = new Specific()
                            {
                                Title = Translator.Translate("Status")
                            }
                        };
                        // Type 2 is the same code as typeStaticCombobox. Its list is fetched
                        // remotely from api/batchserialinfo/status and bound to Header.BnStatus.
                        Item itemecmbStatus = new Item()
                        {
                            Enabled = 1,
                            FontSize = fontSize,
                            Height = controlHeight,
                            Left = controlLeft,
                            Top = actualTop,
                            Type = 2,
                            Uid = "ecmbStatus",
                            Width = controlWidth,
                            BackgroundColor = backgroundColor,
                            ForeColor = foreColor,
                            Specyfic = new Specific()
                            {
                                Title = "",
                                Databind = new DatabindDescription()
                                {
                                    BindField = "BnStatus"
                                }
                            }
                        };
                        itemecmbStatus.Specyfic.RowHeight = controlHeight;
                        itemecmbStatus.Specyfic.Databind.DatasourceId = "Header";
                        itemecmbStatus.Specyfic.Databind.Type = "remote";
                        itemecmbStatus.Specyfic.Databind.ValueMember = "BnStatus";
                        itemecmbStatus.Specyfic.Databind.Url = "api/batchserialinfo/status";
                        itemecmbStatus.Specyfic.Databind.DisplayColumns = new DisplayColumn[]
                            {
                                        new DisplayColumn()
                                        {
                                            Alias = "StatusName",
                                            ColumnType = 0,
                                            Visible = true,
                                            Bounds = "0,0,-1,30"
                                        }
                            };
                        actualItems.Add(itemLblStatus);
                        actualItems.Add(itemecmbStatus);

                        // Advances to the next row: 46 becomes 71 after the first status row.
                        actualTop += controlHeight + commonOffset;
                        rowNumber++;

                        // Reuses the two variables for the QC status row, which has the same
                        // layout one row lower.
                        itemLblStatus = new Item()
                        {
                            Enabled = 1,
                            FontSize = fontSizeSmall,
                            Height = labelHeight,
                            Left = commonOffset,
                            Top = actualTop + 2,
                            Type = 4,
                            Uid = "lblQCStatus",
                            Width = labelWidth,
                            BackgroundColor = backgroundColor,
                            ForeColor = foreColor,
                            Specyfic = new Specific()
                            {
                                Title = Translator.Translate("QC Status")
                            }
                        };
                        itemecmbStatus = new Item()
                        {
                            Enabled = 1,
                            FontSize = fontSize,
                            Height = controlHeight,
                            Left = controlLeft,
                            Top = actualTop,
                            Type = 2,
                            Uid = "ecmbQCStatus",
                            Width = controlWidth,
                            BackgroundColor = backgroundColor,
                            ForeColor = foreColor,
                            Specyfic = new Specific()
                            {
                                Title = "",
                                Databind = new DatabindDescription()
                                {
                                    BindField = "BnQCStatus"
                                }
                            }
                        };
                        itemecmbStatus.Specyfic.RowHeight = controlHeight;
                        itemecmbStatus.Specyfic.Databind.DatasourceId = "Header";
                        itemecmbStatus.Specyfic.Databind.Type = "remote";
                        itemecmbStatus.Specyfic.Databind.ValueMember = "BnQCStatus";
                        itemecmbStatus.Specyfic.Databind.Url = "api/batchserialinfo/qcstatus";
                        itemecmbStatus.Specyfic.Databind.DisplayColumns = new DisplayColumn[]
                            {
                                        new DisplayColumn()
                                        {
                                            Alias = "BnQCStatus",
                                            ColumnType = 0,
                                            Visible = true,
                                            Bounds = "0,0,-1,30"
                                        }
                            };
                        actualItems.Add(itemLblStatus);
                        actualItems.Add(itemecmbStatus);

                        actualTop += controlHeight + commonOffset;
                        rowNumber++;

                        if (connection.IsPFInstalled)
                        {
                            // Both keys exist on the form data before the lookup starts.
                            businessItemUDF["BnStatus"] = "";
                            businessItemUDF["BnQCStatus"] = "";

                            // PF company access for this request is serialized on the object
                            // returned by BaseController.LockObject(Request).
                            lock (BaseController.LockObject(Request))
                            {
                                try
                                {
                                    // Loads the additional batch details by item code and system
                                    // number. The status enum values are turned into text through
                                    // the translator.
                                    IAdditionalBatchDetails actualAdditionalBatch = (connection.PFCompany as IProcessForceCompany).CreatePFObject(ObjectTypes.VirtualGroupAdditionalBatchNumberDetails);
                                    actualAdditionalBatch.GetByItemCodeAndSysNumber(itemCode, SysNumber);

                                    businessItemUDF["BnStatus"] = Translator.Translate(actualAdditionalBatch.U_Status.ToString());
                                    businessItemUDF["BnQCStatus"] = Translator.Translate(actualAdditionalBatch.U_QCStatus.ToString());
                                }
                                catch (Exception excp)
                                {
                                    // The original exception is logged, and the caller receives
                                    // only a translated message with no inner exception.
                                    Log.Error(excp, excp.Message);
                                    throw new Exception(Translator.Translate("Please restore Batch Master Data in SAP"));
                                }
                            }
                        }

                    }
                }
            }

            // Built after all table overrides. The model supplies the columns shown in the main
            // view, the hidden columns, the Enabled flag, the field order and the SQL-driven
            // editor setup.
            UDFManagerModel udfManagerModel = new UDFManagerModel(UDFTypeLoadModel.Normal, table, objectCode, wmsLineNum, Connection, udfOwner, HelperUDF.Manager.GetLineFromParent(Request, udfOwner, connection, wmsLineNum, itemCode, whsCode, this.Session));
            // A null list becomes an empty array, so the Contains filter below keeps every field.
            string[] selectedColumnsShowInMain = udfManagerModel.SelectedColumnsShowInMain ?? new List<string>().ToArray();
            // Fields are laid out in the order this method returns.
            userFields = GetSortedListSourceUDF(udfManagerModel, userFields);

            // Fields listed as shown in the main view are left out of this form.
            foreach (ICustomField customField in userFields.Where(k => !selectedColumnsShowInMain.Contains(k.GetName())))
            {
                //remove UDF panel only if sth UDF is added
                if (rowNumber == 0) actualItems.RemoveAll(prp => prp.Uid.Equals("udfBack", StringComparison.InvariantCultureIgnoreCase));

                // Hidden fields take no row and get no header property.
                if (!udfManagerModel.Enabled && udfManagerModel.ColumnsUDFNoShow.Contains(customField.GetName()))
                {
                    continue;
                }
                if (udfManagerModel.ColumnsUDFNoShow.Contains(customField.GetName())) continue;

                // The check runs before the row is placed. When rowNumber is 9, the finished items
                // are stored on the current page, and a fresh clone with a random 20-character
                // name becomes the current page, starting again at top 46.
                if (rowNumber > 0 && rowNumber % udfCountPerPage == 0)
                {
                    mainStep.Items = actualItems.ToArray();
                    actualItems.Clear();

                    mainStep = JsonConvert.DeserializeObject<Step>(tempStepString);
                    mainStep.Name = Utils.RandomString(20);
                    actualItems.AddRange(mainStep.Items);

                    steps.Add(mainStep);
                    actualTop = topInitPosition;
                }


                // On @CT_PF_PRE2 for PFPickReceipt, the BnStatus and BnQCStatus fields get remote
                // combos with hidden value columns instead of the generic editor. They also skip
                // PrepareEditControlWithSQL.
                if (objectCode?.Equals("PFPickReceipt", StringComparison.InvariantCultureIgnoreCase) == true && table.Equals("@CT_PF_PRE2"))
                {
                    if (customField.GetName().Equals("BnStatus", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Item itemLblStatus = new Item()
                        {
                            Enabled = 1,
                            FontSize = fontSizeSmall,
                            Height = labelHeight,
                            Left = commonOffset,
                            Top = actualTop + 2,
                            Type = 4,
                            Uid = "lblStatus",
                            Width = labelWidth,
                            BackgroundColor = backgroundColor,
                            ForeColor = foreColor,
                            Specyfic = new Specific()
                            {
                                Title = Translator.Translate("Status")
                            }
                        };
                        Item itemecmbStatus = new Item()
                        {
                            Enabled = 1,
                            FontSize = fontSize,
                            Height = controlHeight,
                            Left = controlLeft,
                            Top = actualTop,
                            Type = 2,
                            Uid = "ecmbStatus",
                            Width = controlWidth,
                            BackgroundColor = backgroundColor,
                            ForeColor = foreColor,
                            Specyfic = new Specific()
                            {
                                Title = "",
                                Databind = new DatabindDescription()
                                {
                                    BindField = "BnStatus"
                                }
                            }
                        };
                        itemecmbStatus.Specyfic.RowHeight = controlHeight;
                        itemecmbStatus.Specyfic.Databind.DatasourceId = "Header";
                        itemecmbStatus.Specyfic.Databind.Type = "remote";
                        // The hidden BnStatusValue column supplies the stored value, while
                        // BnStatus is the visible text.
                        itemecmbStatus.Specyfic.Databind.ValueMember = "BnStatusValue";
                        itemecmbStatus.Specyfic.Databind.Url = "api/batchserialinfo/GetListStatusPickReceipt";
                        itemecmbStatus.Specyfic.Databind.DisplayColumns = new DisplayColumn[]
                            {
                                        new DisplayColumn()
                                        {
                                            Alias = "BnStatus",
                                            ColumnType = 0,
                                            Visible = true,
                                            Bounds = "0,0,-1,30"
                                        },new DisplayColumn()
                                        {
                                            Alias = "BnStatusValue",
                                            ColumnType = 0,
                                            Visible = false,
                                            Bounds = "0,0,-1,30"
                                        }
                            };
                        actualItems.Add(itemLblStatus);
                        actualItems.Add(itemecmbStatus);

                        actualTop += controlHeight + commonOffset;
                        rowNumber++;

                        // The property is added both to the underlying BusinessObject header and
                        // to the item's header, so the bound field exists on the form data.
                        var propertyInfo = BusinessObjectTools.GetUDFProperty(customField);
                        businessItemUDF.BusinessObject.Header.Add(propertyInfo);

                        BusinessProperty businessProperty = new BusinessProperty()
                        {
                            Name = customField.GetName(),
                            DataType = propertyInfo.DataType,
                            Required = false
                        };
                        // continue skips the generic label and editor for this field after it has
                        // taken its row.
                        businessItemUDF.Header.Add(businessProperty);
                        continue;
                    }
                    else if (customField.GetName().Equals("BnQCStatus", StringComparison.InvariantCultureIgnoreCase))
                    {
                        Item itemLblStatus = new Item()
                        {
                            Enabled = 1,
                            FontSize = fontSizeSmall,
                            Height = labelHeight,
                            Left = commonOffset,
                            Top = actualTop + 2,
                            Type = 4,
                            Uid = "lblQCStatus",
                            Width = labelWidth,
                            BackgroundColor = backgroundColor,
                            ForeColor = foreColor,
                            Specyfic = new Specific()
                            {
                                Title = Translator.Translate("QC Status")
                            }
                        };
                        Item itemecmbStatus = new Item()
                        {
                            Enabled = 1,
                            FontSize = fontSize,
                            Height = controlHeight,
                            Left = controlLeft,
                            Top = actualTop,
                            Type = 2,
                            Uid = "ecmbQCStatus",
                            Width = controlWidth,
                            BackgroundColor = backgroundColor,
                            ForeColor = foreColor,
                            Specyfic = new Specific()
                            {
                                Title = "",
                                Databind = new DatabindDescription()
                                {
                                    BindField = "BnQCStatus"
                                }
                            }
                        };
                        itemecmbStatus.Specyfic.RowHeight = controlHeight;
                        itemecmbStatus.Specyfic.Databind.DatasourceId = "Header";
                        itemecmbStatus.Specyfic.Databind.Type = "remote";
                        // The hidden QCStatueValue column supplies the stored value, while
                        // BnQCStatus is the visible text.
                        itemecmbStatus.Specyfic.Databind.ValueMember = "QCStatueValue";
                        itemecmbStatus.Specyfic.Databind.Url = "api/batchserialinfo/GetListQCStatusPickReceipt";
                        itemecmbStatus.Specyfic.Databind.DisplayColumns = new DisplayColumn[]
                            {
                                        new DisplayColumn()
                                        {
                                            Alias = "BnQCStatus",
                                            ColumnType = 0,
                                            Visible = true,
                                            Bounds = "0,0,-1,30"
                                        },new DisplayColumn()
                                        {
                                            Alias = "QCStatueValue",
                                            ColumnType = 0,
                                            Visible = false,
                                            Bounds = "0,0,-1,30"
                                        }
                            };
                        actualItems.Add(itemLblStatus);
                        actualItems.Add(itemecmbStatus);

                        actualTop += controlHeight + commonOffset;
                        rowNumber++;

                        var propertyInfo = BusinessObjectTools.GetUDFProperty(customField);
                        businessItemUDF.BusinessObject.Header.Add(propertyInfo);

                        BusinessProperty businessProperty = new BusinessProperty()
                        {
                            Name = customField.GetName(),
                            DataType = propertyInfo.DataType,
                            Required = false
                        };

                        businessItemUDF.Header.Add(businessProperty);
                        continue;
                    }
                }

                // The generic label uses the field name as its Uid and the field description as
                // its text. Its editor below uses "e" plus the field name, so both stay unique on
                // a page.
                Item itemLbl = new Item()
                {
                    Enabled = 1,
                    FontSize = fontSizeSmall,
                    Height = controlHeight,
                    Left = commonOffset,
                    Top = actualTop + 3,
                    Type = 4,
                    Uid = customField.GetName(),
                    Width = labelWidth,
                    BackgroundColor = backgroundColor,
                    ForeColor = foreColor,
                    Specyfic = new Specific()
                    {
                        Title = customField.GetDescription()
                    }
                };
                actualItems.Add(itemLbl);


                var propertyInfo1 = BusinessObjectTools.GetUDFProperty(customField);
                businessItemUDF.BusinessObject.Header.Add(propertyInfo1);

                int type = 0;
                // Number gives 13 and date gives 11. Other types with 1 to 8 valid values give a
                // static combo (2), 9 or more give a text box with a data source (17), and none
                // give a plain text box (0).
                switch (propertyInfo1.DataType)
                {
                    case (PropertyDataType.Number):
                        type = typeNumber;
                        break;
                    case (PropertyDataType.dtDate):
                        type = typeDate;
                        break;
                    default:
                        if (customField.ValidValuesMD.Count > 0)
                        {
                            if (customField.ValidValuesMD.Count <= 8)
                                type = typeStaticCombobox;
                            else
                                type = typeTextBoxWithDataSource;
                        }
                        else
                        {
                            type = typeTextBox;
                        }
                        break;
                }

                // Bound locally to the same-named header field. List types switch to a remote
                // binding just below.
                Item item = new Item()
                {
                    Enabled = 1,
                    FontSize = fontSize,
                    Height = controlHeight,
                    Left = controlLeft,
                    Top = actualTop,
                    Type = type,
                    Uid = "e" + customField.GetName(),
                    Width = controlWidth,
                    BackgroundColor = backgroundColor,
                    ForeColor = foreColor,
                    Specyfic = new Specific()
                    {
                        Title = "",
                        Databind = new DatabindDescription()
                        {
                            BindField = customField.GetName(),
                            Type = "local",
                            DatasourceId = "Header",
                        }
                    }
                };
                actualItems.Add(item);

                // List editors load their values from api/udf/validvalues/{table}/{field}. The
                // hidden FldValue column holds the stored value, and Desc is the visible text.
                if (type == typeTextBoxWithDataSource || type == typeStaticCombobox)
                {
                    item.Specyfic.RowHeight = controlHeight;
                    item.Specyfic.Databind.DatasourceId = "Header";
                    item.Specyfic.Databind.Type = "remote";
                    item.Specyfic.Databind.ValueMember = "FldValue";
                    item.Specyfic.Databind.Url = $"api/udf/validvalues/{table}/{customField.GetName()}";
                    item.Specyfic.Databind.DisplayColumns = new DisplayColumn[]
                        {
                                        new DisplayColumn()
                                        {
                                            Alias = "FldValue",
                                            ColumnType = 0,
                                            Visible = false,
                                            Bounds = "0,0,-1,30"
                                        },new DisplayColumn()
                                        {
                                            Alias = "Desc",
                                            ColumnType = 0,
                                            Visible = true,
                                            Bounds = "0,0,-1,30"
                                        }
                        };
                }

                // Only with CommonEnableNegativeQtyOnUDF on, number editors accept values down to
                // -100000000.
                if (type == typeNumber && CustomConfiguration.ReadBoolValue("CommonEnableNegativeQtyOnUDF"))
                    item.CustomPropertyBinding = "Minimum=-100000000";

                BusinessProperty businessProperty1 = new BusinessProperty()
                {
                    Name = customField.GetName(),
                    DataType = propertyInfo1.DataType,
                    Required = false
                };
                // The model may adjust the editor and the property from its SQL configuration,
                // using current values from udfObject. This runs before the property is added to
                // the header.
                udfManagerModel.PrepareEditControlWithSQL(Request, Connection, item, customField.GetName(), businessProperty1, udfObject);
                businessItemUDF.Header.Add(businessProperty1);

                actualTop += controlHeight + commonOffset;
                rowNumber++;
            }

            // For new stock counting requests, the first action of every udfSave item on all pages
            // is redirected to the header or line save URL. Each of these items needs at least one
            // action.
            if (id.EqualsICIC("getudfnewSC"))
            {
                if (table.EqualsICIC("OINC"))
                {
                    typeHelperUDFEnum = TypeHelperUDFEnum.StockCountingHeaderNew;
                    var actionItems = steps.Select(st => st.Items.Where(it => it.Uid.Equals("udfSave", StringComparison.InvariantCultureIgnoreCase))).SelectMany(itt => itt);

                    foreach (var item in actionItems)
                    {
                        var param = item.Specyfic.Actions[0].Parameters.ToList();
                        var act = item.Specyfic.Actions[0];
                        act.Url = "api/udf/saveSC/ICHeader";
                    }
                }
                else if (table.EqualsICIC("INC1"))
                {
                    typeHelperUDFEnum = TypeHelperUDFEnum.StockCountingLineNew;
                    var actionItems = steps.Select(st => st.Items.Where(it => it.Uid.Equals("udfSave", StringComparison.InvariantCultureIgnoreCase))).SelectMany(itt => itt);

                    foreach (var item in actionItems)
                    {
                        var param = item.Specyfic.Actions[0].Parameters.ToList();
                        var act = item.Specyfic.Actions[0];
                        act.Url = "api/udf/saveSC/ICLine";
                    }
                }
            }

            // Runs after the stock counting branch and overrides any earlier helper type for OPKL.
            if (table.EqualsICIC("OPKL"))
            {
                typeHelperUDFEnum = TypeHelperUDFEnum.PickAndPackDoc;
            }

            // Fills businessItemUDF.Header with stored values according to the helper type. It
            // must run after every field property has been added.
            HelperUDF.LoadDataUDF(Connection, udfOwner, businessItemUDF.Header, typeHelperUDFEnum);

            // Only the last page loses its udfNext item; earlier pages keep theirs. The current
            // items are then stored on that last page.
            actualItems.RemoveAll(prp => prp.Uid.Equals("udfNext", StringComparison.InvariantCultureIgnoreCase));
            mainStep.Items = actualItems.ToArray();
            actualItems.Clear();

            // For line-level requests, each udfSave item's first action gains a wmsLineNum URI
            // parameter read from Header.WMSLineNum, which is set at the end of this block.
            if (wmsLineNum > -1)
            {
                var actionItems = steps.Select(st => st.Items.Where(it => it.Uid.Equals("udfSave", StringComparison.InvariantCultureIgnoreCase))).SelectMany(itt => itt);

                foreach (var item in actionItems)
                {
                    var param = item.Specyfic.Actions[0].Parameters.ToList();
                    param.Add(new ActionParameter() { Name = "wmsLineNum", Type = "uri", Value = "Header.WMSLineNum" });
                    item.Specyfic.Actions[0].Parameters = param.ToArray();

                    if (typeHelperUDFEnum == TypeHelperUDFEnum.PFPickReceiptLine)
                    {
                        List<ActionDescription> actions = item.Specyfic.Actions.ToList();

                        ActionDescription actionDescription = new ActionDescription();
                        actionDescription.Name = "Refresh";
                        actionDescription.OnEvent = "3";
                        actionDescription.Type = "remote";
                        actionDescription.Return = "Workflow:PFPickReceiptItem.Object";
                        actionDescription.Url = "api/PickReceipts/RefreshExtraField";

                        ActionParameter actionParameter = new ActionParameter();
                        actionParameter.Name = "p1";
                        actionParameter.Type = "content";
                        actionParameter.Value = "Workflow:PFPickReceipt.Object";

                        ActionParameter actionParameter1 = new ActionParameter();
                        actionParameter1.Name = "p2";
                        actionParameter1.Type = "content";
                        actionParameter1.Value = "Workflow:PFPickReceiptItem.Object";

                        actionDescription.Parameters = new ActionParameter[]
                        {
                            actionParameter,
                            actionParameter1
                        };

                        // Inserts Refresh just before the last action, so [Validate, Save, Close]
                        // becomes [Validate, Save, Refresh, Close]. It relies on at least one
                        // action existing, which Actions[0] above already requires.
                        List<ActionDescription> newActions = new List<ActionDescription>();
                        var countList = actions.Count;
                        newActions.AddRange(actions.GetRange(0, countList - 1));
                        newActions.Add(actionDescription);
                        newActions.Add(actions[countList - 1]);

                        item.Specyfic.Actions = newActions.ToArray();
                    }

                    // Does the same insertion for production issue. If both conditions hold, two
                    // Refresh actions end up before the original last action.
                    if (udfOwner.WorkflowID.Equals("SAPPRODISSUE", StringComparison.InvariantCultureIgnoreCase))
                    {
                        List<ActionDescription> actions = item.Specyfic.Actions.ToList();

                        ActionDescription actionDescription = new ActionDescription();
                        actionDescription.Name = "Refresh";
                        actionDescription.OnEvent = "3";
                        actionDescription.Type = "remote";
                        actionDescription.Return = "Workflow:SAPProdIssueItem.Object";
                        actionDescription.Url = "api/productionorders/RefreshExtraField";

                        ActionParameter actionParameter = new ActionParameter();
                        actionParameter.Name = "p1";
                        actionParameter.Type = "content";
                        actionParameter.Value = "Workflow:sapprodissue.Object";

                        ActionParameter actionParameter1 = new ActionParameter();
                        actionParameter1.Name = "p2";
                        actionParameter1.Type = "content";
                        actionParameter1.Value = "Workflow:SAPProdIssueItem.Object";

                        actionDescription.Parameters = new ActionParameter[]
                        {
                            actionParameter,
                            actionParameter1
                        };

                        List<ActionDescription> newActions = new List<ActionDescription>();
                        var countList = actions.Count;
                        newActions.AddRange(actions.GetRange(0, countList - 1));
                        newActions.Add(actionDescription);
                        newActions.Add(actions[countList - 1]);

                        item.Specyfic.Actions = newActions.ToArray();
                    }
                }

                businessItemUDF["WMSLineNum"] = wmsLineNum;
                businessItemUDF["ParentWorkflowID"] = udfOwner.WorkflowID;
            }

            // Copies existing values into the template's DataBinding header by case-insensitive
            // name. A found line's fields take precedence over the owner's own fields.
            if (parent != null)
            {
                foreach (var itm in workflowUDF.DataBinding.Object.Header)
                {
                    var matchingField = parent.UserFields.FirstOrDefault(udf => udf.Name.Equals(itm.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (matchingField != null) itm.Value = matchingField.Value;
                }
            }
            else if (udfObject.Count > 0)
            {
                foreach (var itm in workflowUDF.DataBinding.Object.Header)
                {
                    BusinessProperty matchingField = null;

                    matchingField = udfObject.FirstOrDefault(udf => udf.Name.Equals(itm.Name, StringComparison.InvariantCultureIgnoreCase));
                    if (matchingField != null) itm.Value = matchingField.Value;
                    else
                    {
                        // For PFPickReceipt lines, a field named like BnStatus falls back to the
                        // user field with "Bn" removed, here Status. Replace removes every
                        // occurrence of "Bn" in the name.
                        if (table.Equals("@CT_PF_PRE2", StringComparison.InvariantCultureIgnoreCase) && !string.IsNullOrEmpty(objectCode) && objectCode.Equals("PFPickReceipt", StringComparison.InvariantCultureIgnoreCase))//Additional properties are as udf
                        {
                            matchingField = udfObject.FirstOrDefault(udf => udf.Name.Equals(itm.Name.Replace("Bn", ""), StringComparison.InvariantCultureIgnoreCase));
                            if (matchingField != null) itm.Value = matchingField.Value;
                        }
                    }
                }
            }

            // Stores the cached owner, including any child line added above and any emptied
            // UserFields.
            bOCacheService.UpdateBO(udfOwner);

            // The generated pages replace the template's steps, so the response has one step for
            // each page built above.
            workflowUDF.Steps = steps.ToArray();

            return this.ResponseMessage(ResponseTools.GetWorkflowResponse(workflowUDF));
        }
    }
}
