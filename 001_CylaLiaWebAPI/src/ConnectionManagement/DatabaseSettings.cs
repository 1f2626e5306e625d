namespace CylaLia.WebAPI.ConnectionManagement
{
    /// The company database the service reads directly: its connection string and owner (schema).
    public class DatabaseSettings
    {
        public string DBServerConnectionString { get; set; }
        public string DatabaseOwner { get; set; }
    }
}
