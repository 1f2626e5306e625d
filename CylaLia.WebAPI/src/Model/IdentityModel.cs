namespace CylaLia.WebAPI.Model
{
    /// Who logs in from which terminal to which company, as decoded from the login header.
    public class IdentityModel
    {
        public string HardwareKey { get; set; }
        public string TerminalName { get; set; }
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserNameWMS { get; set; }
        public string PasswordWMS { get; set; }
        public string BarCode { get; set; }
        public string UserNameSAP { get; set; }
        public string PasswordSAP { get; set; }
        public string ErrorMessage { get; set; }
    }
}
