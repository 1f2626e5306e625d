using CylaLia.Connection;

namespace CylaLia.Base
{
    /// One check of a store API step; Validate answers ObjectId 0 when it passes, else the error's number and message key.
    public abstract class Validator
    {
        protected Validator(string licenseInfo, WMSConnection connection, AdvancedSettings settings)
        {
            LicenseInfo = licenseInfo;
            Connection = connection;
            Settings = settings;
        }

        public string LicenseInfo { get; }
        public WMSConnection Connection { get; }
        public AdvancedSettings Settings { get; }

        public abstract ResponseData Validate();

        protected static ResponseData Passed() => new ResponseData { ObjectId = 0 };

        protected static ResponseData Failed(int objectId, string messageKey) =>
            new ResponseData { ObjectId = objectId, ErrorCode = objectId, ErrorMessages = new ErrorMessages { ErrorMessageText = messageKey } };
    }
}
