/*
 * Signs an XML document with an enveloped XML digital signature made with an X509 certificate's
 * private key, then inserts the resulting Signature element into a signer-specific slot.
 * ConCreteBuilder looks for marker elements in the document and records them as flags on a
 * SignatureEiv, either directly or through DirectorSignatureEiv. SignatureHelper78.Sign reads
 * those flags to choose the Signature Id prefix, the properties builder and the placement helper.
 * SignatureHelper92.Sign92 is a separate path with a single reference and a certificate-digest
 * properties block. Both signers modify the caller's XmlDocument in place and return its OuterXml.
 */
using System;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Xml;
using System.Net.Cache;
using System.ComponentModel;

namespace EinvoiceSignLib
{
    #region CLASS
    /// <summary>
    /// Static signing path driven by SignatureEiv flags; Sign is the only public entry, and the
    /// private helpers first build the signed properties object and then place the finished
    /// Signature element.
    /// </summary>
    public static class SignatureHelper78
    {
        /// <summary>
        /// Element names used both as Signature Id prefixes and as the DSCKS children that hold
        /// each party's signature; the seller-side name depends on document type, and the buyer
        /// side uses NMua, or TCNBLai for BienLai documents.
        /// </summary>
        private const string defaultSigner = "NBan";
        private const string defaultSignerTB = "NNT";
        private const string defaultSignerBL = "TCTPhi";
        private const string defaultSignerTTNCN = "TCTTNhap";
        private const string defaultSignerBkeTTNCN = "TChuc";
        private const string defaultSignerBuyer = "NMua";
        private const string defaultSignerBuyerBL = "TCNBLai";

        /// <summary>
        /// Signs xmlDocument in place and returns its OuterXml. A null, empty or "seller" signer
        /// selects the seller-side Id and slot, and any other value selects the buyer side. The
        /// certificate must carry a private key, since it becomes SigningKey.
        /// </summary>
        public static string Sign(X509Certificate2 signingCertificate, XmlDocument xmlDocument, string uri, string signer, SignatureEiv objSign)
        {
            // The reference target is uri with "123" appended, so the document must contain an
            // element whose Id matches that value; for uri "#data" the reference becomes
            // "#data123".
            uri += "123";

            // Local variable shadowing the constant; the checks below run in order, so a document
            // flagged both isTBaoToKhai and isBienLai gets "NNT".
            string defaultSigner = SignatureHelper78.defaultSigner;
            if (objSign.isTBaoToKhai || objSign.isMTTSingle)
            {
                defaultSigner = SignatureHelper78.defaultSignerTB;
            }
            else if (objSign.isBienLai)
            {
                defaultSigner = SignatureHelper78.defaultSignerBL;
            }
            else if (objSign.isChungTuTNCN)
            {
                defaultSigner = SignatureHelper78.defaultSignerTTNCN;
            }
            else if (objSign.isBkeChungTuTNCN)
            {
                defaultSigner = SignatureHelper78.defaultSignerBkeTTNCN;
            }

            // The seller Id joins the prefix and the target without '#': prefix "NBan" and uri
            // "#data123" give "NBan-data123".
            defaultSigner = defaultSigner + "-" + uri.Replace("#", "");

            // Buyer-side Ids carry no suffix and are just "NMua" or "TCNBLai".
            string namespaceRef = objSign.isBienLai ? SignatureHelper78.defaultSignerBuyerBL : SignatureHelper78.defaultSignerBuyer;

            SignedXml signedXml = new SignedXml(xmlDocument);
            // The chosen Id is also passed to the properties builders, which name the DataObject
            // "Object-" + Id so that the second reference below resolves.
            signedXml.Signature.Id = string.IsNullOrEmpty(signer) || signer == "seller" ? defaultSigner : namespaceRef;
            signedXml.SigningKey = signingCertificate.PrivateKey;

            // The first reference covers the element named by uri; the enveloped transform strips
            // this Signature when digesting, which is why the Signature can be placed inside that
            // element afterwards.
            Reference reference = new Reference { Uri = uri };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);

            // The second reference signs the properties DataObject; with Id "NBan-data123" it
            // points at "#Object-NBan-data123", the Id set in AddProperties or AddPropertiesTT123.
            Reference reference2 = new Reference { Uri = "#Object-" + signedXml.Signature.Id };
            reference2.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference2);

            KeyInfo keyInfo = new KeyInfo();
            // KeyInfo embeds the certificate and its subject name so a verifier can take the
            // public key from the signature itself.
            KeyInfoX509Data keyInfoData = new KeyInfoX509Data(signingCertificate);
            keyInfoData.AddSubjectName(signingCertificate.SubjectName.Name);
            keyInfo.AddClause(keyInfoData);
            signedXml.KeyInfo = keyInfo;

            // Properties must be added before ComputeSignature, because the second reference needs
            // the DataObject to exist when its digest is computed.
            if (objSign.isTBaoToKhai || objSign.isMTTSingle)
                SignatureHelper78.AddPropertiesTT123(xmlDocument, signedXml, signingCertificate, signedXml.Signature.Id);
            else
                SignatureHelper78.AddProperties(xmlDocument, signedXml, signingCertificate, signedXml.Signature.Id);

            signedXml.ComputeSignature();

            // The element is read only after computing, so it holds the digests and
            // SignatureValue; the placement helpers below append it into xmlDocument.
            XmlElement xmlSignature = signedXml.GetXml();

            // Placement order differs from the Id order: isTBaoToKhai wins over isBienLai, and
            // isMTTSingle is checked only after the TNCN flags. Anything not flagged goes to
            // GenerateXMLSign under //HDon.
            if (objSign.isTBaoToKhai)
                SignatureHelper78.GenerateXMLSignTT123(xmlDocument, xmlSignature, signer);
            else if (objSign.isBienLai)
                SignatureHelper78.GenerateXMLSignBienLai(xmlDocument, xmlSignature, signer);
            else if (objSign.isChungTuTNCN)
                SignatureHelper78.GenerateXMLSignThueTNCN(xmlDocument, xmlSignature, signer);
            else if (objSign.isBkeChungTuTNCN)
                SignatureHelper78.GenerateXMLSignBkeThueTNCN(xmlDocument, xmlSignature, signer);
            else if (objSign.isMTTSingle)
                SignatureHelper78.GenerateXMLSignMayTinhTien(xmlDocument, xmlSignature, signer);
            else if (objSign.isChangePassWord)
                SignatureHelper78.GenerateXMLSignChangpass(xmlDocument, xmlSignature, signer);
            else
                SignatureHelper78.GenerateXMLSign(xmlDocument, xmlSignature, signer);

            // Returns the whole document text including the inserted Signature; the caller's
            // XmlDocument has already been modified.
            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Builds a SignatureProperties element holding one SignatureProperty with the current
        /// SigningTime and registers it as a DataObject with Id "Object-" + signer. Only the
        /// SignatureProperties element selected by "." goes into the DataObject.
        /// </summary>
        private static void AddProperties(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate, string signer)
        {
            var objectElement = document.CreateElement("Object");
            objectElement.SetAttribute("Id", "Signinforid");
            var qualifyingPropertiesElement = document.CreateElement("QualifyingProperties");
            qualifyingPropertiesElement.SetAttribute("Target", "#" + signer);
            objectElement.AppendChild(qualifyingPropertiesElement);

            var signaturePropertiesElement = document.CreateElement("SignatureProperties");
            qualifyingPropertiesElement.AppendChild(signaturePropertiesElement);
            // AppendChild on a node that already has a parent moves it, so SignatureProperties
            // ends up as a child of Object rather than of QualifyingProperties.
            objectElement.AppendChild(signaturePropertiesElement);

            var signaturePropertyElement = document.CreateElement("SignatureProperty");
            signaturePropertyElement.SetAttribute("Id", "SignatureProperty-" + signer);
            signaturePropertyElement.SetAttribute("Target", "#" + signer);
            signaturePropertiesElement.AppendChild(signaturePropertyElement);

            var signingTimeElement = document.CreateElement("SigningTime");
            // The inner call formats today's date as yyyy-MM-dd, and that text becomes the format
            // string of the outer call. Its digits and dashes pass through literally and
            // "THH:mm:ss" adds the 24-hour local time, with no offset.
            signingTimeElement.InnerText = DateTime.Now.ToString(DateTime.Now.ToString("yyyy-MM-dd") + "THH:mm:ss");
            signaturePropertyElement.AppendChild(signingTimeElement);

            var dataObject = new DataObject
            {
                Data = signaturePropertiesElement.SelectNodes("."),
                Id = "Object-" + signer
            };
            signedXml.AddObject(dataObject);
        }


        /// <summary>
        /// Places the Signature under keyXML//DSCKS, creating DSCKS, the NBan seller slot, the NMua
        /// buyer slot and CCKSKhac when they are absent. A seller signing a document with no DSCKS
        /// yields DSCKS holding NBan (with the signature), an empty NMua and an empty CCKSKhac, in
        /// that order.
        /// </summary>
        private static void GenerateXMLSign(XmlDocument xmlDocument, XmlElement signedXml, string signer, string keyXML = "//HDon")
        {
            string seller = keyXML + "//DSCKS/NBan";
            string buyer = keyXML + "//DSCKS/NMua";
            string signature = keyXML + "//DSCKS";
            string signatureOther = keyXML + "//DSCKS//CCKSKhac";
            bool sellerSigner = string.IsNullOrEmpty(signer) || signer == "seller";

            // When DSCKS is missing, keyXML must match an element; otherwise nodeRoot is null and
            // AppendChild throws.
            XmlNode nodeRoot = xmlDocument.SelectSingleNode(keyXML);
            XmlNode nodeDSCKS = xmlDocument.SelectSingleNode(signature);
            if (nodeDSCKS == null)
            {
                nodeDSCKS = xmlDocument.CreateElement("DSCKS");
                nodeRoot.AppendChild(nodeDSCKS);
                nodeDSCKS = xmlDocument.SelectSingleNode(signature);
            }

            // seller
            if (xmlDocument.SelectSingleNode(seller) == null)
            {
                // Here defaultSigner is the class constant "NBan", not the prefixed Id built in
                // Sign.
                XmlElement nodeSaler = xmlDocument.CreateElement(defaultSigner);
                if (sellerSigner)
                {
                    nodeSaler.AppendChild(signedXml);
                }
                nodeDSCKS.AppendChild(nodeSaler);
            }
            else if (sellerSigner)
            {
                // An existing seller slot receives the signature as an extra child, so signing
                // twice leaves two Signature elements in it.
                xmlDocument.SelectSingleNode(seller).AppendChild(signedXml);
            }

            // buyer
            if (xmlDocument.SelectSingleNode(buyer) == null)
            {
                // The buyer slot is created empty when a seller signs, so a later buyer signing
                // finds it and appends there.
                XmlElement nodeBuyer = xmlDocument.CreateElement(defaultSignerBuyer);
                if (!sellerSigner)
                {
                    nodeBuyer.AppendChild(signedXml);
                }
                nodeDSCKS.AppendChild(nodeBuyer);
            }
            else if (!sellerSigner)
            {
                xmlDocument.SelectSingleNode(buyer).AppendChild(signedXml);
            }

            // signatureother
            if (xmlDocument.SelectSingleNode(signatureOther) == null)
            {
                // CCKSKhac is only made to exist here; nothing is put into it.
                XmlElement nodeOther = xmlDocument.CreateElement("CCKSKhac");
                nodeDSCKS.AppendChild(nodeOther);
            }
        }

        /// <summary>
        /// Same placement scheme for BienLai documents with TCTPhi and TCNBLai slots; paths are
        /// document-wide (//DSCKS), and a missing DSCKS is appended under the root element.
        /// </summary>
        private static void GenerateXMLSignBienLai(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            string seller = "//DSCKS/TCTPhi";
            string buyer = "//DSCKS/TCNBLai";
            string signature = "//DSCKS";
            string signatureOther = "//DSCKS/CCKSKhac";
            bool sellerSigner = string.IsNullOrEmpty(signer) || signer == "seller";

            XmlNode nodeDSCKS = xmlDocument.SelectSingleNode(signature);
            if (nodeDSCKS == null)
            {
                nodeDSCKS = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(nodeDSCKS);
            }

            // seller
            if (xmlDocument.SelectSingleNode(seller) == null)
            {
                // Unlike GenerateXMLSign, the slot is attached to DSCKS before the signature is
                // added; the resulting tree is the same.
                XmlElement nodeSaler = xmlDocument.CreateElement(defaultSignerBL);
                nodeDSCKS.AppendChild(nodeSaler);
                if (sellerSigner)
                {
                    nodeSaler.AppendChild(signedXml);
                }
            }
            else if (sellerSigner)
            {
                xmlDocument.SelectSingleNode(seller).AppendChild(signedXml);
            }

            // buyer
            if (xmlDocument.SelectSingleNode(buyer) == null)
            {
                XmlElement nodeBuyer = xmlDocument.CreateElement(defaultSignerBuyerBL);
                nodeDSCKS.AppendChild(nodeBuyer);
                if (!sellerSigner)
                {
                    nodeBuyer.AppendChild(signedXml);
                }
            }
            else if (!sellerSigner)
            {
                xmlDocument.SelectSingleNode(buyer).AppendChild(signedXml);
            }

            // signatureother
            if (xmlDocument.SelectSingleNode(signatureOther) == null)
            {
                XmlElement nodeOther = xmlDocument.CreateElement("CCKSKhac");
                nodeDSCKS.AppendChild(nodeOther);
            }
        }

        /// <summary>
        /// Seller-only placement into TCTTNhap with no buyer slot, so with a non-seller signer only
        /// empty slots are added and the signature itself is not inserted.
        /// </summary>
        private static void GenerateXMLSignThueTNCN(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            string seller = "//DSCKS/TCTTNhap";
            string signature = "//DSCKS";
            string signatureOther = "//DSCKS/CCKSKhac";
            bool sellerSigner = string.IsNullOrEmpty(signer) || signer == "seller";

            XmlNode nodeDSCKS = xmlDocument.SelectSingleNode(signature);
            if (nodeDSCKS == null)
            {
                nodeDSCKS = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(nodeDSCKS);
            }

            // seller
            if (xmlDocument.SelectSingleNode(seller) == null)
            {
                XmlElement nodeSaler = xmlDocument.CreateElement(defaultSignerTTNCN);
                nodeDSCKS.AppendChild(nodeSaler);
                if (sellerSigner)
                {
                    nodeSaler.AppendChild(signedXml);
                }
            }
            else if (sellerSigner)
            {
                xmlDocument.SelectSingleNode(seller).AppendChild(signedXml);
            }

            // signatureother
            if (xmlDocument.SelectSingleNode(signatureOther) == null)
            {
                XmlElement nodeOther = xmlDocument.CreateElement("CCKSKhac");
                nodeDSCKS.AppendChild(nodeOther);
            }
        }

        /// <summary>
        /// Seller-only placement into TChuc; as with TCTTNhap, a non-seller signer leaves only
        /// empty slots and the signature is not inserted.
        /// </summary>
        private static void GenerateXMLSignBkeThueTNCN(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            string seller = "//DSCKS/TChuc";
            string signature = "//DSCKS";
            string signatureOther = "//DSCKS/CCKSKhac";
            bool sellerSigner = string.IsNullOrEmpty(signer) || signer == "seller";

            XmlNode nodeDSCKS = xmlDocument.SelectSingleNode(signature);
            if (nodeDSCKS == null)
            {
                nodeDSCKS = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(nodeDSCKS);
            }

            // seller
            if (xmlDocument.SelectSingleNode(seller) == null)
            {
                XmlElement nodeSaler = xmlDocument.CreateElement(defaultSignerBkeTTNCN);
                nodeDSCKS.AppendChild(nodeSaler);
                if (sellerSigner)
                {
                    nodeSaler.AppendChild(signedXml);
                }
            }
            else if (sellerSigner)
            {
                xmlDocument.SelectSingleNode(seller).AppendChild(signedXml);
            }

            // signatureother
            if (xmlDocument.SelectSingleNode(signatureOther) == null)
            {
                XmlElement nodeOther = xmlDocument.CreateElement("CCKSKhac");
                nodeDSCKS.AppendChild(nodeOther);
            }
        }

        /// <summary>
        /// Reuses GenerateXMLSign with //ChangePassword as the root, so the DSCKS container is
        /// looked up or created under that element.
        /// </summary>
        private static void GenerateXMLSignChangpass(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            GenerateXMLSign(xmlDocument, signedXml, signer, "//ChangePassword");
        }

        /// <summary>
        /// Builds the same properties as AddProperties, but SignatureProperties stays inside
        /// QualifyingProperties; the DataObject Id is still "Object-" + signer, matching Sign's
        /// second reference.
        /// </summary>
        private static void AddPropertiesTT123(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate, string signer)
        {
            var objectElement = document.CreateElement("Object");
            objectElement.SetAttribute("Id", "Signinforid");
            var qualifyingPropertiesElement = document.CreateElement("QualifyingProperties");
            qualifyingPropertiesElement.SetAttribute("Target", "#" + signer);
            objectElement.AppendChild(qualifyingPropertiesElement);

            var signaturePropertiesElement = document.CreateElement("SignatureProperties");
            qualifyingPropertiesElement.AppendChild(signaturePropertiesElement);


            var signaturePropertyElement = document.CreateElement("SignatureProperty");
            signaturePropertyElement.SetAttribute("Id", "SignatureProperty-" + signer);
            signaturePropertyElement.SetAttribute("Target", "#" + signer);
            signaturePropertiesElement.AppendChild(signaturePropertyElement);

            var signingTimeElement = document.CreateElement("SigningTime");
            signingTimeElement.InnerText = DateTime.Now.ToString(DateTime.Now.ToString("yyyy-MM-dd") + "THH:mm:ss");
            signaturePropertyElement.AppendChild(signingTimeElement);


            var dataObject = new DataObject
            {
                Data = signaturePropertiesElement.SelectNodes("."),
                Id = "Object-" + signer
            };
            signedXml.AddObject(dataObject);
        }

        /// <summary>
        /// Seller-only placement into NNT under //DSCKS with no buyer slot and no CCKSKhac, so with
        /// a non-seller signer the signature is not inserted.
        /// </summary>
        private static void GenerateXMLSignTT123(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            string seller = "//DSCKS/NNT";
            bool sellerSigner = string.IsNullOrEmpty(signer) || signer == "seller";

            XmlNode nodeDSCKS = xmlDocument.SelectSingleNode("//DSCKS");
            if (nodeDSCKS == null)
            {
                nodeDSCKS = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(nodeDSCKS);
            }

            // seller
            if (xmlDocument.SelectSingleNode(seller) == null)
            {
                XmlElement nodeSaler = xmlDocument.CreateElement(defaultSignerTB);
                nodeDSCKS.AppendChild(nodeSaler);
                if (sellerSigner)
                {
                    nodeSaler.AppendChild(signedXml);
                }
            }
            else if (sellerSigner)
            {
                xmlDocument.SelectSingleNode(seller).AppendChild(signedXml);
            }
        }

        /// <summary>
        /// Places the signature in a CKSNNT element under TDiep instead of in a DSCKS container.
        /// </summary>
        private static void GenerateXMLSignMayTinhTien(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            string seller = "//TDiep//CKSNNT";
            bool sellerSigner = string.IsNullOrEmpty(signer) || signer == "seller";

            // A path without leading slashes resolves from the document node, so it matches only
            // when TDiep is the root element; otherwise a new TDiep is appended under the root.
            XmlNode nodeRoot = xmlDocument.SelectSingleNode("TDiep");
            if (nodeRoot == null)
            {
                nodeRoot = xmlDocument.CreateElement("TDiep");
                xmlDocument.DocumentElement.AppendChild(nodeRoot);
            }

            // "//TDiep//CKSNNT" searches the whole document, so an existing CKSNNT inside any
            // TDiep is reused.
            XmlNode nodeDSCKS = xmlDocument.SelectSingleNode(seller);
            // seller
            if (nodeDSCKS == null)
            {
                XmlElement nodeSaler = xmlDocument.CreateElement("CKSNNT");
                nodeRoot.AppendChild(nodeSaler);
                if (sellerSigner)
                {
                    nodeSaler.AppendChild(signedXml);
                }
            }
            else if (sellerSigner)
                nodeDSCKS.AppendChild(signedXml);
        }

    }

    /// <summary>
    /// Reads marker elements from an XmlDocument into a SignatureEiv and derives its type flags.
    /// The constructor captures the nodes; SetData or GetSetDataSignatureEiv must run before the
    /// flags mean anything, and GetSignatureEiv returns the object without recomputing.
    /// </summary>
    public class ConCreteBuilder : IBuilder
    {
        /// <summary>
        /// One SignatureEiv per builder, handed out by reference, so later SetData calls update the
        /// object callers already hold.
        /// </summary>
        private SignatureEiv _sigEiv = new SignatureEiv();
        public ConCreteBuilder(XmlDocument xmldoc)
        {
            SetDataXML(xmldoc);
        }
        /// <summary>
        /// Each lookup searches the whole document and keeps only the first match; an absent
        /// element leaves null, which SetData treats as not being that type.
        /// </summary>
        private void SetDataXML(XmlDocument xmldoc)
        {
            _sigEiv.nodeTT68 = xmldoc.SelectSingleNode("//DLHDon");
            _sigEiv.toKhai = xmldoc.SelectSingleNode("//TKhai");
            _sigEiv.tBao = xmldoc.SelectSingleNode("//DLTBao");
            _sigEiv.ttTHDL = xmldoc.SelectSingleNode("//DLBTHop/TTChung/LHHoa");
            _sigEiv.bienLai = xmldoc.SelectSingleNode("//DLBLai");
            _sigEiv.chungTu = xmldoc.SelectSingleNode("//DLCTu");
            _sigEiv.bkeChungTu = xmldoc.SelectSingleNode("//DLBTHop/TTChung/TCCTTNhap");
            _sigEiv.xmlTDiep = xmldoc.SelectSingleNode("//TDiep");
        }

        public void SetData()
        {
            // Any of TKhai, DLTBao or the LHHoa child of DLBTHop/TTChung marks the notice or
            // declaration type.
            _sigEiv.isTBaoToKhai = _sigEiv.toKhai != null || _sigEiv.tBao != null || _sigEiv.ttTHDL != null;
            _sigEiv.isBienLai = _sigEiv.bienLai != null;
            _sigEiv.isChungTuTNCN = _sigEiv.chungTu != null;
            _sigEiv.isBkeChungTuTNCN = _sigEiv.bkeChungTu != null;

            // Starting the XPath with // makes it search the whole document, not just below TDiep;
            // xmlTDiep only decides whether the lookup runs.
            var xmlTDiepMLTDiep = _sigEiv.xmlTDiep?.SelectSingleNode("//TTChung/MLTDiep");

            if (xmlTDiepMLTDiep != null)
            {
                // Substring tests on the message code: text containing "1007" sets isMTTMulti, and
                // text containing "206" sets isMTTSingle.
                _sigEiv.isMTTMulti = xmlTDiepMLTDiep.InnerText.Contains("1007");
                _sigEiv.isMTTSingle = xmlTDiepMLTDiep.InnerText.Contains("206");
                // A multi code is rewritten to "206" in the document itself, so the signed output
                // carries 206. A second SetData call then sees "206" and flips the flags to
                // isMTTSingle true and isMTTMulti false.
                if (_sigEiv.isMTTMulti)
                    xmlTDiepMLTDiep.InnerText = "206"; // Ky TDiep uyen nhiem
            }

            // The "Id" attribute wins; "id" is consulted only when "Id" is missing or empty.
            string DataId = _sigEiv.nodeTT68?.Attributes["Id"]?.Value;
            _sigEiv.DataId = string.IsNullOrEmpty(DataId) ? _sigEiv.nodeTT68?.Attributes["id"]?.Value : DataId;

            // TT32 means no DLHDon and none of the typed flags; isMTTMulti on its own does not
            // block it.
            _sigEiv.isSignTT32 = _sigEiv.nodeTT68 == null && _sigEiv.isTBaoToKhai == false && _sigEiv.isBienLai == false && _sigEiv.isChungTuTNCN == false && _sigEiv.isBkeChungTuTNCN == false && _sigEiv.isMTTSingle == false;
            // Uses the local DataId, which reads only the "Id" attribute, so an element with only
            // id="data92" is not flagged TT92 even though DataId still holds "data92".
            _sigEiv.isSignTT92 = DataId == "data92";
            _sigEiv.isSignTT78 = _sigEiv.DataId == "data78" || _sigEiv.DataId == "data123" ||
                _sigEiv.isTBaoToKhai || _sigEiv.isBienLai || _sigEiv.isChungTuTNCN || _sigEiv.isBkeChungTuTNCN || _sigEiv.isMTTSingle;
            // Tested only when DLHDon exists, but the // path searches the whole document for
            // NewPassword.
            _sigEiv.isChangePassWord = _sigEiv.nodeTT68?.SelectSingleNode("//NewPassword") != null;


        }

        /// <summary>
        /// Recomputes the flags on every call and returns the same shared instance.
        /// </summary>
        public SignatureEiv GetSetDataSignatureEiv()
        {
            SetData();
            return _sigEiv;
        }
        public SignatureEiv GetSignatureEiv()
        {
            return _sigEiv;
        }
    }

    /// <summary>
    /// Thin wrapper around an IBuilder; the SignatureEiv property must be set before SetData or
    /// GetSetDataSignatureEiv is called, otherwise _sigEiv is null.
    /// </summary>
    public class DirectorSignatureEiv
    {
        private IBuilder _sigEiv;
        public IBuilder SignatureEiv
        {
            set { _sigEiv = value; }
        }
        public void SetData()
        {
            _sigEiv.SetData();
        }
        /// <summary>
        /// Runs the builder's SetData twice, once here and once inside the builder's
        /// GetSetDataSignatureEiv. With ConCreteBuilder and an MLTDiep of "1007", the first pass
        /// sets isMTTMulti and rewrites the code to "206"; the second sets isMTTSingle true and
        /// isMTTMulti false, which is what the caller receives.
        /// </summary>
        public SignatureEiv GetSetDataSignatureEiv()
        {
            SetData();
            return _sigEiv.GetSetDataSignatureEiv();
        }
    }

    /// <summary>
    /// Holds nodes found in the document and the flags derived from them; Sign reads isTBaoToKhai,
    /// isBienLai, isChungTuTNCN, isBkeChungTuTNCN, isMTTSingle and isChangePassWord to pick the Id
    /// prefix, properties builder and placement.
    /// </summary>
    public class SignatureEiv
    {
        /// <summary>
        /// First DLHDon element in the document; its Id or id attribute supplies DataId.
        /// </summary>
        public XmlNode nodeTT68;

        public XmlNode toKhai { get; set; }
        public XmlNode tBao { get; set; }
        public XmlNode ttTHDL { get; set; }
        public XmlNode bienLai { get; set; }
        public XmlNode chungTu { get; set; }
        public XmlNode bkeChungTu { get; set; }

        public XmlNode xmlTDiep { get; set; }

        public bool isTBaoToKhai { get; set; }
        public bool isBienLai { get; set; }
        public bool isChungTuTNCN { get; set; }
        public bool isBkeChungTuTNCN { get; set; }
        public bool isMTTSingle { get; set; }
        public bool isMTTMulti { get; set; }
        public bool isSignTT32 { get; set; }
        public bool isSignTT92 { get; set; }
        public bool isSignTT78 { get; set; }
        public bool isChangePassWord { get; set; }
        public string DataId { get; set; }

    }
    #region TT92
    /// <summary>
    /// Alternative signing path with one reference to the document, a fixed Signature Id ("NBan" or
    /// "NMua"), and a properties block carrying the certificate digest, issuer and serial number.
    /// </summary>
    public static class SignatureHelper92
    {
        private const string defaultSigner = "NBan";
        private const string defaultSignerBuyer = "NMua";

        private const string SignaturePropertiesId = "SignedProperties";

        public static string Sign92(X509Certificate2 signingCertificate, XmlDocument xmlDocument, string uri, string signer)
        {
            // Appends "92" to the target, so "#data" becomes "#data92"; an element with that Id
            // must exist.
            uri += "92";

            SignedXml signedXml = new SignedXml(xmlDocument);
            // Unlike Sign, the Id has no suffix, so two signatures by the same side in one
            // document would share an Id.
            signedXml.Signature.Id = string.IsNullOrEmpty(signer) || signer == "seller" ? SignatureHelper92.defaultSigner : SignatureHelper92.defaultSignerBuyer;
            signedXml.SigningKey = signingCertificate.PrivateKey;

            Reference reference = new Reference { Uri = uri };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);

            KeyInfo keyInfo = new KeyInfo();
            // KeyInfo carries only the certificate, with no subject-name clause.
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXml.KeyInfo = keyInfo;

            // The DataObject is added before ComputeSignature so that it appears in the output
            // Signature element.
            SignatureHelper92.AddProperties(xmlDocument, signedXml, signingCertificate, signedXml.Signature.Id);

            signedXml.ComputeSignature();

            XmlElement xmlSignature = signedXml.GetXml();
            SignatureHelper92.GenerateXMLSign(xmlDocument, xmlSignature, signer);

            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Builds SignatureProperties holding SigningTime and SigningCertificate (the certificate
        /// digest, issuer name and serial number) and adds it as DataObject "datasign".
        /// </summary>
        private static void AddProperties(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate, string signer)
        {
            // Takes the first NLap element, falling back to TDLap and then NTBAO; if none exists,
            // NLap stays null and reading InnerText below throws a NullReferenceException.
            var NLap = document.GetElementsByTagName("NLap")[0];
            if (NLap == null)
                NLap = document.GetElementsByTagName("TDLap")[0];

            if (NLap == null)
                NLap = document.GetElementsByTagName("NTBAO")[0];

            var objectElement = document.CreateElement("Object");
            var qualifyingPropertiesElement = document.CreateElement("QualifyingProperties");
            qualifyingPropertiesElement.SetAttribute("Target", "#" + signer);
            objectElement.AppendChild(qualifyingPropertiesElement);

            var signaturePropertiesElement = document.CreateElement("SignatureProperties");
            qualifyingPropertiesElement.AppendChild(signaturePropertiesElement);
            objectElement.AppendChild(signaturePropertiesElement);

            var signaturePropertyElement = document.CreateElement("SignatureProperty");
            signaturePropertyElement.SetAttribute("Id", "SignatureProperty-" + signer);
            signaturePropertyElement.SetAttribute("Target", "#" + signer);
            signaturePropertiesElement.AppendChild(signaturePropertyElement);

            var signingTimeElement = document.CreateElement("SigningTime");
            // The element's text becomes the leading part of a custom format string, so digits and
            // dashes pass through literally and the current time is appended after "T"; any
            // letters in that text that are format specifiers would be replaced.
            signingTimeElement.InnerText = DateTime.Now.ToString(NLap.InnerText + "THH:mm:ss");
            signaturePropertyElement.AppendChild(signingTimeElement);

            var signingCertificateElement = document.CreateElement("SigningCertificate");
            signaturePropertyElement.AppendChild(signingCertificateElement);

            var certElement = document.CreateElement("Cert");
            signingCertificateElement.AppendChild(certElement);

            var certDigestElement = document.CreateElement("CertDigest");
            certElement.AppendChild(certDigestElement);

            // The certificate-digest elements are in the XML-DSig namespace, while their container
            // elements have no namespace.
            var digestMethodElement = document.CreateElement("DigestMethod", "http://www.w3.org/2000/09/xmldsig#");
            var algorithmAttribute = document.CreateAttribute("Algorithm");
            algorithmAttribute.InnerText = "http://www.w3.org/2000/09/xmldsig#sha1";
            digestMethodElement.Attributes.Append(algorithmAttribute);
            certDigestElement.AppendChild(digestMethodElement);

            var digestValueElement = document.CreateElement("DigestValue", "http://www.w3.org/2000/09/xmldsig#");
            // GetCertHash returns the SHA-1 hash of the certificate's encoding, which matches the
            // sha1 Algorithm attribute above.
            digestValueElement.InnerText = Convert.ToBase64String(signingCertificate.GetCertHash());
            certDigestElement.AppendChild(digestValueElement);

            var issuerSerialElement = document.CreateElement("IssuerSerial");
            certElement.AppendChild(issuerSerialElement);

            var x509IssuerNameElement = document.CreateElement("X509IssuerName", "http://www.w3.org/2000/09/xmldsig#");
            x509IssuerNameElement.InnerText = signingCertificate.Issuer;
            issuerSerialElement.AppendChild(x509IssuerNameElement);

            var x509SerialNumberElement = document.CreateElement("X509SerialNumber", "http://www.w3.org/2000/09/xmldsig#");
            // SerialNumber is the hexadecimal string form of the serial, not a decimal number.
            x509SerialNumberElement.InnerText = signingCertificate.SerialNumber;
            issuerSerialElement.AppendChild(x509SerialNumberElement);

            var dataObject = new DataObject
            {
                Data = signaturePropertiesElement.SelectNodes("."),
                Id = "datasign"
            };
            signedXml.AddObject(dataObject);
        }

        /// <summary>
        /// Same slot scheme as SignatureHelper78.GenerateXMLSign, but with document-wide //DSCKS
        /// paths, and DSCKS is appended under the root element when absent.
        /// </summary>
        private static void GenerateXMLSign(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            bool sellerSigner = string.IsNullOrEmpty(signer) || signer == "seller";

            XmlNode nodeDSCKS = xmlDocument.SelectSingleNode("//DSCKS");
            if (nodeDSCKS == null)
            {
                nodeDSCKS = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(nodeDSCKS);
            }

            // seller
            if (xmlDocument.SelectSingleNode("//DSCKS/NBan") == null)
            {
                XmlElement nodeSaler = xmlDocument.CreateElement(defaultSigner);
                nodeDSCKS.AppendChild(nodeSaler);
                if (sellerSigner)
                {
                    nodeSaler.AppendChild(signedXml);
                }
            }
            else if (sellerSigner)
            {
                xmlDocument.SelectSingleNode("//DSCKS/NBan").AppendChild(signedXml);
            }

            // buyer
            if (xmlDocument.SelectSingleNode("//DSCKS/NMua") == null)
            {
                XmlElement nodeBuyer = xmlDocument.CreateElement(defaultSignerBuyer);
                nodeDSCKS.AppendChild(nodeBuyer);
                if (!sellerSigner)
                {
                    nodeBuyer.AppendChild(signedXml);
                }
            }
            else if (!sellerSigner)
            {
                xmlDocument.SelectSingleNode("//DSCKS/NMua").AppendChild(signedXml);
            }

            // signatureother
            if (xmlDocument.SelectSingleNode("//DSCKS/CCKSKhac") == null)
            {
                XmlElement nodeOther = xmlDocument.CreateElement("CCKSKhac");
                nodeDSCKS.AppendChild(nodeOther);
            }

        }
    }
    #endregion
    #endregion


}
