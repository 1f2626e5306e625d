namespace CylaLia.WebAPI.Tools
{
    #region

    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Xml;

    #endregion

    /// <summary>
    /// Verifies the signature of xml documents with the public key
    /// belonging to the key used to sign them.
    /// </summary>
    internal class VerifySignature
    {
        #region Public Methods and Operators

        /// <summary>
        ///     Verifies the signature of a XmlDocument
        ///     returns true if signature is valid
        ///     returns false if signature is invalid
        ///     throws if no signature or more than one signature is found
        /// </summary>
        /// <param name="xmlString">Xml to verify</param>
        /// <param name="publicKeyXml">The public key of the private key used to sign the document</param>
        /// <returns>Returns true if signature is valid</returns>
        public static bool VerifyXml(string xmlString, string publicKeyXml)
        {
            // Both inputs are required; a null for either one stops the check before any parsing
            // happens.
            if (xmlString == null)
            {
                throw new ArgumentException("xmlString");
            }

            if (publicKeyXml == null)
            {
                throw new ArgumentException("publicKeyXml");
            }

            var doc = new XmlDocument();
            // LoadXml throws XmlException on malformed input, so bad XML surfaces as an exception
            // rather than as a false result.
            doc.LoadXml(xmlString);

            // Create a new RSA signing key and import public key
            RSA key = new RSACryptoServiceProvider();
            // The key is imported from RSA key XML. Only the public part is needed to verify a
            // signature.
            key.FromXmlString(publicKeyXml);

            // Create a new SignedXml objet and pass it the 
            // XML document previously loaded.
            var signedXml = new SignedXml(doc);

            // Find the "Signature" node and create a new
            // XmlNodeList object.
            var nodeList = doc.GetElementsByTagName("Signature");
            // The tag name is matched anywhere in the document, so the count covers nested
            // Signature elements as well as one at the root.
            if (nodeList.Count <= 0)
            {
                throw new CryptographicException(
                    "Verification failed: No Signature was found in the document.");
            }

            // A document must carry exactly one Signature element. Two or more throw instead of
            // returning false, so callers need to handle both an exception and a false result.
            if (nodeList.Count >= 2)
            {
                throw new CryptographicException("Verification failed: More that one signature was found for the document.");
            }

            // Load the first <signature> node.  
            signedXml.LoadXml((XmlElement) nodeList[0]);

            // Return verification result.
            return signedXml.CheckSignature(key);
        }

        /// <summary>
        /// Load xml from string into the dom.
        /// </summary>
        /// <param name="xml">The xml.</param>
        /// <returns></returns>
        private static XmlElement GetElement(string xml)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xml);

            return xmlDocument.DocumentElement;
        }
        #endregion
    }
}
