/*
 * Turns request query strings, database lookups and scanned codes into the property bags that Web
 * API controllers send back. Warehouse settings are read from query-string keys and written into a
 * defaults dictionary that the caller passes in and reads afterwards. The inventory-transfer path
 * first validates a scanned code through the custom query manager. It then builds a line of fixed
 * properties and inserts it into the first child of the incoming item, and validation, location,
 * extra-field and quantity helpers run on that same line in a set order. The remaining helpers map
 * codes to translated labels, choose location fields to translate, and copy a storage unit's
 * location onto its nested plates.
 */
using CylaLia.Base.SU;
using CylaLia.Base.CustomQuery;
using CylaLia.Base.ServiceLayer;
using CylaLia.Base.CheckPointValidation;
using System;
using System.Collections.Generic;
using System.Linq;
using CylaLia.Base;
using CylaLia.Base.Extensions;
using CylaLia.Base.Managers;
using CylaLia.Base.Tools;
using CylaLia.Connection;
using CylaLia.Tools.CustomQuery.Configuration;
using CylaLia.Tools.Translations;

using CylaLia.WebAPI.Model.BusinessItem;

using CylaLia.WebAPI.Tools.Extensions;
using CylaLia.WMS.API.Queries.Items;
using System.Net.Http;
using CylaLia.Base.CustomConfig;
using CylaLia.Base.Extensions.Warehouse;
using CylaLia.WebAPI.Model.Helper;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.Base.Session;
using System.Net.Http.Headers;
using System.Web.Http;

namespace CylaLia.WebAPI.Tools
{
    public partial class ControllerTools
    {
        /// <summary>
        /// Matches the keys DefaultWhs, DefaultWhsDestination, ShowDestinationWarehouses and
        /// ShowWarehouses without regard to case, and leaves defaultBValues untouched for any key
        /// that is absent. Returns the source warehouse, which is empty when DefaultWhs is missing,
        /// and the show-warehouses flag, which defaults to true.
        /// </summary>
        public static Tuple<string, bool> CheckClientWhsSettings(WMSConnection connection, string id, Dictionary<string, object> defaultBValues,  IEnumerable<KeyValuePair<string, string>> query)
        {
            string warehouse = "";
            string toWarehouse = "";
            // The Count check guards FirstOrDefault, because KeyValuePair is a struct and a miss
            // would yield a pair with null Key and Value rather than null. With duplicate keys the
            // first match wins.
            if (query.Count(kvp => kvp.Key.Equals("DefaultWhs", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                KeyValuePair<string, string> whsPair =
                    query.FirstOrDefault(
                        kvp => kvp.Key.Equals("DefaultWhs", StringComparison.InvariantCultureIgnoreCase));

                warehouse = whsPair.Value;
                defaultBValues["WhsCode"] = whsPair.Value;

                // Single quotes are doubled before the code is formatted into SQL, so A'1 becomes
                // A''1, and a null warehouse becomes empty.
                var escapedWarehouse = (warehouse ?? string.Empty).Replace("'", "''");
                var whsNameText = connection.ExecuteScalar<string>(string.Format(@"SELECT ""WhsName"" FROM ""OWHS"" WHERE ""WhsCode"" = N'{0}'", escapedWarehouse));
                // The display text is "code: name", so code 01 named Main gives "01: Main". If the
                // lookup yields null, string.Format leaves the name part empty.
                defaultBValues["WhsDisplay"] = string.Format("{0}: {1}", warehouse, whsNameText);

                // HasRequests is set only when id is inventorytransfer. It is true when any OWTQ
                // row has DocStatus O and a Filler equal to the source warehouse.
                if (id.Equals("inventorytransfer", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    bool hasReqursts = connection.ExecuteScalar<int>(string.Format(@"SELECT COUNT(*) FROM ""OWTQ"" WHERE ""DocStatus"" = 'O' AND ""Filler"" = N'{0}'", escapedWarehouse)) > 0;
                    defaultBValues["HasRequests"] = hasReqursts;
                }
            }

            if (query.Count(kvp => kvp.Key.Equals("DefaultWhsDestination", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                // forDest stays false unless the ShowDestinationWarehouses key is present.
                bool forDest = false;
                toWarehouse =
                    query.FirstOrDefault(
                        kvp => kvp.Key.Equals("DefaultWhsDestination", StringComparison.InvariantCultureIgnoreCase))
                        .Value;

                defaultBValues["ToWhsCode"] = toWarehouse;
                // ShowToBinSelection is only ever set to true here, so a destination without bins
                // leaves any earlier value in place.
                if (connection.BinEnabled(toWarehouse))
                {
                    defaultBValues["ShowToBinSelection"] = true;
                }


                if (query.Count(kvp => kvp.Key.Equals("ShowDestinationWarehouses", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    var item = query.FirstOrDefault(kvp => kvp.Key.Equals("ShowDestinationWarehouses", StringComparison.InvariantCultureIgnoreCase));
                    // A value that does not parse, including null or empty, counts as true. For
                    // example, "yes" gives true while "false" gives false.
                    if (!bool.TryParse(item.Value, out forDest))
                        forDest = true;

                    // The key is stored with the casing the client sent, unlike the other entries,
                    // which use fixed names.
                    defaultBValues[item.Key] = forDest;
                }

            }                

            bool showWarehouses = true;
            if (query.Count(kvp => kvp.Key.Equals("ShowWarehouses", StringComparison.InvariantCultureIgnoreCase)) > 0)
            {
                // On a failed parse TryParse sets showWarehouses to false. An unparsable value
                // therefore gives false here, the opposite of the ShowDestinationWarehouses rule.
                bool.TryParse(query.FirstOrDefault(kvp => kvp.Key.Equals("ShowWarehouses", StringComparison.InvariantCultureIgnoreCase)).Value, out showWarehouses);

                defaultBValues["ShowWarehouses"] = showWarehouses;

            }

            return new Tuple<string, bool>(warehouse, showWarehouses);
        }

        #region InventoryTransfer

        public partial class InventoryTransfer
        {
            /// <summary>
            /// Created on first access to Manager and reused by every later caller.
            /// </summary>
            private static InventoryTransfer _manager;

            public static InventoryTransfer Manager
            {
                get
                {
                    if (_manager == null)
                        _manager = new InventoryTransfer();

                    return _manager;
                }
            }

            #region Add New Item To SU

            /// <summary>
            /// Returns the same value object with a new line container at index 0 of
            /// value.Childs[0]. It throws translated exceptions in these cases: an empty code, a
            /// catch weight item when EnableArea is set, a serialized item while serialization is
            /// off, no service layer connection or areas enabled, and a failed scanner validation.
            /// </summary>
            public BusinessItem AddNewItem(HttpRequestMessage request, BusinessItem value, string itemCode, string whsCode, WMSConnection conn, WMSSession session = null, string uom = null)
            {
                Translator translator = conn.Translator();

                CylaLia.Tools.Documents.TransactionWMS transactionWMS = value.GetTransactionWMS();

                if (String.IsNullOrEmpty(itemCode)) throw new Exception(translator.Translate("Invalid Item Code"));

                // whsCode falls back to the header WhsCode of value and then to an empty string,
                // so the steps below never see null.
                if (string.IsNullOrEmpty(whsCode) && value.Header.Count(p => p.Name.Equals("WhsCode", StringComparison.InvariantCultureIgnoreCase)) > 0)
                {
                    whsCode = value["WhsCode"];
                }
                if (whsCode == null) whsCode = "";

                var isCW = conn.IsCatchWeightItem(itemCode);
                bool manageArea = value["EnableArea"];

                if (isCW && manageArea)
                    throw new Exception(conn.Translator().Translate("Adding Catch Weight item to SU is forbidden - (" + itemCode + ")"));

                if (conn.IsSerializationInstalled && conn.IsSerializedItem(itemCode))
                {
                    if (!CustomConfigurationManager.GetReader(conn).ReadBoolValue("SerializationEnabled"))
                        throw new Exception(conn.Translator().Translate("Serialization is disabled"));
                    if (!ServiceLayerConnection.IsServiceLayerConnected(conn, session))
                        throw new Exception(conn.Translator().Translate("Cannot connect to CylaLia AppEngine"));

                    if (manageArea)
                        throw new Exception(conn.Translator().Translate("Cannot add serialized item"));
                }

                BusinessItem su = new BusinessItem();
                su.Header["WhsCode"] = whsCode;

                // When PF is installed the scanned value is resolved as items and batches;
                // otherwise it is resolved as SU inventory items.
                QueryTypeEnum queryType = conn.IsPFInstalled ? QueryTypeEnum.ItemAndBatches : QueryTypeEnum.SUInventoryItems;

                // Validation runs against a temporary su item whose header carries only the
                // warehouse.
                if (!CustomQueryManager.Manager.ValidScannerValue(itemCode, conn, request,CylaLia.Tools.Documents.TransactionWMS.SUTransfer, queryType, value, su, null, value.UserFields, true))
                {
                    throw new Exception(translator.Translate("Incorrect Item Code"));
                }
                value.Header["ItemCode"] = ""; // Set Empty to avoid qna set it to the wrong childs

                // Ensures a first child exists, so the new line always lands in Childs[0].
                if (value.Childs.Count == 0) value.Childs.Add(new SubBusinessItem());

                SubBusinessItem child = value.Childs[0];

                // From here on, the code returned by GetItemCode replaces the scanned value for
                // every lookup and for the stored line.
                itemCode = conn.GetItemCode(itemCode);
                String uomToUse = uom;
                SimpleBusinessItem itemdetails = conn.GetItemDetails(itemCode);

                // A passed uom is kept only if a unit entry is found for it, and -1 clears it.
                // Because this is an else-if chain, a rejected uom does not fall back to the
                // item's default units; only the catch-weight rule below can still fill it.
                if (!String.IsNullOrEmpty(uomToUse))
                {
                    var uomEntry = ItemsQueries.GetUomEntryFromUomCode(conn.Token, conn.IsHana, uomToUse);
                    if (uomEntry == -1) uomToUse = string.Empty;
                }
                else if (String.IsNullOrEmpty(uomToUse) && itemdetails != null)
                {
                    // Takes RealSalesUoM when StockTransferUseSalesUoM is on, and falls back to
                    // UoM when that is empty.
                    var useDefaultSalesUomConfig = CustomConfigurationManager.GetReader(conn).ReadBoolValue("StockTransferUseSalesUoM");
                    if (useDefaultSalesUomConfig)
                        uomToUse = itemdetails.Header["RealSalesUoM"];
                    else
                        uomToUse = itemdetails.Header["UoM"];

                    if (string.IsNullOrEmpty(uomToUse))
                        uomToUse = itemdetails.Header["UoM"];
                }

                // As a last resort, a catch weight item with no unit yet takes its inventory unit.
                if (String.IsNullOrEmpty(uomToUse) && conn.IsCatchWeightItem(itemCode))
                    uomToUse = itemdetails.Header["InvntryUom"];

                // An empty resolved code throws Invalid Item Code. If itemdetails is null, no line
                // is added and value comes back with only the ItemCode header cleared.
                if (!String.IsNullOrEmpty(itemCode))
                {


                    if (itemdetails != null)
                    {
                        BusinessProperties bp = new BusinessProperties();
                        // The line starts completed, with every quantity zero and an empty
                        // destination warehouse and bin. SetQuantityProperty runs on this same bag
                        // at the end.
                        bp.Add(new BusinessProperty() { Name = "Completed", Value = "1" });
                        bp.Add(new BusinessProperty() { Name = "ItemCode", Value = itemCode});
                        bp.Add(new BusinessProperty() { Name = "ItemName", Value = itemdetails.Header["ItemName"]});
                        bp.Add(new BusinessProperty() { Name = "Quantity", Value = 0});
                        bp.Add(new BusinessProperty() { Name = "QuantityBaseUnits", Value = 0 });
                        bp.Add(new BusinessProperty() { Name = "OpenQuantity", Value = 0 });
                        bp.Add(new BusinessProperty() { Name = "OpenQuantityBaseUnits", Value = 0});
                        bp.Add(new BusinessProperty() { Name = "Ordered", Value = 0 });
                        bp.Add(new BusinessProperty() { Name = "WhsCode", Value = whsCode });
                        bp.Add(new BusinessProperty() { Name = "ToWhsCode", Value = "" });
                        bp.Add(new BusinessProperty() { Name = "UoM", Value = uomToUse });
                        bp.Add(new BusinessProperty() { Name = "ToBinCode", Value = "" });

                        // numPerMsr is the base quantity for the chosen unit. It is forced to 1
                        // when that unit matches the item's inventory unit by EqualsICIC.
                        double numPerMsr = ItemsQueries.GetItemBaseQtyForUom(conn.Token, conn.IsHana, itemCode, uomToUse);

                        var invUoM = conn.GetInventoryUoM(itemCode);
                        if (!string.IsNullOrEmpty(invUoM) && !string.IsNullOrEmpty(uomToUse) && invUoM.EqualsICIC(uomToUse))
                            numPerMsr = 1.0;

                        bp.Add(new BusinessProperty() { Name = "NumPerMsr", Value = numPerMsr });
                        bp.Add(new BusinessProperty() { Name = "CardCode", Value = "" });

                        int wmsLineNum = 0;
                        if (child.Properties.Count > 0)
                        {
                            wmsLineNum = child.Properties.Max(p => p.GetValue<int>("WMSLineNum"));
                            ++wmsLineNum;
                        }

                        bp.Add(new BusinessProperty() { Name = "WMSLineNum", Value = wmsLineNum });
                        bp.Add(new BusinessProperty() { Name = "ManageType", Value = itemdetails.Header["ManageType"] });
                        // A line added this way gets -1 for both BaseDocEntry and BaseDocLineNum.
                        bp.Add(new BusinessProperty
                        {
                            Name = "BaseDocEntry",
                            Value = -1
                        });
                        bp.Add(new BusinessProperty
                        {
                            Name = "BaseDocLineNum",
                            Value = -1
                        });

                        SubBusinessItemContainer container = new SubBusinessItemContainer
                        {
                            Properties = bp
                        };

                        // Inserting at index 0 puts the newest line first, so list position and
                        // WMSLineNum run in opposite directions: the first container carries the
                        // highest number.
                        child.Properties.Insert(0, container);

                        // Every step from here works on the inserted container, in this order:
                        // QnaLine checkpoint validation, first location, extra fields, then
                        // quantity.
                        CheckPointValidationManager.Manager.ExecuteValidation(conn,request, CylaLia.Tools.Documents.TransactionWMS.SUTransfer, CylaLia.Tools.CheckPointValidation.Configuration.CheckPointTypeEnum.QnaLine, value, value, container, null);

                        BusinessItemTools.AddFirstLocationProperty(transactionWMS, container, conn, itemCode, whsCode, conn.BinEnabled(whsCode), "", null, null);
                        
                        ExtraFieldConfigReader.LoadExtraFieldsValueToLine(CylaLia.Tools.Documents.TransactionWMS.SUTransfer, value, container, conn, null, null, "", "");

                        SUTools tools = new SUTools();
                        // existingSU is looked up from value.LicensePlates and passed to HelperQty
                        // together with the line number and the chosen unit.
                        var existingSU = tools.GetLicensePlateFromShortValue(conn, value.LicensePlates, true);
                        HelperQty hqty = new HelperQty(value, bp, conn, itemCode, wmsLineNum, existingSU, -1, false, uomToUse);
                        hqty.SetQuantityProperty();

                    }



                }
                else
                    throw new Exception(translator.Translate("Invalid Item Code"));

                return value;
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Returns each of Field1 to Field6 whose text equals fieldToTranslate in every location,
        /// using an exact, case-sensitive comparison. For example, if all three locations have
        /// Field2 equal to the given text, Field2 is returned. An empty location list gives an
        /// empty result.
        /// </summary>
        public static IEnumerable<string> ListFieldsNameToTranslate(List<SimpleBusinessItem> listLocation,
            string fieldToTranslate)
        {
            var emptyFields = new List<string>();
            IEnumerable<string> fieldsToTranslate = new List<string> {"Field1", "Field2", "Field3", "Field4", "Field5", "Field6"};
            // The count is taken once, so a field qualifies only when its match count equals the
            // full number of locations.
            var countLocations = listLocation.Count;
            if (countLocations == 0) return emptyFields;

            foreach (var field in fieldsToTranslate)
            {
                var matchingValuesCount = 0;
                listLocation.ForEach(item =>
                {
                    if (item[field].ToString().Equals(fieldToTranslate))
                        matchingValuesCount++;
                });

                if (matchingValuesCount == countLocations) emptyFields.Add(field);
            }


            return emptyFields;
        }

        /// <summary>
        /// Codes are compared case-sensitively, and an unknown code gives an empty string.
        /// </summary>
        public static string TranslateStatusPickList(string status, CylaLia.Tools.Translations.Translator translator)
        {
            switch (status)
            {
                case "R": //Released
                    return translator.Translate("Released");
                case "Y": //Picked
                    return translator.Translate("Picked");
                case "P": //Partially Picked
                    return translator.Translate("Partially Picked");
               case "D": //Partially Delivered
                    return translator.Translate("Partially Delivered");

            }

            return "";
        }

        /// <summary>
        /// Maps the listed object type numbers to translated document names; any other number gives
        /// an empty string.
        /// </summary>
        public static string TranslateBaseDocumentPickList(int baseObject, CylaLia.Tools.Translations.Translator translator)
        {
            switch (baseObject)
            {
                case 13:
                    return translator.Translate("Invoices");
                case 17:
                    return translator.Translate("Sales Order");
                case 1250000001:
                    return translator.Translate("Transfer Request");
                case 202:
                    return translator.Translate("SAP Production Order");
            }

            return "";
        }

        /// <summary>
        /// Reads WhsCode, BinCode and BinAbs from su before iterating, so every plate the iterator
        /// passes to the callback receives the same three values.
        /// </summary>
        public static void UpdateReqursivlyLocation(LicensePlate su)
        {
            var whsCode = su["WhsCode"];
            var binCode = su["BinCode"];
            var binAbs = su["BinAbs"];

            // su is wrapped in a temporary BusinessItem because the shared iterator walks the
            // LicensePlates of an item rather than a single plate.
            var suWrapper = new BusinessItem();
            suWrapper.LicensePlates.Add(su);
            List<LicensePlate> lpIterativeList = null;

            lpIterativeList = DocumentsTools.IterateActionOverItemsLicencePlates(suWrapper, lpIterativeList,
                stu =>
                {
                    stu["WhsCode"] = whsCode;
                    stu["BinCode"] = binCode;
                    stu["BinAbs"] = binAbs;
                    return false;
                });

        }



    }

}
