namespace CylaLia.WebAPI.Model
{
    /// A box packed into a storage unit (master-data UDO CT_WMS_OPBX: each property but Code and Name is column U_<name>).
    public class BoxesModel
    {
        public string UdoCode => "CT_WMS_OPBX";
        public string Code { get; set; }
        public string Name { get; set; }
        public string SUCode { get; set; }
        public int SULineId { get; set; }
        public string ItemCode { get; set; }
        public string BoxCode { get; set; }
        public string LastBox { get; set; }
    }
}
