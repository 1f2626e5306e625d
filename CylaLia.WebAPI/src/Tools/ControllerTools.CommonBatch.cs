using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Tools.WMSConfiguration;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WebAPI.Tools;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.Tools.Documents;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public partial class Common
        {

            private static NLog.Logger _log = NLog.LogManager.GetLogger("CylaLia WMS Server");

            /// The user's workspace: both warehouses are the default warehouse of the ERP user's defaults group (OUSR.DfltsGroup → OUDG), empty when none.
            public Model.UI.Workflows.Workspace.WorkSpaceConfiguration GetWorkSpaceConfigurationObject(WMSConnection conn, bool forCurrentUser)
            {
                var whs = conn.ExecuteScalar<string>("SELECT T1.\"Warehouse\" FROM \"OUSR\" T0 INNER JOIN \"OUDG\" T1 ON T1.\"Code\" = T0.\"DfltsGroup\" WHERE T0.\"USER_CODE\" = @p0",
                    WMSConnection.Args(conn.UserName)) ?? "";
                return new Model.UI.Workflows.Workspace.WorkSpaceConfiguration { FromWarehouse = whs, ToWarehouse = whs };
            }

            public bool AutoIssueEnabled(WMSConnection conn)
            {
                var autoIssueQuery = @"SELECT TOP 1 ""U_AutoIssue"" FROM ""@CT_PF_CONFIG""";
                // Automatic issue counts as on only when the first config row holds exactly "Y".
                // Any other value, including lower-case "y", counts as off.
                return conn.ExecuteScalar<string>(autoIssueQuery).Equals("Y");
            }

            /// <summary>
            /// Gets a RevisionCode by item code and post value, used to create job production order functions
            /// </summary>
            public string GetRevisionCode(WMSConnection conn, string itemCode, string revision = "")
            {

                // Single quotes in both values are doubled so they stay inside the SQL string
                // literals.
                string rvCode = "SELECT T1.\"Code\" FROM \"@CT_PF_OIDT\" T0 " +
                            @"INNER JOIN ""@CT_PF_IDT1"" T1 ON T1.""Code"" = T0.""Code"" " +
                            "WHERE T1.\"U_ParentItemCode\" = '" + itemCode?.Replace("'", "''") + "' AND T1.\"U_Code\" = '" + revision?.Replace("'", "''") + "'";


                var revByCode = conn.ExecuteScalar<string>(rvCode);

                return revByCode;
            }

            /// <summary>
            /// Select the batch stock qty
            /// </summary>		
            /// <param name="conn"></param>
            /// <param name="value"></param>
            /// <param name="parent"></param>
            /// <param name="useBatchAllocated">When By SetUp we dont want to use Allocated in calcucation BatchOnHandQuantityForBin</param>		
            /// <returns></returns>
            public BusinessItem SelectStockQtyForBatch(WMSConnection conn, BusinessItem value, BusinessItem parent, bool useBatchAllocated = true)
            {
                string db = value.Header["DistNumber"];
                // Without a batch number there is nothing to look up, so the item is returned
                // unchanged.
                if (string.IsNullOrEmpty(db))
                    return value;

                var wmsTransactionType = parent.GetTransactionWMS();
                string itemCode = value["ItemCode"];
                string whsCode = value["WhsCode"];
                string docSubType = string.Empty;
                double qty = 0;
                int isBinAbs = 0;

                //we need to get WMSLineNum from underlined document (parent), due to 
                //consolidation scenario - where parent.WMSLineNum = 0 && parent.UnderlinedObjectID = 0
                SubBusinessItemContainer child = parent.Childs.Count > 0 ? ((List<SubBusinessItem>)parent.Childs)[0].Properties.FirstOrDefault(prp => prp["WMSLineNum"] == value["WMSLineNum"]) : null;
                // Falls back to 1 when the parent has no child or no child line
                // matches this WMSLineNum.
                double numberPerMeasure = child != null ? child.GetValue<double>("NumPerMsr", 1) : 1;
                int baseDocEntry = -1;
                if (wmsTransactionType == TransactionWMS.wmsTransIssue)
                {
                    // BaseDocEntry is used only when it exists and is positive. Otherwise -1 is
                    // passed, and it feeds both the exclusion and the preselection arguments
                    // below.
                    baseDocEntry = parent.Header.Exists(k => k.Name.EqualsICIC("BaseDocEntry")) && parent.Header["BaseDocEntry"] > 0 ? parent.Header["BaseDocEntry"] : -1;
                    // For issues the stock is read in base units and converted to the line's unit
                    // further down.
                    numberPerMeasure = 1;
                    if (parent.Header.Exists(k => k.Name.EqualsICIC("BaseDocType")))
                        docSubType = parent.Header["BaseDocType"];
                }

                value["ShowBinSelection"] = false;
                if (conn.BinEnabled(whsCode))
                {
                    // BinAbs takes precedence over BinAbsEntry. The bin is written back under
                    // whichever of the two names the item already carries.
                    isBinAbs = value.Header.Exists(prp => prp.Name.Equals("BinAbs")) ? value["BinAbs"] : (value.Header.Exists(prp => prp.Name.Equals("BinAbsEntry")) ? value["BinAbsEntry"] : 0);
                    if (isBinAbs == 0)
                        isBinAbs = conn.GetIsOneBinAbsBatchNumber(itemCode, db, whsCode);
                    // 0 or -1 means no single bin could be determined for this batch. The caller
                    // then has to choose the bin, and no quantity is calculated.
                    if (isBinAbs == 0 || isBinAbs == -1)
                    {
                        value["ShowBinSelection"] = true;
                        return value;
                    }
                    if (value.Header.Exists(prp => prp.Name.Equals("BinAbs")))
                        value["BinAbs"] = isBinAbs;
                    else
                        value["BinAbsEntry"] = isBinAbs;

                    value["BinCode"] = conn.BinCode(isBinAbs);

                    // baseDocEntry is passed both as the entry to exclude and as the preselection
                    // marker. useBatchAllocated controls only the "always" argument.
                    qty = conn.BatchOnHandQuantityForBin(wmsTransactionType, db, itemCode, isBinAbs, numberPerMeasure, exceptBaseDocEntry: baseDocEntry, excludeInventoryCount: true, always: useBatchAllocated, isPreselection: baseDocEntry, docSubType: docSubType, getBatchAllocated: true);
                }
                else
                {
                    qty = conn.BatchOnHandQuantityForWhs(wmsTransactionType, db, itemCode, whsCode, numberPerMeasure, exceptBaseDocEntry: baseDocEntry, docSubType: docSubType);
                }
                // Quantity already taken by the document's own lines is subtracted so the same
                // stock is not offered twice. Warehouse transfers skip this step.
                if (parent?.Childs.Count > 0 && wmsTransactionType != TransactionWMS.wmsTransWhsTransfer)
                {
                    if (wmsTransactionType != TransactionWMS.wmsTransIssue)
                    
                        qty -= BatchTools.Manager.BatchQtyExistInLines(parent, itemCode, whsCode, db, isBinAbs);
                    
                    
                    else
                    
                        qty -= BatchTools.Manager.BatchQtyBaseUnitsExistInLines(parent, itemCode, whsCode, db, isBinAbs);
                    
                    
                    // Lines held in SU lines are also subtracted, for every transaction type
                    // except warehouse transfer.
                    qty -= DocumentsTools.BatchQtyBaseUnitsExistInSULines(parent, itemCode, whsCode, db);
                    

                    // For receipts, preselected quantities are added back after the subtractions
                    // above.
                    if (wmsTransactionType == TransactionWMS.wmsTransReceipt)
                        qty += BatchTools.Manager.BatchQtyPreselectedExistInLines(parent, itemCode, whsCode, db, isBinAbs);
                }


                // A negative result means the lines already use more than the batch holds, so an
                // exception is thrown instead of a quantity being returned. Exactly zero is still
                // accepted.
                if (qty >= 0)
                {
                    if (wmsTransactionType == TransactionWMS.wmsTransIssue)
                    {
                        // Converts base units to the line's unit of measure. For example, 24 base
                        // units with NumPerMsr 12 gives 2.
                        qty = Math.Round(qty / value["NumPerMsr"], FormattingSapSettings.Manager.QtyPrecision, MidpointRounding.AwayFromZero);
                    }
                    value["DistNumber"] = db;
                    value["StockQuantity"] = qty;

                    // When this setting is on, the available quantity also overwrites the entered
                    // quantity.
                    if (CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("CommonSetAvailableQuantityInWorkflowQuantity"))
                    {
                        value["Quantity"] = qty;
                    }

                }
                else
                {
                    throw new Exception(string.Format(conn.Translator().Translate("Not enough stock quantity for batch: {0}"), db));
                }
                return value;
            }

            /// <summary>
            /// Use this function when we receive SAP Object on the Tablet
            /// OUT Document
            /// </summary>
            /// <param name="conn"></param>
            /// <param name="value">The Tablet Object that will be updated</param>
            /// <param name="distNumber">Batch Number we want to add to tablet object</param>
            public void ExecuteScannerCopyFieldBatchWhenReceiptSAPObject(WMSConnection conn, BusinessItem value, string distNumber)
            {
                var readerResult = "";
                // Both branches read the same setting key but map it through different enums, so
                // the resulting field name depends on whether PF is installed.
                if (conn.IsPFInstalled)
                    // This Code is responsible for PF.
                    readerResult = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadEnumValue<CylaLia.Tools.Documents.Enums.PFScannerCopyFieldBatchToEnum>("ScanningGeneralScanningGeneralCopyFieldBatchToEnum").ToString();
                else
                // This code is intended for SAP Documents.
                    readerResult = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadEnumValue<CylaLia.Tools.Documents.Enums.SAPScannerCopyFieldBatchToEnum>("ScanningGeneralScanningGeneralCopyFieldBatchToEnum").ToString();

                // The enum name is used directly as the field name.
                value[readerResult] = distNumber;
            }

            /// <summary>
            /// Use this function when we receive SAP Object on the Tablet
            /// OUT Document
            /// </summary>
            /// <param name="conn"></param>
            /// <param name="value">The Tablet Object that will be updated</param>
            /// <param name="distNumber">Batch Number we want to add to tablet object</param>
            public void ExecuteScannerCopyFieldBatchWhenReceiptPFObject(WMSConnection conn, BusinessItem value, string distNumber)
            {
                var readerResult = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadEnumValue<CylaLia.Tools.Documents.Enums.PFScannerCopyFieldBatchToEnum>("ScanningGeneralScanningGeneralCopyFieldBatchToEnum").ToString();

                // These two values are stored under "Bn"-prefixed user field names.
                if (readerResult.Equals("MnfSerial", StringComparison.InvariantCultureIgnoreCase) || readerResult.Equals("LotNumber", StringComparison.InvariantCultureIgnoreCase))
                    readerResult = "Bn" + readerResult;
                value.UserFields[readerResult] = distNumber;
            }

            /// <summary>
            /// Use this function to add BinCode to Results coming from SAP
            /// </summary>
            /// <param name="conn"></param>
            /// <param name="lastErrDesc">The error description in which the bin entry is replaced by its code</param>
            public string AddInformationBinCode(WMSConnection conn, string lastErrDesc)
            {
                string message = lastErrDesc;
                // Only messages that start with one of these two codes carry a bin entry to
                // replace.
                if (lastErrDesc.Trim().StartsWith("1470000343") || lastErrDesc.Trim().StartsWith("1470000338"))
                {
                    var arrayMessage = lastErrDesc.Split('"').ToList();
                    // Splitting on double quotes puts the second quoted value at index 3. For
                    // example, x "a" y "12" z splits into [x , a, y , 12, z], five parts. Only a
                    // positive integer there is treated as a bin entry.
                    if (arrayMessage != null && (arrayMessage?.Count > 4) && int.TryParse(arrayMessage.ElementAt(3), out int isBinAbs) && isBinAbs > 0)
                    {
                        arrayMessage[3] = conn.BinCode(isBinAbs);
                        return string.Join("\"", arrayMessage);
                    }
                }
                return message;
            }
        }
    }
}
