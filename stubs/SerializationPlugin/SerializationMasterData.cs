// Stand-in for the serialization add-on's data contract (AppEngine serialization plug-in, not to be had): one serial number of its
// master data, as its Service Layer resource gives it (Code = the serial number; SSCC, item, batch and place it is in).
namespace CylaLia.AppEngine.SerializationPlugin.Models.Models.SerializationMasterData
{
    public class SerializationMasterData
    {
        public string Code { get; set; }
        public string U_SSCC { get; set; }
        public string U_ItemCode { get; set; }
        public string U_DistNumber { get; set; }
        public string U_WhsCode { get; set; }
        public string U_BinCode { get; set; }
        public string U_LStatus { get; set; }
    }
}
