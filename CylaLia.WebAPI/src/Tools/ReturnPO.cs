/*
 * Adds a scanned item as a line to the business item passed in, and lists the batches of a receipt
 * line that still have stock. AddNewItem checks the scanned code against custom query rules, and
 * for serialized items also checks a configuration flag and the Service Layer connection. It then
 * either reuses the line already held for the same item and warehouse, or builds a new line with
 * the next WMS line number, sets its quantity, runs add-row checkpoint validation and loads extra
 * fields. GetListBatchForDocumentAndLineFromGRPO queries batches by SQL, replaces each quantity
 * with one computed by the connection, and drops batches with no stock.
 */
using CylaLia.Base.CustomConfig;
using CylaLia.Core.DI;
using CylaLia.Core;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.Managers;
using CylaLia.Tools.CheckPointValidation.Configuration;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.CheckPointValidation;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Session;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {

        public partial class ReturnPO
        {

            /// <summary>
            /// Returns the same value instance with its ItemCode cleared, and passes out the line
            /// number of the new or matched line.
            /// </summary>
            public BusinessItem AddNewItem(HttpRequestMessage request, BusinessItem value, string itemCode, string whsCode, WMSConnection conn, out int wmsLineNum, WMSSession session)
            {
                {
                    // Later steps read Childs[0] as the master, so an empty child is created when
                    // none exists.
                    if (value.Childs.Count == 0)
                        value.Childs.Add(new SubBusinessItem());
                    // This header carries only the warehouse code, as context for the scanner
                    // validation.
                    BusinessItem header = new BusinessItem();

                    header.Header["WhsCode"] = whsCode;

                    // If the scan is rejected, a translated error is thrown before any line is
                    // added. The empty child from above may still have been added.
                    if (!CustomQueryManager.Manager.ValidScannerValue(itemCode, conn, request, TransactionWMS.OutboundInventoryTransfer, QueryTypeEnum.VerificationWhenScanItem, value, header, null, ((BusinessItemBase)value).UserFields))
                    {
                        throw new Exception(conn.Translator().Translate("Incorrect Item Code"));
                    }
                    // These checks run only when serialization is installed and the item itself is
                    // serialized.
                    if (conn.IsSerializationInstalled && conn.IsSerializedItem(itemCode))
                    {
                        if (!CustomConfigurationManager.GetReader(conn).ReadBoolValue("SerializationEnabled"))
                            throw new Exception(conn.Translator().Translate("Serialization is disabled"));
                        if (!ServiceLayerConnection.IsServiceLayerConnected(conn, session))
                            throw new Exception(conn.Translator().Translate("Cannot connect to CylaLia AppEngine"));
                    }
                    //Check if new item exist already in value
                    SubBusinessItem master = value.Childs[0];
                    // Zero is the number used for the first line.
                    wmsLineNum = 0;

                    // Lines match on both ItemCode and WhsCode, ignoring case. The same item in
                    // another warehouse gets its own line.
                    SubBusinessItemContainer container = master.Properties.FirstOrDefault(prp => prp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase) && prp.Properties["WhsCode"].Equals(whsCode, StringComparison.InvariantCultureIgnoreCase));


                    if (container == null)
                    {
                        //Get Item From SAP
                        SimpleBusinessItem newItem = conn.GetItemDetails(itemCode);
                        bool binEnabled = conn.BinEnabled(whsCode);
                        // A new line starts with Quantity and OpenQuantity at 0. BaseDocEntry and
                        // BaseDocLineNum are -1 rather than a document reference.
                        BusinessProperties itemProperties = new BusinessProperties
                    {
                        new BusinessProperty { Name = "Completed", Value = "0" },
                        new BusinessProperty { Name = "ItemCode", Value = itemCode },
                        new BusinessProperty { Name = "ItemName", Value = newItem.Header["ItemName"]},
                        new BusinessProperty { Name = "Quantity", Value = 0},
                        new BusinessProperty { Name = "OpenQuantity", Value = 0},
                        new BusinessProperty { Name = "WhsCode", Value = whsCode},
                        new BusinessProperty { Name = "BinEnabled", Value = binEnabled },
                        new BusinessProperty { Name = "UoM", Value = newItem.Header["UoM"] },


                        new BusinessProperty { Name = "BaseDocEntry", Value =  -1 },
                        new BusinessProperty { Name = "BaseDocLineNum", Value = -1 },


                        new BusinessProperty { Name = "FirstLocation", Value = whsCode },
                    };


                        if (master.Properties.Count > 0)
                        {
                            // The next number is one above the highest in use. For lines numbered
                            // 0, 1 and 4, the new line gets 5, and gaps are not reused.
                            wmsLineNum = master.Properties.Max(p => p.GetValue<int>("WMSLineNum"));
                            wmsLineNum = wmsLineNum + 1;
                        }

                        itemProperties.Add(new BusinessProperty { Name = "WMSLineNum", Value = wmsLineNum });
                        itemProperties.Add(new BusinessProperty { Name = "Highlighted", Value = false});

                        itemProperties.Add(new BusinessProperty { Name = "ManageType", Value = newItem.Header["ManageType"]});

                        container = new SubBusinessItemContainer()
                        {
                            Properties = itemProperties,
                        };

                        // The container is added before validation, so master.Properties.Last()
                        // below refers to this new line.
                        master.Properties.Add(container);


                        // The helper receives the new line's own property set and number, along
                        // with the whole document.
                        HelperQty helper = new HelperQty(value, itemProperties, conn, itemCode, wmsLineNum);
                        helper.SetQuantityProperty();
                        //CheckPointValidation

                        CheckPointValidationManager.Manager.ExecuteValidation(conn,
                                                                               request,
                                                                               TransactionWMS.OutboundInventoryTransfer,
                                                                               CheckPointTypeEnum.CheckPointOnAddRow,
                                                                               value,
                                                                               null,
                                                                               master.Properties.Last()
                                                                               );
                        // Extra-field values are loaded into the new container only, not into
                        // existing lines.
                        ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.OutboundInventoryTransfer,
                                                                                            value,
                                                                                            container,
                                                                                            conn,
                                                                                            null);
                    }
                    else
                    {
                        // For a matching line nothing is added or changed here. Only its number is
                        // passed out.
                        wmsLineNum = container.GetValue<int>("WMSLineNum");
                    }

                    // The scanned code is cleared on the returned item.
                    value["ItemCode"] = "";
                    return value;
                }
            }

            /// <summary>
            /// Returns one item per batch (and per bin when bins are enabled) for an open receipt
            /// line in the given warehouse, keeping only batches whose computed quantity is above
            /// zero.
            /// </summary>
            public List<SimpleBusinessItem> GetListBatchForDocumentAndLineFromGRPO(TransactionWMS transactionWMS, WMSConnection conn, int docEntry, int lineNum, string whsCode, bool binEnabled)
            {

                // Single quotes are doubled so the code stays inside the N'...' literal. A null
                // code stays null, while docEntry and lineNum are integers.
                string safeWhsCode = whsCode?.Replace("'", "''");
                string query = "";
                if(binEnabled)
                {
                    // Bin variant: the batches linked to the receipt line are summed from OBBQ per
                    // batch and bin, and only positive sums are kept, oldest receipt first.
                    query = $@"
SELECT 
    T1.""ItemCode"",
    T1.""WhsCode"",
    T5.""DistNumber"", 
    SUM(T6.""OnHandQty"") AS ""OnHandQty"",
    T7.""AbsEntry"" AS ""BinAbsEntry""
FROM ""OPDN"" T0
    INNER JOIN ""PDN1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
    INNER JOIN ""OITM"" T2 ON T2.""ItemCode"" = T1.""ItemCode""
    INNER JOIN ""OITL"" T3 ON T3.""DocEntry"" = T0.""DocEntry"" AND T3.""DocLine"" = T1.""LineNum"" AND T3.""DocType"" = '20'
    INNER JOIN ""ITL1"" T4 ON T4.""LogEntry"" = T3.""LogEntry""
    INNER JOIN ""OBTN"" T5 ON T5.""ItemCode"" = T4.""ItemCode"" AND T5.""SysNumber"" = T4.""SysNumber""
    INNER JOIN ""OBBQ"" T6 ON T6.""SnBMDAbs"" = T5.""AbsEntry""
    INNER JOIN ""OBIN"" T7 ON T7.""AbsEntry"" = T6.""BinAbs""
WHERE
    T0.""DocStatus"" = 'O'
    AND T0.""DocEntry"" = {docEntry}
    AND T1.""LineNum"" = {lineNum}
    AND T6.""WhsCode"" = N'{safeWhsCode}'
GROUP BY T5.""AbsEntry"", T5.""DistNumber"", T7.""AbsEntry"", T1.""ItemCode"", T1.""WhsCode""
HAVING SUM(T6.""OnHandQty"") > 0
ORDER BY MAX(T0.""CreateDate"") ASC
";
                }
                else
                {
                    // Warehouse variant: the sums come from OBTQ per batch, and BinAbsEntry is
                    // fixed at 0 so each row has the same shape.
                    query = $@"
SELECT 
    T1.""ItemCode"",
    T1.""WhsCode"",
    T5.""DistNumber"", 
    SUM(T6.""Quantity"") AS ""OnHandQty"",
    0 ""BinAbsEntry""
FROM ""OPDN"" T0
    INNER JOIN ""PDN1"" T1 ON T1.""DocEntry"" = T0.""DocEntry""
    INNER JOIN ""OITM"" T2 ON T2.""ItemCode"" = T1.""ItemCode""
    INNER JOIN ""OITL"" T3 ON T3.""DocEntry"" = T0.""DocEntry"" AND T3.""DocLine"" = T1.""LineNum"" AND T3.""DocType"" = '20'
    INNER JOIN ""ITL1"" T4 ON T4.""LogEntry"" = T3.""LogEntry""
    INNER JOIN ""OBTN"" T5 ON T5.""ItemCode"" = T4.""ItemCode"" AND T5.""SysNumber"" = T4.""SysNumber""
    INNER JOIN ""OBTQ"" T6 ON T6.""MdAbsEntry"" = T5.""AbsEntry""
WHERE
    T0.""DocStatus"" = 'O'
    AND T0.""DocEntry"" = {docEntry}
    AND T1.""LineNum"" = {lineNum}
    AND T6.""WhsCode"" = N'{safeWhsCode}'
GROUP BY T5.""AbsEntry"", T5.""DistNumber"", T1.""ItemCode"", T1.""WhsCode""
HAVING SUM(T6.""Quantity"") > 0
ORDER BY MAX(T0.""CreateDate"") ASC
";
                }


                int fetched = 0;
                var batches = conn.ExecuteList(query, ref fetched);

                // The SQL sum is overwritten with the quantity returned by the connection, per bin
                // or for the whole warehouse.
                batches.ForEach(item =>
                {
                    if (binEnabled)
                        item.Header["OnHandQty"] = conn.BatchOnHandQuantityForBinsWithSU(transactionWMS, item.Header.GetValue<string>("DistNumber"), item.Header.GetValue<string>("ItemCode"), item.Header.GetValue<int>("BinAbsEntry"));
                    else
                        item.Header["OnHandQty"] = conn.BatchOnHandQuantityForWhsWithSU(transactionWMS, item.Header.GetValue<string>("DistNumber"), item.Header.GetValue<string>("ItemCode"), whsCode);
                });

                // Removal is done after recalculation. A batch the SQL summed to 5 but
                // recalculated to 0 is dropped, and the rest keep the query order.
                batches.RemoveAll(prp => prp.Header["OnHandQty"] <= 0);
                return batches;
            }
        }
    }
}
