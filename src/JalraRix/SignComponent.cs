/*
 * Each public method loads the XML with whitespace kept and signs the whole document with an
 * enveloped signature. They differ only in what they return: the bare Signature element, either
 * without or with the certificate, or the whole document with the signature appended as the root's
 * last child.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace JalraRix
{
    // Signs XML with a certificate from the user's personal store, chosen by its SHA-1 thumbprint.
    public class SignComponent
    {
        public string GetXmlSignatureWithoutKeyInfo(string xml, string certHash)
        {
            return Sign(Load(xml), certHash, false).OuterXml;
        }

        public string GetXmlSignatureWithKeyInfo(string xml, string certHash)
        {
            return Sign(Load(xml), certHash, true).OuterXml;
        }

        public string GetSignedXml(string xml, string certHash)
        {
            XmlDocument document = Load(xml);
            // ImportNode copies the signature element into this document, and AppendChild requires
            // that the node belong to the same document.
            document.DocumentElement.AppendChild(document.ImportNode(Sign(document, certHash, true), true));
            return document.OuterXml;
        }

        static XmlDocument Load(string xml)
        {
            // Whitespace is part of the digested text, so dropping it would make the signature
            // fail to verify against the caller's exact XML.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            return document;
        }

        static XmlElement Sign(XmlDocument document, string certHash, bool withKeyInfo)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // With validOnly false, certificates are not checked for validity, so expired or
            // untrusted ones still match.
            X509Certificate2 certificate = store.Certificates.Find(X509FindType.FindByThumbprint, certHash, false).OfType<X509Certificate2>().FirstOrDefault();
            store.Close();
            if (certificate == null)
            {
                throw new CryptographicException("Certificate " + certHash + " not found in the personal certificate store");
            }
            if (!certificate.HasPrivateKey)
            {
                throw new CryptographicException("Certificate " + certHash + " has no private key");
            }

            var signedXml = new SignedXml(document) { SigningKey = certificate.PrivateKey };
            var reference = new Reference("");
            // The enveloped transform leaves the Signature element out of the digest, so appending
            // that element inside the signed document afterwards keeps the signature valid.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            if (withKeyInfo)
            {
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            }
            signedXml.ComputeSignature();
            return signedXml.GetXml();
        }
    }
}
