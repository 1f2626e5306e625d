// Stand-in for the ERP's DI API (SAPbobsCOM), backed by PostgreSQL: the ship-to and bill-to address of a document (table ***12).
namespace SAPbobsCOM
{
    public class AddressExtension : RowData
    {
        public string ShipToStreet { get => G<string>("StreetS"); set => S(value, "StreetS"); }
        public string ShipToStreetNo { get => G<string>("StreetNoS"); set => S(value, "StreetNoS"); }
        public string ShipToBlock { get => G<string>("BlockS"); set => S(value, "BlockS"); }
        public string ShipToBuilding { get => G<string>("BuildingS"); set => S(value, "BuildingS"); }
        public string ShipToAddress2 { get => G<string>("Address2S"); set => S(value, "Address2S"); }
        public string ShipToAddress3 { get => G<string>("Address3S"); set => S(value, "Address3S"); }
        public string ShipToCity { get => G<string>("CityS"); set => S(value, "CityS"); }
        public string ShipToZipCode { get => G<string>("ZipCodeS"); set => S(value, "ZipCodeS"); }
        public string ShipToCounty { get => G<string>("CountyS"); set => S(value, "CountyS"); }
        public string ShipToState { get => G<string>("StateS"); set => S(value, "StateS"); }
        public string ShipToCountry { get => G<string>("CountryS"); set => S(value, "CountryS"); }
        public string ShipToGlobalLocationNumber { get => G<string>("GlbLocNumS"); set => S(value, "GlbLocNumS"); }
        public string BillToStreet { get => G<string>("StreetB"); set => S(value, "StreetB"); }
        public string BillToStreetNo { get => G<string>("StreetNoB"); set => S(value, "StreetNoB"); }
        public string BillToBlock { get => G<string>("BlockB"); set => S(value, "BlockB"); }
        public string BillToBuilding { get => G<string>("BuildingB"); set => S(value, "BuildingB"); }
        public string BillToAddress2 { get => G<string>("Address2B"); set => S(value, "Address2B"); }
        public string BillToAddress3 { get => G<string>("Address3B"); set => S(value, "Address3B"); }
        public string BillToCity { get => G<string>("CityB"); set => S(value, "CityB"); }
        public string BillToZipCode { get => G<string>("ZipCodeB"); set => S(value, "ZipCodeB"); }
        public string BillToCounty { get => G<string>("CountyB"); set => S(value, "CountyB"); }
        public string BillToState { get => G<string>("StateB"); set => S(value, "StateB"); }
        public string BillToCountry { get => G<string>("CountryB"); set => S(value, "CountryB"); }
        public string BillToGlobalLocationNumber { get => G<string>("GlbLocNumB"); set => S(value, "GlbLocNumB"); }
    }
}
