using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace CylaLia.WebAPI
{
    public static class SignatureVerifier
    {

        /// <summary>
        /// Returns true only if the document holds exactly one Signature element and it checks out
        /// against the given RSA public key.
        /// </summary>
        public static bool VerifyXml(string xmlString, string publicKeyXml)
        {
            // A null argument raises ArgumentException naming the parameter. An empty string gets
            // through here but fails when parsed.
            if (xmlString == null) throw new ArgumentException("xmlString");
            if (publicKeyXml == null) throw new ArgumentException("publicKeyXml");
             
            // Create a new XML document.
            XmlDocument xmlDocument = new XmlDocument();

            // Load the passed XML file into the document. 
            xmlDocument.LoadXml(xmlString);

            // Create a new RSA key.  This key needs to have same
            // exponent and modulus values as the RSA Key that
            // was used to sign the document.
            RSA key = new RSACryptoServiceProvider();
            // Only the public key is loaded, so this key can verify signatures but never sign.
            key.FromXmlString(publicKeyXml);

            // Create a new SignedXml object, pass it the
            // XML document class.
            SignedXml signedXml = new SignedXml(xmlDocument);
           
            // Find the "Signature" node and create a new
            // XmlNodeList object.
            XmlNodeList nodeList = xmlDocument.GetElementsByTagName("Signature");

            // Throw an exception if no signature was found.
            if (nodeList.Count <= 0)
            {
                // A missing signature throws instead of returning false, so callers must handle
                // both outcomes.
                throw new CryptographicException("Verification failed: No Signature was found in the document.");
            }

            // This example only supports one signature for
            // the entire XML document.  Throw an exception 
            // if more than one signature was found.
            if (nodeList.Count >= 2)
            {
                // Two or more signatures also throw, which keeps the check tied to one unambiguous
                // signature.
                throw new CryptographicException("Verification failed: More that one signature was found for the document.");
            }

            // Load the first <signature> node.  
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // Check the signature and return the result.
            return signedXml.CheckSignature(key);
        }
        /// <summary>
        /// Parses an XML string and returns its root element. It throws on malformed input.
        /// </summary>
        static XmlElement GetElement(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }


        /// <summary>
        /// RSA public key in the XML key format that VerifyXml's publicKeyXml parameter takes.
        /// </summary>
        public static string key = @"<RSAKeyValue>
  <Modulus>p6TOf+WxrY/n+H6UYTpEC/WCqwCeAuzWOnakq7xuW7F9/GYVugzLd+ayRadkcUkI9t2m83pt3ZfxFylKIPhfuCtbc7Ak26/OVC2L3KF4UYXv5kIhdB4VYSnti16vfncjW7rDf8iKW4iKZgYczVNUiva0eEUPbu+1OR9jgwIBLjIPARDR6yjhxUbba6yV3ul+idTGjCwnNpjDpV1D9uYMjCbrsh/wQNpojOQm7ikGogDwalhrFdnD2dyuzb61M4FuK6mBBph+aO+KldES/fkzU+KlN34xe5waI5FRP2SERwtXjJuxM8tC7seuGVWI85Gws8vUJk9bxJsDj2lQx0AQhQ==</Modulus>
  <Exponent>AQAB</Exponent>
</RSAKeyValue>";
    }
}
