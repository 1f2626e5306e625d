/*
 * Adds a scanned item to a goods issue document, and reads configuration and base-line user fields
 * for a pick receipt. GoodsIssue.AddNewItem checks the item first: catch-weight items are refused
 * in SU transactions, the custom scanner query must accept the code, and serialized items need
 * serialization enabled and an AppEngine connection. It then reuses the matching line in the first
 * child, or builds one and runs checkpoint validation, location and extra-field loading on it.
 * Quantity is then set on that line through HelperQty. Each class exposes one instance, created on
 * first access through Manager.
 */
using CylaLia.Base.CustomConfig;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.Extensions;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.Base.Tools;
using CylaLia.Base.UDF;
using CylaLia.Connection;
using CylaLia.Tools.Documents;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using ExtraFieldConfigReader = CylaLia.Base.Managers.ExtraFieldConfigReader;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        public class GoodsIssue
        {
            /// <summary>
            /// Holds the shared instance; it stays null until Manager is first read.
            /// </summary>
            private static GoodsIssue _manager;
            public static GoodsIssue Manager
            {
                get
                {
                    if (_manager == null) _manager = new GoodsIssue();
                    return _manager;
                }
            }

            /// <summary>
            /// Changes value in place and returns that same object. wmsLineNum reports the line
            /// that received the scan, whether it already existed or was just created.
            /// </summary>
            public BusinessItem AddNewItem(System.Net.Http.HttpRequestMessage request, BusinessItem value, string itemCode, string whsCode, CylaLia.Connection.WMSConnection conn, out int wmsLineNum, CylaLia.Base.Session.WMSSession session = null)
            {
                // An item with no children gets an empty child, so that Childs[0] below always
                // exists.
                if (value.Childs.Count == 0) value.Childs.Add(new SubBusinessItem());

                var sbi = value.Childs[0];
                // The header warehouse decides whether bins are enabled. The whsCode argument is
                // what gets written onto a new line.
                string currentWhsCode = value.Header["WhsCode"];

                var transactionWMS = BusinessItemTools.GetTransactionWMS(value);
                var isCatchWeightItem = conn.IsCatchWeightItem(itemCode);
                var catchWeightSUTransactions = SUCatchWeightItemValidationTools.WMSTransactionCatchWeightSU();
                var isCatchWeightSU = catchWeightSUTransactions.Contains(transactionWMS);

                // Both conditions must hold: a catch-weight item scanned inside a transaction from
                // the SU catch-weight list.
                if (isCatchWeightItem && isCatchWeightSU) throw new Exception(conn.Translator().Translate($"Adding Catch Weight item to SU is forbidden - ({itemCode})"));

                // When PF is installed, the item code is validated by the PF-specific query type.
                var queryType = conn.IsPFInstalled ? CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.GoodsIssueItemCodePF : CylaLia.Tools.CustomQuery.Configuration.QueryTypeEnum.GoodsIssueItemCode;
                if (CustomQueryManager.Manager.ValidScannerValue(itemCode, conn, request, TransactionWMS.GoodsIssue, queryType, value, null, null, value.UserFields, false) == false)
                    throw new Exception(conn.Translator().Translate("Incorrect Item Code"));

                // Matching ignores case, so "abc" finds a line for "ABC". A repeated scan then
                // reaches HelperQty on the existing line instead of adding a second line.
                var line = sbi.Properties.FirstOrDefault(pp => pp.Properties["ItemCode"].Equals(itemCode, StringComparison.InvariantCultureIgnoreCase));
                if (line == null)
                {
                    var itemDetail = conn.GetItemDetails(itemCode);
                    // Serialization settings are checked only when a new line is created for a
                    // serialized item.
                    if (itemDetail.Header.GetValue<string>("SerializationEnabled").EqualsICIC("Y"))
                    {
                        if (!CustomConfigurationManager.GetReader(conn).ReadBoolValue("SerializationEnabled"))
                            throw new Exception(conn.Translator().Translate("Serialization is disabled"));

                        if (!CylaLia.Base.ServiceLayer.ServiceLayerConnection.IsServiceLayerConnected(conn, session))
                            throw new Exception(conn.Translator().Translate("Cannot connect to CylaLia AppEngine"));
                    }
                    
                    // A null warehouse becomes an empty string before it is stored on the line.
                    if (whsCode == null) whsCode = "";
                    BusinessItemTools.AddLineToBusinessItem(sbi,
                         itemCode: itemCode, itemName: itemDetail.Header.GetValue<string>("ItemName"),
                         whsCode: whsCode, distNumber: "",
                         binCode: "", factorCode: "0/0",
                         uoM: itemDetail.Header.GetValue<string>("UoM"),
                         unitMsr: "IT",
                         numPerMsr: -1, numPerMsr2: -1,
                         quantity: 0d, weight: 0d, weightMisured: 0d, systemBinPickDescriptor: "0/0", integralQuantity: "1",
                         manageMethod: itemDetail.Header.GetValue<string>("ManageType"), lineParentId: -1, linePosition: -1, selectionParentId: -1, barcode: "", defaultMeasureUnitEnabled: false, fullConversion: 1d
                         );

                    // The new line is taken as the last property, because AddLineToBusinessItem
                    // adds it at the end.
                    line = sbi.Properties.Last();
                    CylaLia.Base.CheckPointValidation.CheckPointValidationManager.Manager.ExecuteValidation(conn, request, TransactionWMS.GoodsIssue, CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.OnLine, value, null, sbi.Properties.Last());
                    BusinessItemTools.AddFirstLocationProperty(transactionWMS, line, conn, itemCode, whsCode, conn.BinEnabled(currentWhsCode));
                    ExtraFieldConfigReader.LoadExtraFieldsValueToLine(TransactionWMS.GoodsIssue, value, line, conn);
                }

                // WMSLineNum must be stored as a boxed int, or this cast throws.
                wmsLineNum = (int)line.Properties["WMSLineNum"];

                var helper = new HelperQty(value, line.Properties, conn, itemCode, wmsLineNum);
                helper.SetQuantityProperty();

                // Clears the scanned code from the header, so the next scan starts with it empty.
                value.Header["ItemCode"] = "";

                return value;
            }
        }

        public partial class PFPickReceipt
        {
            private static PFPickReceipt _manager;
            public static PFPickReceipt Manager
            {
                get
                {
                    if (_manager == null) _manager = new PFPickReceipt();
                    return _manager;
                }
            }

            public bool AutoReceiptEnabled(CylaLia.Connection.WMSConnection conn)
            {
                // Reads only the first row of the PF configuration table.
                var q = $@"SELECT TOP 1 ""U_AutoReceipt"" FROM ""@CT_PF_CONFIG""";
                // Only an exact "Y" enables auto receipt; "y" returns false.
                return conn.ExecuteScalar<string>(q).Equals("Y");
            }

            public void FillUserFields(BusinessItem value, CylaLia.Connection.WMSConnection connection)
            {
                // DocEntry and LineId fall back to 0 when the item does not have them.
                var docEntry = value.GetValue<int>("DocEntry", 0);
                var lineId = value.GetValue<int>("LineId", 0);
                var udfContainterResult = UDFLoading.Manager.GetUDFBaseDocLine(connection, CylaLia.Base.UDF.UDFConfigReader.ConfigTransactionType.PF_Content, docEntry, lineId);
                // The fields are appended, so calling this again on the same item adds them a
                // second time.
                value.UserFields.AddRange(udfContainterResult.Header);
            }
        }
    }
}
