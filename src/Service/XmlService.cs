using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace dalbeLix.Service
{
    public class XmlService
    {
        /// <summary>
        /// Ký hóa đơn XML (base64 UTF-8) theo TT78: chữ ký XML-DSig RSA-SHA256 tham chiếu Id của thẻ stateSource
        /// và thời điểm ký signingDate, đặt trong thẻ tag thuộc positionXml; attr trả về Id được ký.
        /// </summary>
        public string SignXmlTT78(string dataFile, string stateSource, string positionXml, string tag, ref string attr, DateTime dateTimeRequest, string signingDate, string path, X509Certificate2 cert, bool saveFile)
        {
            // Decodes a base64 UTF-8 XML document and signs one element, found by its Id, with
            // XML-DSig RSA-SHA256 together with a signing-time object. The Signature element is
            // inserted into the document, which is returned as base64 UTF-8 and is also saved to
            // path when saveFile is set. One set of dateTimeRequest ticks builds the fallback
            // element Id, the Signature Id and the signing-time object Id.
            XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(dataFile)));
            // Only the first element named stateSource is signed; when there is none, the indexer
            // gives null and GetAttribute throws.
            XmlElement source = (XmlElement)doc.GetElementsByTagName(stateSource)[0];
            attr = source.GetAttribute("Id");
            // A missing Id reads as an empty string and is replaced by stateSource plus ticks:
            // "Data" with ticks 5000 gives Data5000.
            if (attr == "")
            {
                attr = stateSource + dateTimeRequest.Ticks;
                source.SetAttribute("Id", attr);
            }

            string signatureId = "sig" + dateTimeRequest.Ticks;
            string signingTimeId = "SigningTime" + dateTimeRequest.Ticks;
            // SigningKey is null for a certificate without an RSA private key, and
            // ComputeSignature then throws.
            SignedXml signedXml = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
            signedXml.Signature.Id = signatureId;
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            // The reference has no enveloped-signature transform, so the element is digested as it
            // stands before the Signature is added.
            signedXml.AddReference(new Reference("#" + attr) { DigestMethod = SignedXml.XmlDsigSHA256Url });

            // The signing time sits in a SignatureProperties object that targets the Signature's
            // own Id and is covered by a second reference, so signingDate is part of what is
            // signed.
            XmlElement properties = doc.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl);
            XmlElement property = (XmlElement)properties.AppendChild(doc.CreateElement("SignatureProperty", SignedXml.XmlDsigNamespaceUrl));
            property.SetAttribute("Target", "#" + signatureId);
            property.AppendChild(doc.CreateElement("SigningTime")).InnerText = signingDate;
            signedXml.AddObject(new DataObject(signingTimeId, null, null, properties));
            signedXml.AddReference(new Reference("#" + signingTimeId) { DigestMethod = SignedXml.XmlDsigSHA256Url });

            KeyInfoX509Data x509Data = new KeyInfoX509Data(cert);
            x509Data.AddSubjectName(cert.Subject);
            signedXml.KeyInfo.AddClause(x509Data);
            signedXml.ComputeSignature();

            // The Signature goes into the first positionXml element, or into a new one appended to
            // the root. Inside it, it goes into the child matched by the XPath in tag, which is
            // created when absent.
            XmlNode position = doc.GetElementsByTagName(positionXml)[0] ?? doc.DocumentElement.AppendChild(doc.CreateElement(positionXml));
            XmlNode place = position.SelectSingleNode(tag) ?? position.AppendChild(doc.CreateElement(tag));
            // ComputeSignature has already run, so the inserted Signature element is not itself
            // part of either digest.
            place.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            if (saveFile)
                doc.Save(path);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.OuterXml));
        }
    }
}
