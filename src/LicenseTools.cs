using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows;
using System.Xml;

namespace NVXTool
{
    public static class LicenseTools
    {
        /// <summary>
        /// Returns the licence only when the Base64 UTF-8 XML carries exactly one signature that
        /// verifies with the certificate's key. Blank input returns null. Any other failure is
        /// swallowed below and also yields null, including bad Base64, malformed XML, a non-RSA
        /// certificate or a serializer error.
        /// </summary>
        public static LicenseBase ParseLicense(Type licenseObjType, string licenseString, byte[] certPubKeyData)
        {
            if (String.IsNullOrWhiteSpace(licenseString))
            {
                return null;
            }
            
            String signedXML = String.Empty;
            LicenseBase licenseObj = null;
            try
            {
                X509Certificate2 importedCert = new X509Certificate2(certPubKeyData);
                // The cast throws for a certificate whose key is not RSA.
                RSACryptoServiceProvider publicKey = (RSACryptoServiceProvider)importedCert.PublicKey.Key;

                XmlDocument Doc = new XmlDocument();
                // Whitespace must stay exactly as signed, or the digest no longer matches.
                Doc.PreserveWhitespace = true;
                // With no resolver, external DTDs and entities are not fetched while loading.
                Doc.XmlResolver = null;
                Doc.LoadXml(Encoding.UTF8.GetString(System.Convert.FromBase64String(licenseString)));
                
                if (VerifyXml(Doc, publicKey))
                {
                    // VerifyXml has ensured exactly one Signature element. It is removed so that
                    // only licence fields reach the serializer.
                    XmlNodeList nodeList = Doc.GetElementsByTagName("Signature");
            
                    // remove signature information from the license string
                    Doc.DocumentElement.RemoveChild(nodeList[0]);

                    // get the XML license string
                    signedXML = @Doc.OuterXml;
                    
                    // Descrialize into object
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(LicenseBase), new Type[] { licenseObjType });
                    // The derived type is passed as an extra type so the serializer can build it
                    // from a LicenseBase root.
                    using (StringReader reader = new StringReader(signedXML))
                    {
                        licenseObj = (LicenseBase)serializer.Deserialize(reader);
                    }
                }
                
            }
            catch
            {
            }

            return licenseObj;
        }
        
        /// <summary>
        /// Throws when the document has no Signature element or more than one. Otherwise returns
        /// whether that single signature verifies against Key.
        /// </summary>
        private static bool VerifyXml(XmlDocument Doc, RSA Key)
        {
            // Check arguments.
            if (Doc == null)
                throw new ArgumentException("Doc");
            if (Key == null)
                throw new ArgumentException("Key");

            // Create a new SignedXml object and pass it the XML document class.
            SignedXml signedXml = new SignedXml(Doc);

            // Find the "Signature" node and create a new XmlNodeList object.
            XmlNodeList nodeList = Doc.GetElementsByTagName("Signature");

            // Make sure the there is a at least one signature
            if (nodeList.Count <= 0)
                throw new CryptographicException("Verification failed: No Signature was found in the document.");
            
            // Make sure the there is only one signature
            if (nodeList.Count >= 2)
                throw new CryptographicException("Verification failed: More that one signature was found for the document.");

            // Load the first <signature> node.  
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // Check the signature and return the result.
            return signedXml.CheckSignature(Key);
        }
    }
}
