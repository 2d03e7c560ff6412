/*
 * Picks an XML signing path for a document and provides checks around signing. Sign validates its
 * inputs, turns the reference into a "#" fragment, and asks ConCreteBuilder for a SignatureEiv.
 * The first true flag routes to SignAll, SignatureHelper92, SignatureHelper78 or, by default,
 * SignatureHelper68. The remaining methods read the signer certificate back from Signature
 * elements, verify the "seller" signature, and compare the certificate start date or the current
 * date with dates stored in the document.
 */
using System;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml.Serialization;
using System.IO.Compression;

namespace EinvoiceSignLib
{
    public static class XmlSigner
    {
        /// <summary>
        /// Throws when uri is null or empty or the certificate has no private key; otherwise
        /// returns the signed document text from whichever path handles it.
        /// </summary>
        public static string Sign(XmlDocument xmldoc, X509Certificate2 cert, string uri, string signer)
        {
            if (string.IsNullOrEmpty(uri))
            {
                throw new Exception("Chưa cung cấp thông tin id thẻ invoiceData");
            }
            if (!cert.HasPrivateKey)
            {
                throw new Exception("Chứng thư không có khóa bí mật");
            }

            // The check above guarantees uri is not null here, so this only adds a missing "#",
            // turning "data" into "#data".
            if (uri?.StartsWith("#")!=true)
            {
                uri = "#" + uri;

            }

            var sEi = (new ConCreteBuilder(xmldoc)).GetSetDataSignatureEiv();

            // isMTTSingle overrides the caller's uri for every path below.
            if (sEi.isMTTSingle)
            {
                uri = "#dataMTT";
            }

            // The flags are tested in this order and the first true one wins, so a document
            // flagged for both TT32 and TT92 is signed only by SignAll.
            if (sEi.isSignTT32)
            {
                return SignAll(xmldoc, cert, uri, signer);
            }

            if (sEi.isSignTT92)
            {
                return SignatureHelper92.Sign92(cert, xmldoc, uri, signer);
            }

            if (sEi.isSignTT78)
            {
                var result = SignatureHelper78.Sign(cert, xmldoc, uri, signer, sEi);
                // For isMTTMulti the document is signed twice, first over the caller's uri and
                // then, with isMTTSingle set on the same sEi, over "#dataMTT". Both calls work on
                // the same xmldoc, and only the second call's string is returned.
                if (sEi.isMTTMulti)
                {
                    sEi.isMTTSingle = true;
                    uri = "#dataMTT";
                    return SignatureHelper78.Sign(cert, xmldoc, uri, signer, sEi);
                }
                else return result;
            }

            // With no flag set the 68 path is used, and it appends "68" to uri.
            return SignatureHelper68.Sign68(cert, xmldoc, uri, signer);
        }

        /// <summary>
        /// Signs the element referenced by uri with inclusive C14N and appends the Signature as the
        /// last child of the root; the Signature Id is the signer string exactly as given, with no
        /// seller or buyer mapping.
        /// </summary>
        static string SignAll(XmlDocument xmldoc, X509Certificate2 cert, String uri, String signer)
        {
            if (string.IsNullOrEmpty(uri))
            {
                throw new Exception("Chưa cung cấp thông tin id thẻ invoiceData");
            }
            if (!cert.HasPrivateKey)
            {
                throw new Exception("Chứng thư không có khóa bí mật");
            }
            if (!uri.StartsWith("#"))
            {
                uri = "#" + uri;
            }

            SignedXml signedXml = new SignedXml(xmldoc);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(cert));
            signedXml.KeyInfo = keyInfo;
            signedXml.SigningKey = cert.PrivateKey;
            signedXml.SignedInfo.CanonicalizationMethod = "http://www.w3.org/TR/2001/REC-xml-c14n-20010315";

            // The enveloped transform runs before canonicalization, which keeps the appended
            // signature out of the digest.
            Reference reference = new Reference(uri);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            XmlDsigC14NTransform transform = new XmlDsigC14NTransform();
            reference.AddTransform(transform);

            Reference reference2 = new Reference("#AMadeUpTimeStamp");
            reference2.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            XmlDsigC14NTransform transformStamp = new XmlDsigC14NTransform();
            reference2.AddTransform(transformStamp);

            signedXml.AddReference(reference);

            // VerifyXmlFile looks the signature up by Id "seller", so that check only finds
            // signatures made with signer exactly "seller".
            signedXml.Signature.Id = signer;
            AddProperties(xmldoc, signedXml, cert);


            signedXml.ComputeSignature();
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            xmldoc.DocumentElement.AppendChild(xmlDigitalSignature);
            return xmldoc.OuterXml;
        }

        /// <summary>
        /// Adds the same certificate properties as SignatureHelper68, but without
        /// QualifyingProperties or Id and Target attributes, and takes the date from the first
        /// inv:signedDate element.
        /// </summary>
        private static void AddProperties(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate)
        {
            var objectElement = document.CreateElement("Object");
            var signedProperties = document.CreateElement("SignatureProperties");
            objectElement.AppendChild(signedProperties);

            var signedProperty = document.CreateElement("SignatureProperty");
            signedProperties.AppendChild(signedProperty);

            // A missing inv:signedDate element makes the indexer yield null, and this line throws.
            var signedDate = document.GetElementsByTagName("inv:signedDate")[0].InnerText;
            var signingTime = document.CreateElement("SigningTime");
            // The signedDate text acts as the literal prefix of the format string, as TDLap does
            // in SignatureHelper68.
            signingTime.InnerText = DateTime.Now.ToString(signedDate + "THH:mm:ss");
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
            var dataObject = new DataObject();
            // The Object content is the SignatureProperties element; the objectElement wrapper is
            // never used.
            dataObject.Data = signedProperties.SelectNodes(".");
            dataObject.Id = "datasign";
            signedXml.AddObject(dataObject);
        }

        /// <summary>
        /// Returns false when no element has Id "seller" or no certificate is found on a Signature
        /// with that Id. Otherwise CheckSignature, with verifySignatureOnly false, checks both the
        /// signature and the certificate.
        /// </summary>
        public static bool VerifyXmlFile(XmlDocument xmlDoc)
        {
            var signedXml = new SignedXml(xmlDoc);
            // The first element in document order with Id "seller" is loaded as the signature,
            // whatever its tag.
            XmlElement xe = (XmlElement)xmlDoc.SelectSingleNode("//*[@Id='seller']");
            if (xe == null)
                return false;

            signedXml.LoadXml(xe);
            var cert = GetCertByXML(xmlDoc, "seller");
            return cert != null && signedXml.CheckSignature(cert, false);
        }

        /// <summary>
        /// Returns false only when the certificate's start date is later than the document date;
        /// any exception, such as a missing date element or unparsable text, falls through to true.
        /// </summary>
        public static bool ValidateNgayHoaDon(XmlDocument xmldoc, X509Certificate2 cert)
        {
            try
            {
                // GetEffectiveDateString gives NotBefore as local-time text, which is parsed back
                // with the current culture and cut to its date.
                var ngayHieuLuc = cert.GetEffectiveDateString();
                var ngayCert = DateTime.Parse(ngayHieuLuc).Date;

                var dlHDon = xmldoc.SelectSingleNode("//DLHDon");
                if (dlHDon != null)
                {
                    // The attribute lookup is case-sensitive, so "id" is tried when "Id" is absent
                    // or empty.
                    var id = dlHDon.Attributes["Id"]?.Value;
                    if (string.IsNullOrEmpty(id))
                        id = dlHDon?.Attributes["id"]?.Value;

                    // These three ids keep their date in NLap; any other DLHDon uses TDLap, both
                    // in exact yyyy-MM-dd form.
                    if (id == "data92" || id == "data123" || id == "data78")
                    {
                        var ngayHoaDonTT78 = xmldoc.GetElementsByTagName("NLap")[0].InnerText;
                        var ngayHoaDonTT78Convert = DateTime.ParseExact(ngayHoaDonTT78, "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture);
                        if (ngayCert > ngayHoaDonTT78Convert)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        var ngayHoaDonTT32 = xmldoc.GetElementsByTagName("TDLap")[0].InnerText;
                        var ngayHoaDonTT32Convert = DateTime.ParseExact(ngayHoaDonTT32, "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture);
                        if (ngayCert > ngayHoaDonTT32Convert)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    // Without a DLHDon, the date comes from inv:invoiceIssuedDate, parsed
                    // leniently and reduced to its date.
                    var ngayketSo = xmldoc.GetElementsByTagName("inv:invoiceIssuedDate")[0].InnerText;
                    var ngayKySoConvert = DateTime.Parse(ngayketSo).Date;
                    if (ngayCert > ngayKySoConvert)
                    {
                        return false;
                    }
                }


            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Returns an error code string, or empty when both checks pass or any exception occurs.
        /// </summary>
        public static string ValidateNgayHoaDonTT78(XmlDocument xmldoc, DateTime signDate)
        {
            try
            {
                var today = DateTime.Now.Date;
                var signingTime = signDate.Date;
                // Only dates are compared, so a signDate earlier today passes and any signDate
                // before today yields the first code.
                if (today > signingTime)
                {
                    return "CERT_NHTLHNSV";
                }
                var dlHDon = xmldoc.SelectSingleNode("//DLHDon");
                if (dlHDon != null)
                {
                    var id = dlHDon.Attributes["Id"]?.Value;
                    if (string.IsNullOrEmpty(id))
                        id = dlHDon?.Attributes["id"]?.Value;

                    // Unlike ValidateNgayHoaDon, documents with other ids or without DLHDon get no
                    // date check here.
                    if (id == "data92" || id == "data123" || id == "data78")
                    {
                        var ngayHoaDonTT78 = xmldoc.GetElementsByTagName("NLap")[0].InnerText;
                        var ngayHoaDonTT78Convert = DateTime.ParseExact(ngayHoaDonTT78, "yyyy-MM-dd",
                            System.Globalization.CultureInfo.InvariantCulture);
                        // Fails when the NLap date is still later than today.
                        if (today < ngayHoaDonTT78Convert)
                        {
                            return "CERT_NHTNHNHD";
                        }
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// Sets isBienBan true only when inv:NGAY_BIEN_BAN has non-empty text. Returns false only
        /// when no seller certificate is found in the document and the given certificate's start
        /// date is after that date.
        /// </summary>
        public static bool ValidateNgayBienBan(XmlDocument xmldoc, X509Certificate2 cert, ref bool isBienBan)
        {
            try
            {
                // It is reset first, so an exception such as a missing inv:NGAY_BIEN_BAN element
                // leaves it false and the method returns true.
                isBienBan = false;
                if (!string.IsNullOrEmpty(xmldoc.GetElementsByTagName("inv:NGAY_BIEN_BAN")[0].InnerText))
                {
                    isBienBan = true;

                    // Đối với biên bản điều chỉnh được kí bằng cert người bán
                    if (GetCertByXML(xmldoc, "seller") != null)
                        return true;

                    // Đối với biên bản điều chỉnh được kí bằng cert người mua


                    var ngayHieuLuc = cert.GetEffectiveDateString();
                    var ngayCert = DateTime.Parse(ngayHieuLuc).Date;

                    var strNgayBienBan = xmldoc.GetElementsByTagName("inv:NGAY_BIEN_BAN")[0].InnerText;
                    // Both dates are parsed with the current culture and cut to the day before
                    // comparing.
                    var ngayBienBan = DateTime.Parse(strNgayBienBan).Date;

                    if (ngayCert > ngayBienBan)
                    {
                        return false;
                    }
                }

            }
            catch
            {

            }
            return true;
        }

        /// <summary>
        /// Returns a certificate from the X509 data of the Signature elements that pass the Id
        /// filter, or null when none is found or any exception occurs.
        /// </summary>
        public static X509Certificate2 GetCertByXML(XmlDocument xmlDoc, string signatureId = null)
        {
            try
            {
                SignedXml signedXml = new SignedXml(xmlDoc);
                // GetElementsByTagName matches the qualified name, so only unprefixed Signature
                // elements are examined.
                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Signature");

                X509Certificate2 cert = null;
                bool checkId = !string.IsNullOrEmpty(signatureId);
                foreach (XmlNode node in nodeList)
                {
                    // The attribute value is lowercased but signatureId is not, so signatureId
                    // must be lowercase to match; when an id is given, Signature elements without
                    // an Id are skipped.
                    if (checkId && !string.Equals(node.Attributes["Id"]?.Value.ToLower(), signatureId))
                    {
                        continue;
                    }

                    // One SignedXml is reused, and each LoadXml replaces the previous signature's
                    // state.
                    signedXml.LoadXml((XmlElement)node);
                    foreach (var keyInfoClause in signedXml.KeyInfo)
                    {
                        if (keyInfoClause is KeyInfoX509Data)
                        {
                            if (((KeyInfoX509Data)keyInfoClause).Certificates.Count > 0)
                            {
                                cert = (X509Certificate2)((KeyInfoX509Data)keyInfoClause).Certificates[0];
                                // This break leaves only the KeyInfo loop; later matching
                                // Signature elements are still read, so the last one that carries
                                // a certificate wins.
                                break;
                            }
                        }
                    }
                }
                return cert;
            }
            catch
            {

                // Errors such as a malformed Signature element return null instead of throwing.
                return null;
            }
        }
    }
}
