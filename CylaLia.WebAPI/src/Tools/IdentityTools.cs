/*
 * Authenticates handheld scanner clients and prepares a barcode decoder for each client session.
 * GetIdentityModel decodes a Base64 credential string from the Authorization header and splits it
 * into seven apostrophe-separated fields. It then checks the terminal licence and the user's
 * access to the requested company database, and finally asks the licence server for matching SAP
 * credentials; any failure is written into ErrorMessage rather than thrown. RegisterBarCodeScanner
 * finds the session manager for a server/database pair, creates a session for an unknown client
 * token, and stores in it a decoder built from custom configuration flags and the request's
 * scanner framing values. Both are reached through the lazily created Manager instance.
 */
using CylaLia.ConfigurationWMS;
using CylaLia.Connection;
using CylaLia.WebAPI.Model;
using System;
using System.Net.Http;

namespace CylaLia.WebAPI.Tools
{
    public class IdentityTools
    {
        #region BarCode Register

        /// <summary>
        /// Backing instance for Manager; it stays null until the first read of Manager creates it.
        /// </summary>
        private static IdentityTools _manager { get; set; }
        public static IdentityTools Manager
        {
            get
            {
                if (_manager == null) _manager = new IdentityTools();
                return _manager;
            }
        }

        /// <summary>
        /// Both branches do the same work and differ only in whether the session is new or reused.
        /// The decoder is rebuilt on every call, so registering the same token again replaces the
        /// stored BarcodeDecoder with one built from the current configuration and request headers.
        /// </summary>
        public void RegisterBarCodeScanner(HttpRequestMessage request, WMSConnection conn, string clientToken)
        {
            // Session managers are looked up in the IoC container under a key built from the
            // connection. For example, server SRV1 and database DB1 give SessionManager_SRV1_DB1,
            // so each company database keeps its own sessions.
            var sessionManager = OpenNETCF.IoC.RootWorkItem.Items.Get<CylaLia.Base.Session.SessionManager>(string.Concat("SessionManager_", conn.ServerName, "_", conn.DatabaseName));
            // An unknown token gets a fresh session; a known one keeps its session and only has
            // its decoder replaced.
            if (sessionManager.Get(clientToken) == null)
            {
                var session = sessionManager.CreateSession(clientToken);

                bool barcodeSettings = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("CommonGS1ScannnerStartTrimZeroWhenUsePrefixGTIN");
                bool BarcodeSettings_atrNumber = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("CommonPartNumberWhenScanItem");
                bool decoderConnectBatchNumberAndExpireDate = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate");
                string decoderConnectBatchNumberAndExpireDateSeparator = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadValue("ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator");

                // The four configuration values are copied into the factory's shared Settings
                // before CreateDecoder is called, so they are already in place when the decoder is
                // built.
                Barcode.Decoder.BarcodeFactory.Settings["CommonGS1ScannnerStartTrimZeroWhenUsePrefixGTIN"] = barcodeSettings;
                Barcode.Decoder.BarcodeFactory.Settings["CommonPartNumberWhenScanItem"] = BarcodeSettings_atrNumber;
                Barcode.Decoder.BarcodeFactory.Settings["ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate"] = decoderConnectBatchNumberAndExpireDate;
                Barcode.Decoder.BarcodeFactory.Settings["ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator"] = decoderConnectBatchNumberAndExpireDateSeparator;

                var decoder = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.DecoderType;

                // Prefix, suffix and group separator are read from the incoming request, so each
                // client describes how its own scanner frames a code.
                var prefixNumber = CylaLia.Base.Tools.Http.RequestTools.GetScannerPrefix(request);
                var sufixNumber = CylaLia.Base.Tools.Http.RequestTools.GetScannerSufix(request);
                var groupSeparator = CylaLia.Base.Tools.Http.RequestTools.GetScannerGroupSeparator(request);

                var barcodeDecoder = Barcode.Decoder.BarcodeFactory.CreateDecoder(decoder, prefixNumber, sufixNumber, groupSeparator);
                // A null decoder is not stored, which leaves the new session without a
                // BarcodeDecoder entry.
                if (barcodeDecoder != null) session.Set("BarcodeDecoder", barcodeDecoder);
            }
            else
            {
                bool barcodeSettings = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("CommonGS1ScannnerStartTrimZeroWhenUsePrefixGTIN");
                bool BarcodeSettings_atrNumber = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("CommonPartNumberWhenScanItem");
                bool decoderConnectBatchNumberAndExpireDate = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadBoolValue("ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate");
                string decoderConnectBatchNumberAndExpireDateSeparator = CylaLia.Base.CustomConfig.CustomConfigurationManager.GetReader(conn).ReadValue("ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator");

                Barcode.Decoder.BarcodeFactory.Settings["CommonGS1ScannnerStartTrimZeroWhenUsePrefixGTIN"] = barcodeSettings;
                Barcode.Decoder.BarcodeFactory.Settings["CommonPartNumberWhenScanItem"] = BarcodeSettings_atrNumber;
                Barcode.Decoder.BarcodeFactory.Settings["ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDate"] = decoderConnectBatchNumberAndExpireDate;
                Barcode.Decoder.BarcodeFactory.Settings["ScanningGeneralGS1DecoderConnectBatchNumberAndExpireDateSeparator"] = decoderConnectBatchNumberAndExpireDateSeparator;

                var decoder = CylaLia.ConfigurationWMS.WMSConfiguration.Manager.DecoderType;

                var prefixNumber = CylaLia.Base.Tools.Http.RequestTools.GetScannerPrefix(request);
                var sufixNumber = CylaLia.Base.Tools.Http.RequestTools.GetScannerSufix(request);
                var groupSeparator = CylaLia.Base.Tools.Http.RequestTools.GetScannerGroupSeparator(request);

                var barcodeDecoder = Barcode.Decoder.BarcodeFactory.CreateDecoder(decoder, prefixNumber, sufixNumber, groupSeparator);
                // If the factory returns null here, any decoder stored by an earlier registration
                // stays in the session.
                if (barcodeDecoder != null) sessionManager.Get(clientToken).Set("BarcodeDecoder", barcodeDecoder);
            }
        }

        #endregion BarCode Register

        #region Identity 

        /// <summary>
        /// Never returns null. When a check fails, the returned model carries an ErrorMessage, and
        /// only the fields filled before that point are set.
        /// </summary>
        public IdentityModel GetIdentityModel(HttpRequestMessage usercred)
        {
            string credentialString = "";
            IdentityModel identityModel = new IdentityModel();

            // Uses the scheme parameter when the typed Authorization header is present, and
            // otherwise falls back to the raw header value. Convert.FromBase64String throws
            // FormatException on text that is not valid Base64.
            if (usercred.Headers.Authorization != null && usercred.Headers.Authorization.Parameter != null)
                credentialString = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(usercred.Headers.Authorization.Parameter)); // Authorization header
            else
                credentialString = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(CylaLia.Base.Extensions.Http.HttpRequestMessageExtensions.GetHeader(usercred, "Authorization"))); // Headers["Authorization"] header

            // Fields are separated by apostrophes, so no field may contain one. Example:
            // hw'T1'SRV'DB'anna'pw' splits into seven parts, the last of which is an empty
            // BarCode.
            var credentials = credentialString.Split('\'');

            // Fewer than seven parts is rejected with the generic login message; parts beyond the
            // seventh are ignored.
            if (credentials.Length < 7)
            {
                identityModel.ErrorMessage = "Unrecognized user or invalid user/password.";
                return identityModel;
            }

            identityModel.HardwareKey = credentials[0];
            identityModel.TerminalName = credentials[1];
            identityModel.ServerName = credentials[2];
            identityModel.DatabaseName = credentials[3];
            identityModel.UserNameWMS = credentials[4];
            identityModel.PasswordWMS = credentials[5];
            identityModel.BarCode = credentials[6];

            // A client may log in with a scanned code instead of a user name. The licence server
            // then resolves the WMS user name from that code.
            if (string.IsNullOrEmpty(identityModel.UserNameWMS) && !string.IsNullOrEmpty(identityModel.BarCode))
                identityModel.UserNameWMS = CylaLia.Base.Connection.LicenceServerConnection.Manager.GetWMSUserNameFromScannerCode(identityModel.BarCode);

            
            // SAP credentials are requested only after the licence and company checks have passed.
            if (!CheckPermision(identityModel))
            {
                return identityModel;
            }

            PreparingSAPCredentials(identityModel);

            return identityModel;
        }

        /// <summary>
        /// Skips the terminal licence and company checks and sets only the WMS user and password,
        /// so BarCode is not assigned here before the SAP credential lookup.
        /// </summary>
        public IdentityModel GetIdentityModelOnlySAPCredential(string wmsUserName, string wmsPassword)
        {
            IdentityModel identityModel = new IdentityModel();

            identityModel.UserNameWMS = wmsUserName;
            identityModel.PasswordWMS = wmsPassword;

            PreparingSAPCredentials(identityModel);

            return identityModel;
        }

        /// <summary>
        /// Stops at the first failure; the user checks run only for a licensed terminal.
        /// </summary>
        private bool CheckPermision(IdentityModel identityModel)
        {
            if (!CheckTerminalLicense(identityModel))
            {
                return false;
            }

            return CheckUserPermisionOnLogCompany(identityModel);
        }

        private bool CheckTerminalLicense(IdentityModel identityModel)
        {
            if (!CylaLia.Base.Connection.LicenceServerConnection.Manager.CheckTerminalLicense(identityModel.HardwareKey, identityModel.TerminalName))
            {
                identityModel.ErrorMessage = "Terminal not licensed";
                return false;
            }
            return true;
        }

        private bool CheckUserPermisionOnLogCompany(IdentityModel identityModel)
        {
            // Existence is checked before the enabled flag, and an unknown user gets the same
            // message as a wrong password.
            if (CylaLia.Connection.Validation.Manager.UserInCompany(identityModel.ServerName, identityModel.DatabaseName, identityModel.UserNameWMS) == false)
            {
                identityModel.ErrorMessage = "Unrecognized user or invalid user/password.";
                return false;
            }

            if (!CylaLia.Connection.Validation.Manager.UserEnableInCompany(identityModel.ServerName, identityModel.DatabaseName, identityModel.UserNameWMS))
            {
                identityModel.ErrorMessage = "User is not enabled for this database.";
                return false;
            }

            return true;
        }

        private void PreparingSAPCredentials(IdentityModel identityModel)
        {
            // The licence server returns the SAP user name as Key and the SAP password as Value.
            var userPass = CylaLia.Base.Connection.LicenceServerConnection.Manager.GetSAPCredentials(identityModel.UserNameWMS, identityModel.PasswordWMS, identityModel.BarCode);

            // The error is recorded, but the pair is still copied below, so the SAP fields may be
            // null or empty whenever ErrorMessage is set.
            if (UserPassSAPIsEmpty(userPass))
                identityModel.ErrorMessage = "Unrecognized user";

            identityModel.UserNameSAP = userPass.Key;
            identityModel.PasswordSAP = userPass.Value;
        }

        private bool UserPassSAPIsEmpty(System.Collections.Generic.KeyValuePair<string, string> userPass)
        {
            // A pair counts as empty when either part is null or an empty string.
            if (string.IsNullOrEmpty(userPass.Key) || string.IsNullOrEmpty(userPass.Value)) return true;
            return false;
        }
        #endregion Identity
    }
}
