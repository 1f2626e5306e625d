using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Security.Cryptography;
using NLog;
using CylaLia.WebAPI.Tools;

namespace CylaLia.WebAPI
{
    // https://stackoverflow.com/questions/17569440/rsa-digital-signature-accross-multiple-platforms
    // https://stackoverflow.com/questions/2024987/xml-signature-verification-with-bouncy-castle-in-c-sharp/2042883#2042883
    // https://social.msdn.microsoft.com/Forums/vstudio/en-US/6c64a087-83ce-4a8a-9327-29cd1ebce90d/decrypting-in-c-using-publick-key-from-openssl-pem?forum=csharpgeneral
    public class License
    {
        /// <summary>
        /// Cached once per process; the XmlSerializer is built by reflection, so creating it each
        /// load would be costly.
        /// </summary>
        private static XmlSerializer serializer;

        /// <summary>
        /// Captured once in the constructor, so DaysLeft and HasExpired measure against
        /// construction time, not the moment of the call.
        /// </summary>
        private DateTime Now;
        private DateTime InstallationDate;

        /// <summary>
        /// Flag whether the license runs in trial period.
        /// </summary>
        private bool isTrialPeriod;

        /// <summary>
        /// How many days the addon can run without license.
        /// </summary>
        private const int TrialPeriodDays = 21;

        private string LicensePath;

        public string CompanyName { get; set; }

        public string ServerName { get; set; }

        public string HardwareKey { get; set; }

        /// <summary>
        /// Lazily created without locking; two threads may each build one, and the last assignment
        /// wins.
        /// </summary>
        private static XmlSerializer Serializer
        {
            get
            {
                if (serializer == null)
                {
                    serializer = new XmlSerializer(typeof(License));
                }
                return serializer;
            }
        }

        /// <summary>
        /// Date of issue of license.
        /// </summary>
        public DateTime IssueDate { get; set; }

        /// <summary>
        /// License expiration date. 
        /// </summary>
        public DateTime? ExpirationDate { get; set; }

        [XmlArrayItem]
        public List<string> TerminalsName { get; set; }

        /// <summary>
        /// Terminals keys
        /// </summary>
        [XmlArrayItem]
        public List<string> TerminalsKey { get; set; }

        [XmlIgnore]
        public bool IsTrialPeriod
        {
            get { return isTrialPeriod; }
            private set
            {
                isTrialPeriod = value;
                // Only setting true rewrites ExpirationDate; setting false leaves the value read
                // from the signed file.
                if (value)
                {
                    if (InstallDate.IsAvailable())
                    {
                        InstallationDate = InstallDate.Read();
                        // Example: installed on the 1st, the trial expires on the 22nd (21 days
                        // later).
                        ExpirationDate = InstallationDate.AddDays(TrialPeriodDays);
                    }
                    else
                    {
                        // No stored install date means the trial is treated as already over:
                        // ExpirationDate is one day before Now, so HasExpired is true at once.
                        InstallationDate = Now;
                        ExpirationDate = Now.AddDays(-1); //  has expired
                    }
                }
            }
        }

        [XmlIgnore]
        public int DaysLeft
        {
            get
            {
                if (ExpirationDate.HasValue)
                {
                    TimeSpan t = ExpirationDate.Value - Now;
                    // TimeSpan.Days truncates toward zero, so 1.9 days left reports 1 and an
                    // expiry 0.5 days ago reports 0, not -1.
                    return t.Days;
                }
                // No expiration date means the license never runs out.
                return int.MaxValue;
            }
        }

        [XmlIgnore]
        public bool HasExpired
        {
            get
            {
                if (ExpirationDate.HasValue)
                {
                    return ExpirationDate.Value < Now;
                }
                return false;
            }
        }

        /// <summary>
        /// Flag whether license is valid. Checked upon license loading.
        /// </summary>
        [XmlIgnore]
        public bool IsValid { get; private set; }

        /// <summary>
        /// Constructor, creates a trial license when isTrial is set
        /// </summary>
        public License(bool isTrial = false)
        {
            Now = DateTime.Now; // current time
            // Must follow Now, because the IsTrialPeriod setter reads Now.
            IsTrialPeriod = isTrial;
        }

        /// <summary>
        /// Parameterless constructor is the one XmlSerializer calls; it yields a non-trial license
        /// whose fields are then filled from the XML.
        /// </summary>
        public License() : this(false) { }

        public static License FromXml(string licensePath, string publicKeyXml)
        {
            License result = null;
            try
            {
                // check if trial run
                if (!File.Exists(licensePath))
                {
                    // no license file
                    return new License(true);
                }

                string xmlData = File.ReadAllText(licensePath);

                // The text is read once and used for both deserialization and signature check, so
                // both see the same bytes.
                result = Serializer.Deserialize(new StringReader(xmlData)) as License;

                // check the signature of the license file with the public key
                result.IsValid = VerifySignature.VerifyXml(xmlData, publicKeyXml);
                // if it didn't verify, fall back to trial period
                result.IsTrialPeriod = !result.IsValid;

                return result;
            }
            catch (FileNotFoundException)
            {
                //  this shouldn't happen
                logger.Error("License file not found in {0}", licensePath);
                // Fallbacks built with new License() are not trial, have no expiration date, and
                // leave IsValid false.
                return new License();
            }
            catch (CryptographicException e)
            {
                // invalid sign
                logger.Error("There was an error when trying to deserialize license file: {0}", e.Message);
                // Non-null only when deserialization succeeded and the signature check threw; the
                // parsed data is kept but marked invalid and in trial.
                if (result != null)
                {
                    // signature could not be checked, fall back to trial period
                    result.IsValid = false;
                    result.IsTrialPeriod = true;
                    return result;
                }
                return new License();
            }
            catch (Exception e)
            {
                // general error, license not valid
                logger.Error("There was an error when trying to open license file: {0}", e.Message);
                return new License();
            }
        }

        public string ToXmlString()
        {
            var sb = new StringBuilder();
            using (var xmlWriter = new StringWriter(sb))
            {
                Serializer.Serialize(xmlWriter, this);
            }
            return sb.ToString();
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
