/*
 * Builds the UI workflow for creating new storage units from a business item and hands it to the
 * caller's GetWorkflow delegate together with a workflow definition file. Configuration first
 * decides which of four storage-unit attributes are visible. The single-unit path creates a new
 * license plate and fills in its warehouse and bin. These come from the item's default storage
 * place, a parent unit or the destination warehouses of the lines. The wizard path instead builds
 * a fresh BusinessItem with one SubBusinessItem child and fills its list from the base document.
 * Only the single-unit workflow gets a random Uid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base.Extensions;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class StorageUnit
        {
            /// <summary>
            /// Builds the create-storage-unit workflow. Options "0" and "2" open the single-unit
            /// area, "1" opens the multi-unit wizard, and any other value returns an empty Workflow
            /// with no Uid.
            /// </summary>
            public Workflow PrepareWorkFlowCreateNewSUINSUWitchSUWizard(
                CylaLia.Connection.WMSConnection conn,
                BusinessItem bi,
                Func<string, BusinessItem, Workflow> GetWorkflow,
                string selectedOption = "0",
                string creatorType = "",
                string sscc = "")
            {
                string parentLicencePlateID;
                string filename;
                string binCode;
                string defaultStorageWhs;
                int defaultStorageBin;
                LicensePlate controlPlate = null;
                CylaLia.Tools.CustomConfig.ICustomConfigReaderDB reader = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn);
                bool checkLabels = reader.ReadBoolValue("CommonSUVerifySULabels");
                bool checkCardCodes = reader.ReadBoolValue("CommonCustomerVerifyPartNumbers");
                string checkSUCardCodes = reader.ReadValue("CommonSUVerifySuLabelsCardCodes");
                string[] cardcodeList = checkSUCardCodes.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                string bicardcode = bi.Header.GetValue<string>("CardCode");
                // NewSUAttributeSelect holds attribute names separated by semicolons, and empty
                // entries are dropped. An empty setting therefore leaves every attribute visible.
                var nSuATtributes = reader.ReadValue("NewSUAttributeSelect").Split(new string[] { ";" }, 
                    StringSplitOptions.RemoveEmptyEntries);
                bool ShowWhsCode = true;
                bool ShowNetWeight = true;
                bool ShowGrossWeight = true;
                bool ShowBinCode = true;
                // Each action clears one visibility flag, and the dictionary keys must match the
                // configured names exactly.
                Dictionary<string, Action> namesToAction = new Dictionary<string, Action>()
                {
                    {"Whs Code", () => {  ShowWhsCode=false;}},
                    {"Net Weight", () => { ShowNetWeight=false;}},
                    {"Gross Weight", () => {  ShowGrossWeight=false;}},
                    {"Bin Code", () => {  ShowBinCode=false;}}
                };
                HashSet<string> nSuAttr = new HashSet<string>(nSuATtributes);
                // Any attribute missing from the configured list is hidden. For example, "Whs
                // Code;Bin Code" hides Net Weight and Gross Weight. The HashSet uses the default
                // comparer, so "whs code" would not match and Whs Code would be hidden too.
                if (nSuAttr.Any())
                {
                    foreach (var var in namesToAction.Keys)
                    {
                        if (!nSuAttr.Contains(var))
                        {
                            namesToAction[var]();
                        }
                    }
                }
                // The header stores the transaction as an int, which is cast to the TransactionWMS
                // enum and reused by both paths.
                CylaLia.Tools.Documents.TransactionWMS transactionWms = (CylaLia.Tools.Documents.TransactionWMS)bi.Header.GetValue<int>("TransactionWMS");
                filename = string.Empty;
                
                if (selectedOption.Equals("0") || selectedOption.Equals("2"))
                {
                    // Option "2" shares this setup with "0". It differs only in taking the parent
                    // unit from EnableAreaCode further down.
                    filename = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(), "GoodsReceipt/SUArea.xml");
                    defaultStorageWhs = DocumentsTools.GetDefaultStoragePlaceWhs(bi);
                    defaultStorageBin = DocumentsTools.GetDefaultStorageBinAbsEntry(bi);
                        
                    string whsCode =bi["WhsCode"];

                    string transaction = "";
                    // The transaction argument stays empty unless a header property named
                    // Transaction exists. When set, it is "15" for a GRPO and "CT_WMS_OSTU" for
                    // any other transaction.
                    if (bi.Header.Exists(prp => prp.Name.Equals("Transaction", StringComparison.InvariantCultureIgnoreCase)))
                        transaction = (CylaLia.Tools.Documents.TransactionWMS)bi["TransactionWMS"] == CylaLia.Tools.Documents.TransactionWMS.itWMS_TR_GRPO ? "15" : "CT_WMS_OSTU";

                    string doc = "";
                    if (bi.Header.Exists(prp => prp.Name.Equals("DocEntry", StringComparison.InvariantCultureIgnoreCase)))
                        doc = Convert.ToString(bi["DocEntry"]);
                    // The plate is created with a generated SSCC. A non-empty sscc argument
                    // replaces that SSCC a few lines below.
                    controlPlate = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(conn: conn,
                        generateSSCC: true, transaction: transaction, doc: doc, cardCode: bicardcode, whsCode: whsCode);

                    #region UI ATTRIBUTES
                    controlPlate["ParentWorkflowID"] = bi["WorkflowID"];
                    controlPlate["ShowWhsCode"] = ShowWhsCode;
                    controlPlate["ShowNetWeight"] = ShowNetWeight;
                    controlPlate["ShowGrossWeight"] = ShowGrossWeight;
                    controlPlate["ShowBinCode"] = ShowBinCode;
                    // Hidden weights are forced to 0 so that no value is carried for a field the
                    // user cannot see.
                    if (!ShowGrossWeight)
                        controlPlate["GrossWgt"] = 0f;
                    if (!ShowNetWeight)
                        controlPlate["NetWgt"] = 0f;
                    if (!string.IsNullOrEmpty(sscc))
                        controlPlate["SSCC"] = sscc;
                    #endregion

                    // BinAbs stays -1 unless the default storage bin, or later a parent plate,
                    // supplies a real entry.
                    controlPlate["BinAbs"] = -1;
                    if (!string.IsNullOrEmpty(defaultStorageWhs))
                    {
                        // The default storage warehouse replaces whsCode only when WhsName
                        // resolves it to a non-empty name.
                        if (!string.IsNullOrEmpty(CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.WhsName(conn:conn, whsCode:defaultStorageWhs)))
                        {
                            whsCode = defaultStorageWhs;
                            // BinCode is looked up only for a positive abs entry, because the &&
                            // short-circuits. The bin is applied only when that lookup returns a
                            // code.
                            if (defaultStorageBin > 0 && 
                                !string.IsNullOrEmpty(binCode = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinCode(conn:conn, binAbs:defaultStorageBin)))
                            {
                                controlPlate["BinAbs"] = defaultStorageBin;
                                controlPlate["BinCode"] = binCode;
                            }
                        }
                    }
                            
                    #region Check SU ParentID
                    // For option "2", an enabled area makes the trimmed EnableAreaCode the new
                    // unit's parent.
                    if (selectedOption.Equals("2") &&
                        bi.Header.Exists(k =>k.Name.EqualsICIC("EnableArea")) && (bool)bi["EnableArea"])
                        controlPlate["Parent"] =
                            bi.GetValue<string>("EnableAreaCode", null)?.Trim();
                    // A parent found among the item's plates overrides the default storage place.
                    // Its warehouse and bin always win over the values set above. If no matching
                    // plate is found, the defaults stay.
                    if (controlPlate.Header.Exists(k => k.Name.EqualsICIC("Parent")) 
                        && !string.IsNullOrEmpty(parentLicencePlateID = (controlPlate.GetValue<string>("Parent", null))))
                    {
                        var ctrlLp = DocumentsTools.FindLicencePlate(bi, 
                            parentLicencePlateID);
                        if (ctrlLp != null)
                        {
                            whsCode = ctrlLp["WhsCode"];
                            controlPlate[nameof(ctrlLp.BinAbs)] = ctrlLp[nameof(ctrlLp.BinAbs)];
                            controlPlate[nameof(ctrlLp.BinCode)] = ctrlLp[nameof(ctrlLp.BinCode)];
                        }
                    }
                    #endregion

                    // Written after both overrides, so the plate gets the final warehouse choice.
                    controlPlate[nameof(controlPlate.WhsCode)] = whsCode;

                    // A unit with a parent takes the parent's bin, so manual bin entry is offered
                    // only when Parent is empty.
                    bool showBinEntry = string.IsNullOrEmpty(controlPlate["Parent"]);
                    controlPlate["ShowWarehouses"] = false;
                    controlPlate["ShowBinEntry"] = showBinEntry;
                    controlPlate["ShowListItemBaseDoc"] = false;
                    controlPlate["DocumentType"] = "SU";
                    controlPlate[nameof(controlPlate.CardCode)] = bi[nameof(controlPlate.CardCode)];
                    controlPlate["TransactionWMS"] = transactionWms;

                    controlPlate["ShowUDF"] = CylaLia.Base.UDF.UDFConfigReader.ShowUDFButton(
                        conn:conn, 
                        CylaLia.Base.SU.SUTools.GetUDFConfigTransactionTypeForSUHeader(transactionWms));
                    
                    controlPlate[nameof(controlPlate.QuantityBaseUnits)] = 0;
                    controlPlate[nameof(controlPlate.EnableArea)] = true;
                    // The destination warehouse defaults to the resolved warehouse. It can be
                    // narrowed below when a base document exists.
                    controlPlate[nameof(controlPlate.ToWhsCode)] = whsCode;
                    controlPlate[nameof(controlPlate.ToBinAbs)] = 0;
                    controlPlate[nameof(controlPlate.ToBinCode)] = string.Empty;
                    controlPlate[nameof(controlPlate.Save)] = true;
                    controlPlate[nameof(controlPlate.NewSU)] = true;
                    // A base document counts as present when BaseDocType is non-empty and
                    // BaseDocEntry is either a string containing commas or a value above 0. A
                    // non-numeric string without a comma makes Convert.ToInt32 throw.
                    if (bi.Header.Exists(k => k.Name.EqualsICIC("BaseDocType")) &&
                        !String.IsNullOrEmpty(bi["BaseDocType"]) &&
                        bi.Header.Exists(k => k.Name.EqualsICIC("BaseDocEntry")) &&
                        (((bi.Header["BaseDocEntry"]) is string && !String.IsNullOrEmpty(bi.Header.GetValue<string>("BaseDocEntry")) && bi.Header.GetValue<string>("BaseDocEntry").Contains(",")) ||
                         Convert.ToInt32(bi["BaseDocEntry"]) > 0))
                    {
                        // Takes the lines of the first SubBusinessItem child. It groups their
                        // non-empty ToWhsCode values, so each group is one distinct warehouse.
                        // First() throws if the item has no such child.
                        var toWhsCodeGroups = bi.Childs.OfType<Model.BusinessItem.SubBusinessItem>().First().Properties.Where(
                                z => z.Properties.Exists(e => e.Name.EqualsICIC("ToWhsCode")) 
                                     && !String.IsNullOrEmpty(z.GetValue<string>("ToWhsCode"))
                                )
                                .Select(k => k.GetValue<string>("ToWhsCode"))
                                .GroupBy(z => z).ToList();
                        // Only a single common destination is applied. Lines with "01","01" give
                        // one group, so ToWhsCode becomes "01". Lines with "01","02" give two
                        // groups, so ToWhsCode keeps the resolved warehouse.
                        if(toWhsCodeGroups.Count==1)
                            controlPlate[nameof(controlPlate.ToWhsCode)] = toWhsCodeGroups.FirstOrDefault().Key;
                    }
                }
                else if (selectedOption.Equals("1"))
                {
                    // The wizard works on a new control item rather than a license plate, and its
                    // one SubBusinessItem child holds the list.
                    filename = System.IO.Path.Combine(CylaLia.Tools.FileTools.GetWorkflowFolder(), "GoodsReceiptPO\\SUWizard.xml");
                    string whsCode = bi["WhsCode"];
                    BusinessItem controlBusinessItem = new BusinessItem();
                    controlBusinessItem.Childs.Add(new SubBusinessItem());
                    // Bin selection follows the warehouse's bin setting unless a default bin is
                    // given.
                    var binEnabled = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinEnabled(conn:conn, whsCode:whsCode);
                    if (bi.Header.Exists(prp => prp.Name.Equals("DefaultBinCode")) && 
                        !string.IsNullOrEmpty(bi["DefaultBinCode"]))
                    {
                        controlBusinessItem["DefaultBinCode"] = bi["DefaultBinCode"];
                        // The default bin code, or a barcode, is resolved to an abs entry within
                        // the item's warehouse. Bin selection is then switched off because the bin
                        // is fixed.
                        controlBusinessItem["BinAbsEntry"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinAbsEntry(conn:conn, 
                            binCodeOrBarcode:bi.Header.GetValue<string>("DefaultBinCode"),
                            whsCode:whsCode);
                        binEnabled = false;
                    }
                    controlBusinessItem["WhsCode"] = whsCode;
                    controlBusinessItem["WhsDisplay"] = bi["WhsDisplay"];
                    controlBusinessItem["ShowBinSelection"] =binEnabled;
                    controlBusinessItem["CardCode"] = bi["CardCode"];
                    // The wizard starts with no units created.
                    controlBusinessItem["SUCount"] = 0;
                    // Without a BinAbsEntry resolved from DefaultBinCode a few lines above,
                    // the wizard starts at 0.
                    if (!controlBusinessItem.Header.Exists(prp => prp.Name.Equals("BinAbsEntry")))
                        controlBusinessItem["BinAbsEntry"] = 0;
                    // The last batch, item-adding flags and base document type are copied from the
                    // source item so the wizard behaves like the document it came from.
                    controlBusinessItem["DocumentLastBatch"] = bi["DocumentLastBatch"];
                    controlBusinessItem["AllowAddNewItem"] = true;
                    controlBusinessItem["EnableAddItem"] = bi["EnableAddItem"];
                    controlBusinessItem["BaseDocumentType"] = bi["BaseDocumentType"];
                    controlBusinessItem["TransactionWMS"] = transactionWms;
                    controlBusinessItem["ShowUDF"] = CylaLia.Base.UDF.UDFConfigReader.ShowUDFButton(
                        conn:conn, 
                        CylaLia.Base.SU.SUTools.GetUDFConfigTransactionTypeForSUHeader(transactionWms));

                    // List items from the goods receipt PO base document are prepared only when a
                    // warehouse is known. With an empty WhsCode, the wizard opens without them.
                    if (!string.IsNullOrEmpty(whsCode))
                        PrepareListItemFromBaseDocGoodsReceiptPO(conn:conn, bi, controlBusinessItem);
                    // The wizard returns here without a Uid, so only the single-unit workflow gets
                    // one.
                    return GetWorkflow(filename, controlBusinessItem);
                }
                else
                    return new Workflow();
                // Reached only for options "0" and "2".
                controlPlate["DocumentLastBatch"] = "";
                // The caller's delegate turns the definition file and the filled plate into the
                // workflow.
                var w =GetWorkflow(filename, controlPlate);
                // A random 20-character Uid is set after the workflow is built.
                w.Uid = CylaLia.Base.Tools.Utils.RandomString(20);
                return w;
            }
        }
    }
}
