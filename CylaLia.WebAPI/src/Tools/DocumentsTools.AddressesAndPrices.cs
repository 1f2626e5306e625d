/*
 * Fills a document's address extension and line prices from outside data, and reads a batch number
 * from configuration tables through a WMSConnection. The two address methods copy header values
 * from a BusinessItem into ship-to and bill-to fields. The two price helpers walk the document
 * lines in the same way: first to detect any zero-total line, then to fill zero prices by the
 * chosen PriceType. The batch lookup stands alone and needs no document.
 */
using CylaLia.BaseLayer.DI;
using CylaLia.Connection;
using CylaLia.WebAPI.Model.BusinessItem;
using CylaLia.WebAPI.Model.BusinessItem.Base;
using CylaLia.WMS.API.Tools;

namespace CylaLia.WebAPI.Tools
{
    internal partial class DocumentsTools: IPickAndPackDocumentsTools
    {
        /// <summary>
        /// Reads header keys ending in "S" into the ShipTo fields, one key per field.
        /// </summary>
        public static void SetAddressExtensionShipTo(Documents doc, BusinessItem value)
        {
            doc.AddressExtension.ShipToStreet = value.Header["StreetS"];
            doc.AddressExtension.ShipToBlock = value.Header["BlockS"];
            doc.AddressExtension.ShipToBuilding = value.Header["BuildingS"];
            doc.AddressExtension.ShipToAddress2 = value.Header["Address2S"];
            doc.AddressExtension.ShipToAddress3 = value.Header["Address3S"];
            doc.AddressExtension.ShipToCity = value.Header["CityS"];
            doc.AddressExtension.ShipToZipCode = value.Header["ZipCodeS"];
            doc.AddressExtension.ShipToCounty = value.Header["CountyS"];
            doc.AddressExtension.ShipToState = value.Header["StateS"];
            doc.AddressExtension.ShipToCountry = value.Header["CountryS"];
            doc.AddressExtension.ShipToStreetNo = value.Header["StreetNoS"];
            doc.AddressExtension.ShipToGlobalLocationNumber = value.Header["GlbLocNumS"];           
        }
        /// <summary>
        /// Uses the keys ending in "B", and they land in the BillTo fields.
        /// </summary>
        public static void SetAddressExtensionPayTo(Documents doc, BusinessItem value)
        {
            doc.AddressExtension.BillToStreet = value.Header["StreetB"];
            doc.AddressExtension.BillToBlock = value.Header["BlockB"];
            doc.AddressExtension.BillToBuilding = value.Header["BuildingB"];
            doc.AddressExtension.BillToAddress2 = value.Header["Address2B"];
            doc.AddressExtension.BillToAddress3 = value.Header["Address3B"];
            doc.AddressExtension.BillToCity = value.Header["CityB"];
            doc.AddressExtension.BillToZipCode = value.Header["ZipCodeB"];
            doc.AddressExtension.BillToCounty = value.Header["CountyB"];
            doc.AddressExtension.BillToState = value.Header["StateB"];
            doc.AddressExtension.BillToCountry = value.Header["CountryB"];
            doc.AddressExtension.BillToStreetNo = value.Header["StreetNoB"];
            doc.AddressExtension.BillToGlobalLocationNumber = value.Header["GlbLocNumB"];          
        }

        /// <summary>
        /// Returns true as soon as one line that has an item code has a LineTotal of exactly 0, and
        /// false if no line does.
        /// </summary>
        public static bool CheckAnyDocumentItemPriceIsZero(Documents doc)
        {
            var result = false;
            // The using block disposes the Lines object when the loop ends.
            using (var docLines = doc.Lines)
            {
                var lines = docLines.Count;
                for (var iLine = 0; iLine < lines; iLine++)
                {
                    docLines.SetCurrentLine(iLine);
                    // Lines without an item code are skipped, so they never count as zero-priced.
                    if (string.IsNullOrEmpty(docLines.ItemCode)) continue;
                    var unitPrice = docLines.UnitPrice;
                    var stockPrice = docLines.StockInmPrice;
                    var grossBase = docLines.GrossBase;
                    var grossBuyPrice = docLines.GrossBuyPrice;
                    var price = docLines.Price;
                    var lineTotal = docLines.LineTotal;
                    // Only LineTotal decides the result; none of the other prices read above are
                    // checked.
                    if (lineTotal == 0)
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Changes only lines that have an item code and a Price of 0; lines with any other price
        /// stay as they are.
        /// </summary>
        public static void SetPriceForDocumentItemPriceIsZero(WMSConnection conn, Documents doc, PriceType priceType)
        {
            using (var docLines = doc.Lines)
            {
                var lines = docLines.Count;
                for (var iLine = 0; iLine < lines; iLine++)
                {
                    docLines.SetCurrentLine(iLine);
                    if (string.IsNullOrEmpty(docLines.ItemCode)) continue;
                    // The switch has no default, so any price type other than the two listed
                    // leaves the line at 0.
                    if (docLines.Price == 0)
                        switch (priceType)
                        {
                            case PriceType.LastPurchasePrice:
                                // Single quotes in the item code are doubled, so O'Brien becomes
                                // 'O''Brien' inside the SQL literal.
                                var query = $"SELECT T0.\"LastPurPrc\" FROM \"OITM\" T0 WHERE T0.\"ItemCode\" = '{docLines.ItemCode.Replace("'", "''")}'";
                                var price = conn.ExecuteScalar<double>(query);
                                docLines.Price = price;
                                break;
                            case PriceType.KeepZero:
                                break;

                        }
                }
            }
        }
        /// <summary>
        /// Returns a batch number only when the config flag reads "Y" in any letter case and the
        /// row's U_DistNumber is not empty; in every other case it returns "".
        /// </summary>
        public static string GetMORBatchAtProductionStart(WMSConnection conn, int morDocEntry)
        {
            var query = "SELECT \"U_BatchCreate\" FROM \"@CT_PF_CONFIG\"";
            var batchCreate = conn.ExecuteScalar<string>(query);
            if ("Y".Equals(batchCreate, System.StringComparison.InvariantCultureIgnoreCase))
            {
                // morDocEntry is an int, so it goes into the query as a plain number without
                // quotes.
                query = $"SELECT \"U_DistNumber\" FROM \"@CT_PF_OMOR\" WHERE \"DocEntry\" = {morDocEntry}";
                var batchNumer = conn.ExecuteScalar<string>(query);
                if (!string.IsNullOrEmpty(batchNumer))
                {
                    return batchNumer;
                }
            }
            return "";
        }
    }
}
