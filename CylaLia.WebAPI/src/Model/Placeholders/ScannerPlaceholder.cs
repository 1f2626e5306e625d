using System.Collections.Generic;
using BI = CylaLia.WebAPI.Model.BusinessItem;
using Newtonsoft.Json;

namespace CylaLia.WebAPI.Model.Placeholders
{
    /// A scan as the clients send it: the scanned data with the current BusinessItem and, when the client sends one, the placeholder.
    public class ScannerPlaceholder
    {
        public ScannerData ScannerData { get; set; } = new ScannerData();
        public BI.BusinessItem BusinessItem { get; set; } = new BI.BusinessItem();
        public BusinessItemPlaceholder PlaceHolder { get; set; }

        [JsonIgnore]
        public List<BI.BusinessItem> BusinessItems => PlaceHolder?.BusinessItems;
        [JsonIgnore]
        public List<BI.SubBusinessItem> Childs => BusinessItem?.Childs;
        [JsonIgnore]
        public List<BI.LicensePlate> LicensePlates => BusinessItem?.LicensePlates;

        public dynamic this[string name]
        {
            get => BusinessItem?[name];
            set => BusinessItem[name] = value;
        }
    }
}
