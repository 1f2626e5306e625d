namespace CylaLia.WebAPI.Controllers.Request
{
    /// The body of api ChangeStatus: the container or licence plate (its SSCC or code) and its new status.
    public class SUStatusChange
    {
        public string SSCC { get; set; }
        public string Status { get; set; }
    }
}
