/*
 * Builds the workflow for creating a new storage unit during a goods receipt, choosing between two
 * paths by the selected option. Option "0" starts from a new license plate item, copies warehouse,
 * bin, card code and screen flags from the incoming business item, and can switch to a standalone
 * creator workflow. Option "1" builds an item with one empty child for the wizard workflow. Both
 * paths prepare list items from the base goods receipt when a warehouse code is set, then pass the
 * workflow file and the prepared item to the caller's GetWorkflow delegate.
 */
using CylaLia.Barcode.Decoder;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.SU;
using CylaLia.Tools.Documents;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.UI.Workflows;
using CylaLiaSAPModelObject = CylaLia.WebAPI.Model.BusinessItem.BusinessItem;
using System;
using System.IO;
using System.Linq;
using CylaLia.Tools;
using CylaLia.WebAPI.LicensePlates;
using CylaLia.Base.Tools;
using CylaLia.Base.Extensions.Warehouse;

using CylaLia.Base.UDF;
using CylaLia.Tools.Documents.Enums;
using CylaLia.Base.WorkflowStepSettings;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class StorageUnit
        {

            /// <summary>
            /// GetWorkflow receives the workflow file path and the prepared item and returns the
            /// built workflow. Any selectedOption other than "0" or "1" returns the empty Workflow
            /// created below.
            /// </summary>
            public Workflow PrepareWorkFlowCreateNewINSUWitchSUWizard(WMSConnection conn, BusinessItem bi, Func<string, BusinessItem, Workflow> GetWorkflow, string selectedOption = "", string creatorType = "", string sscc = "")
            {
                string workflowFile = "";
                var wrkFlw = new Workflow();
                TransactionWMS trType = TransactionWMS.Warehouse;

                if (selectedOption.Equals("0"))
                {
                    StepsNewHUWorkflowWithBinEnum pEnumStep;
                    // This file path is the default for option "0". A "standalone" creatorType
                    // replaces it further down.
                    workflowFile = CylaLia.Base.WorkflowStepSettings.WorkflowStepSettings.Manager.GetFileWorkflowStepsNewHUWithBin(conn, TransactionWMS.GoodsReceiptPO,out pEnumStep);

                    string whsCode = bi["WhsCode"];

                    CylaLiaSAPModelObject newItem = null;
                    // A non-empty sscc overwrites SSCC on the new plate. An empty sscc leaves
                    // whatever the new item already carries.
                    newItem = CylaLia.WebAPI.LicensePlates.LicensePlateManager.GetNewLicensePlate(conn, false);
                    if (!string.IsNullOrEmpty(sscc))
                        newItem["SSCC"] = sscc;
                    newItem["EnableAddItem"] = bi["EnableAddItem"];
                    newItem["ParentWorkflowID"] = bi["WorkflowID"];
                    newItem["BaseDocumentType"] = bi["BaseDocumentType"];
                    newItem["WhsCode"] = whsCode;
                    newItem["TransactionWMS"] = trType;
                    newItem["ShowUDF"] = UDFConfigReader.ShowUDFButton(conn, SUTools.GetUDFConfigTransactionTypeForSUHeader(trType));
                    newItem["ShowMenuList"] = true;

                    var isBinEnabled = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinEnabled(conn, whsCode);
                    // The default bin is taken only when the header has DefaultBinCode, the
                    // warehouse is bin-enabled and the value is non-empty. Example: bin-enabled
                    // warehouse with DefaultBinCode "A1" gives BinCode "A1" and the resolved
                    // BinAbs. Clearing isBinEnabled then hides bin entry through ShowBinEntry.
                    if (bi.Header.Exists(prp => prp.Name.Equals("DefaultBinCode")) && (isBinEnabled && !string.IsNullOrEmpty(bi["DefaultBinCode"])))
                    {
                        newItem["BinCode"] = bi["DefaultBinCode"];
                        newItem["BinAbs"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinAbsEntry(conn, bi.Header.GetValue<string>("DefaultBinCode"), whsCode);
                        newItem["DefaultBinCode"] = bi["DefaultBinCode"];
                        isBinEnabled = false;
                    }
                    else if (bi.Header.Count(pr => pr.Name.Equals("BinAbs",StringComparison.InvariantCultureIgnoreCase)) > 0)
                    {
                        newItem["BinAbs"] = bi["BinAbs"];
                        newItem["BinCode"] = bi["BinCode"];
                        isBinEnabled = false;
                    }

                    // The card code is carried over only when the configuration flag is on and the
                    // header contains CardCode. Otherwise it is set to an empty string.
                    if (CustomConfigurationManager.GetReader(conn).ReadBoolValue("SUCopyCardCodeEveryTimeNewGRPOIsAdded") && bi.Header.Count(pr => pr.Name.Equals("CardCode", StringComparison.InvariantCultureIgnoreCase)) > 0)
                        newItem["CardCode"] = bi["CardCode"];
                    else
                        newItem["CardCode"] = "";

                    newItem["FileName"] = Path.GetRandomFileName(); ;
                    // The warehouse picker is shown only when the incoming item has no warehouse
                    // code.
                    newItem["ShowWarehouses"] = string.IsNullOrEmpty(whsCode);
                    newItem["ShowBinEntry"] = isBinEnabled;
                    newItem["DocumentLastBatch"] = bi["DocumentLastBatch"];
                    newItem["AllowAddNewItem"] = true;
                    newItem["ShowDelete"] = false;

                    // Standalone mode switches to the SU creator workflow and hides both the
                    // warehouse and bin pickers. It also replaces the card code chosen above with
                    // "dummy".
                    if (!string.IsNullOrEmpty(creatorType))
                        if (creatorType.Equals("standalone", StringComparison.InvariantCultureIgnoreCase))
                        {
                            workflowFile = Path.Combine(FileTools.GetWorkflowFolder(), "su/creator/SU.xml");
                            newItem["ShowWarehouses"] = false;
                            newItem["ShowBinEntry"] = false;
                            newItem["DocumentType"] = "SU";
                            newItem["CardCode"] = "dummy";
                        }


                    // List items are prepared only when a warehouse code is present.
                    if (!string.IsNullOrEmpty(whsCode))
                       PrepareListItemFromBaseDocGoodsReceiptPO(conn,bi, newItem);

                    wrkFlw = GetWorkflow.Invoke(workflowFile, newItem);

                    // The Uid is assigned after the delegate returns, so it replaces any value the
                    // delegate set. Only option "0" does this.
                    wrkFlw.Uid = Utils.RandomString(20);

                }
                else if (selectedOption.Equals("1"))
                {
                    workflowFile = Path.Combine(FileTools.GetWorkflowFolder(), "GoodsReceiptPO\\SUWizard.xml");
                    string whsCode = bi["WhsCode"];

                    // The wizard item gets exactly one empty child before any header values are
                    // set.
                    CylaLiaSAPModelObject newItemSubBusinessItem = new CylaLiaSAPModelObject();
                    newItemSubBusinessItem.Childs.Add(new SubBusinessItem());
                    var isBinEnabled = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinEnabled(conn, whsCode);
                    
                    // This uses the same default-bin rule as option "0", but it stores BinAbsEntry
                    // instead of BinCode/BinAbs. There is no BinAbs fallback here.
                    if (bi.Header.Exists(prp => prp.Name.Equals("DefaultBinCode")) && (isBinEnabled && !string.IsNullOrEmpty(bi["DefaultBinCode"])))
                    {
                        newItemSubBusinessItem["DefaultBinCode"] = bi["DefaultBinCode"];
                        newItemSubBusinessItem["BinAbsEntry"] = CylaLia.Base.Extensions.Warehouse.WarehouseExtensions.BinAbsEntry(conn, bi.Header.GetValue<string>("DefaultBinCode"), whsCode);
                        isBinEnabled = false;
                    }
                    newItemSubBusinessItem["WhsCode"] = whsCode;
                    
                    newItemSubBusinessItem["WhsDisplay"] = bi["WhsDisplay"];
                    // Bin selection stays visible only for a bin-enabled warehouse whose default
                    // bin was not applied.
                    newItemSubBusinessItem["ShowBinSelection"] = isBinEnabled;
                    newItemSubBusinessItem["CardCode"] = bi["CardCode"];

                     newItemSubBusinessItem["SUCount"] = 0;
                    // Without a BinAbsEntry resolved from the default bin above, the wizard starts
                    // with 0.
                    if (!newItemSubBusinessItem.Header.Exists(prp => prp.Name.Equals("BinAbsEntry")))
                        newItemSubBusinessItem["BinAbsEntry"] = 0;
                    newItemSubBusinessItem["DocumentLastBatch"] = bi["DocumentLastBatch"];
                    newItemSubBusinessItem["AllowAddNewItem"] = true;
                    newItemSubBusinessItem["EnableAddItem"] = bi["EnableAddItem"];
                    newItemSubBusinessItem["BaseDocumentType"] = bi["BaseDocumentType"];
                    newItemSubBusinessItem["TransactionWMS"] = trType;
                    newItemSubBusinessItem["ShowUDF"] = UDFConfigReader.ShowUDFButton(conn, SUTools.GetUDFConfigTransactionTypeForSUHeader(trType));
                    newItemSubBusinessItem["ShowMenuList"] = true;

                    if (!string.IsNullOrEmpty(whsCode))
                        PrepareListItemFromBaseDocGoodsReceiptPO(conn, bi, newItemSubBusinessItem);


                    // Unlike option "0", no Uid is assigned to this workflow.
                    wrkFlw = GetWorkflow.Invoke(workflowFile, newItemSubBusinessItem);

                }


                return wrkFlw;

            }

        }
    }
}
