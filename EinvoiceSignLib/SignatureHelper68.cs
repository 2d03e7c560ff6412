/*
 * Produces an enveloped XML-DSig signature over a referenced element and files it under a DSCKS
 * container in the same document. Sign68 builds the SignedXml from the certificate's key and X509
 * data. AddProperties adds a signing-properties object whose timestamp takes its date from the
 * first TDLap element. GenerateXMLSign places the resulting Signature element under NBan or NMua
 * according to signer, and the modified document is serialized and returned.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Security.Cryptography.Xml;
using System.Xml.Serialization;
using System.Web;

namespace EinvoiceSignLib
{
    public static class SignatureHelper68
    {

        /// <summary>
        /// Serves both as the seller's Signature Id and as the element name of the seller's slot
        /// inside DSCKS.
        /// </summary>
        private const string defaultSigner = "NBan";

        private const string defaultSignerBuyer = "NMua";

        private const String SignaturePropertiesId = "SignedProperties";

        /// <summary>
        /// A signer of null, empty or "seller" signs as seller; any other value is treated as the
        /// buyer.
        /// </summary>
        public static string Sign68(X509Certificate2 signingCertificate, XmlDocument xmlDocument, string uri,
            string signer)
        {
            // The suffix is appended to whatever arrives, so "#data" becomes "#data68", and the
            // referenced element must carry that Id.
            uri += "68";
            var signedXml = new SignedXml(xmlDocument);
            // AddProperties reuses this Id as the "#" Target of the properties, so it must be set
            // before that call.
            signedXml.Signature.Id = string.IsNullOrEmpty(signer) || signer == "seller" ? defaultSigner : defaultSignerBuyer;
            signedXml.SigningKey = signingCertificate.PrivateKey;

            var reference = new Reference
            {
                Uri = uri
            };
            // The enveloped transform leaves the Signature element out of the digest, because the
            // signature ends up inside the signed document.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXml.KeyInfo = keyInfo;

            // Key info, reference and the properties object must all be attached before
            // ComputeSignature, or they are left out of the produced Signature element.
            AddProperties(xmlDocument, signedXml, signingCertificate, signedXml.Signature.Id);

            signedXml.ComputeSignature();
            var xmlDigitalSignature = signedXml.GetXml();
            // Because the SignedXml was created over xmlDocument, GetXml builds the Signature
            // element in that document, so it can be appended without importing.
            GenerateXMLSign(xmlDocument, xmlDigitalSignature, signer);
            // The caller's XmlDocument now holds the signature; the returned string is its full
            // serialization.
            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// The signer argument here is the Signature Id ("NBan" or "NMua"), not the raw signer
        /// string.
        /// </summary>
        private static void AddProperties(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate, string signer)
        {
            // Only the first TDLap element is read; if the document has none, the indexer yields
            // null and this line throws.
            var ngayLap = document.GetElementsByTagName("TDLap")[0].InnerText;
            // Tạo xml sign
            var objectElement = document.CreateElement("Object");


            var qualifyingProperties = document.CreateElement("QualifyingProperties");
            qualifyingProperties.SetAttribute("Target", "#" + signer);
            objectElement.AppendChild(qualifyingProperties);

            var signedProperties = document.CreateElement("SignatureProperties");
            qualifyingProperties.AppendChild(signedProperties);
            // AppendChild moves a node that already has a parent, so SignatureProperties ends up
            // under Object and QualifyingProperties is left empty; neither wrapper is inserted
            // into the document.
            objectElement.AppendChild(signedProperties);

            var signedProperty = document.CreateElement("SignatureProperty");
            signedProperty.SetAttribute("Id", "SignatureProperty-" + signer);
            signedProperty.SetAttribute("Target", "#" + signer);
            signedProperties.AppendChild(signedProperty);

            var signingTime = document.CreateElement("SigningTime");
            // The TDLap text becomes the start of a custom format string: digits and hyphens are
            // copied literally, while letters that are format specifiers would be replaced by
            // parts of the current time.
            signingTime.InnerText = DateTime.Now.ToString(ngayLap + "THH:mm:ss");
            signedProperty.AppendChild(signingTime);

            var signingCertificateNode = document.CreateElement("SigningCertificate");
            signedProperty.AppendChild(signingCertificateNode);

            var certNode = document.CreateElement("Cert");
            signingCertificateNode.AppendChild(certNode);

            var certDigestNode = document.CreateElement("CertDigest");
            certNode.AppendChild(certDigestNode);

            var digestMethodNode = document.CreateElement("DigestMethod",
                "http://www.w3.org/2000/09/xmldsig#");

            var algorithmAtribute = document.CreateAttribute("Algorithm");
            algorithmAtribute.InnerText = "http://www.w3.org/2000/09/xmldsig#sha1";
            digestMethodNode.Attributes.Append(algorithmAtribute);
            certDigestNode.AppendChild(digestMethodNode);

            var digestValueNode = document.CreateElement("DigestValue",
                "http://www.w3.org/2000/09/xmldsig#");
            // GetCertHash returns the certificate's SHA-1 hash, which matches the sha1 algorithm
            // URI declared above.
            digestValueNode.InnerText =
                Convert.ToBase64String(signingCertificate.GetCertHash());
            certDigestNode.AppendChild(digestValueNode);

            var issuerSerialNode = document.CreateElement("IssuerSerial");
            certNode.AppendChild(issuerSerialNode);

            var issuerNameNode = document.CreateElement("X509IssuerName",
                "http://www.w3.org/2000/09/xmldsig#");
            issuerNameNode.InnerText = signingCertificate.Issuer;
            issuerSerialNode.AppendChild(issuerNameNode);

            var serialNumberNode = document.CreateElement("X509SerialNumber",
                "http://www.w3.org/2000/09/xmldsig#");
            serialNumberNode.InnerText = signingCertificate.SerialNumber;
            issuerSerialNode.AppendChild(serialNumberNode);

            // The object's content is the SignatureProperties element itself, selected through
            // "."; the Id "datasign" goes on the emitted Object element.
            var dataObject = new DataObject
            {
                Data = signedProperties.SelectNodes(".")
            };

            dataObject.Id = "datasign";
            signedXml.AddObject(dataObject);
        }

        /// <summary>
        /// Finds DSCKS anywhere in the document or creates it as the last child of the root, then
        /// creates the NBan, NMua and CCKSKhac slots when missing. The signature goes only into the
        /// slot matching the signer, so a later call for the other party fills the remaining slot.
        /// </summary>
        static void GenerateXMLSign(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            bool sellerSigner = string.IsNullOrEmpty(signer) || signer == "seller";

            XmlNode xmlNodeDSCKS = xmlDocument.SelectSingleNode("//DSCKS");
            if (xmlNodeDSCKS == null)
            {
                xmlNodeDSCKS = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(xmlNodeDSCKS);
            }
            if (xmlDocument.SelectSingleNode("//DSCKS/NBan") == null)
            {
                var NBan = xmlDocument.CreateElement(SignatureHelper68.defaultSigner);
                xmlNodeDSCKS.AppendChild(NBan);
                if (sellerSigner) NBan.AppendChild(signedXml);
            }
            else if (sellerSigner)
            {
                xmlDocument.SelectSingleNode("//DSCKS/NBan").AppendChild(signedXml);
            }
            if (xmlDocument.SelectSingleNode("//DSCKS/NMua") == null)
            {
                var NMua = xmlDocument.CreateElement(SignatureHelper68.defaultSignerBuyer);
                xmlNodeDSCKS.AppendChild(NMua);
                if (!sellerSigner) NMua.AppendChild(signedXml);
            }
            else if (!sellerSigner)
            {
                xmlDocument.SelectSingleNode("//DSCKS/NMua").AppendChild(signedXml);
            }
            // CCKSKhac is only made to exist; nothing is placed in it here.
            if (xmlDocument.SelectSingleNode("//DSCKS/CCKSKhac") == null)
            {
                var CCKSKhac = xmlDocument.CreateElement("CCKSKhac");
                xmlNodeDSCKS.AppendChild(CCKSKhac);
            }
        }

    }
}
