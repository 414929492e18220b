// Stand-in for NEACSignLib, which no registry here serves: PEM export of a certificate and OOXML package signing
// (an OPC digital signature, ECMA-376 Part 2, written with ZipArchive and SignedXml).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace NEACSignLib.Certificates
{
    public class CertificateVerify
    {
        public string ExportToPem(X509Certificate2 cert)
        {
            return "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(cert.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----";
        }
    }
}

namespace NEACSignLib.Office
{
    public class OfficeSignature
    {
        const string DigitalSignature = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/";
        const string SignaturePart = "_xmlsignatures/sig1.xml";

        public X509Certificate2 DigitalSignatureCertificate { get; set; }

        /// <summary>Adds an OPC signature whose manifest covers every part of the package.</summary>
        public byte[] ApplyDigitalSignature(byte[] package)
        {
            var output = new MemoryStream();
            output.Write(package, 0, package.Length);
            using (var zip = new ZipArchive(output, ZipArchiveMode.Update, true))
            {
                XmlDocument types = Read(zip, "[Content_Types].xml");
                AddChild(types.DocumentElement, "Default", "Extension", "sigs", "ContentType", "application/vnd.openxmlformats-package.digital-signature-origin");
                AddChild(types.DocumentElement, "Override", "PartName", "/" + SignaturePart, "ContentType", "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
                Write(zip, "[Content_Types].xml", types);
                XmlDocument rels = Read(zip, "_rels/.rels");
                AddChild(rels.DocumentElement, "Relationship", "Id", "rIdSignatureOrigin", "Type", DigitalSignature + "origin", "Target", "_xmlsignatures/origin.sigs");
                Write(zip, "_rels/.rels", rels);

                var doc = new XmlDocument();
                XmlElement content = doc.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);
                XmlElement manifest = AddChild(content, "Manifest");
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.FullName != "[Content_Types].xml" && !e.FullName.EndsWith("/")).ToList())
                {
                    XmlElement reference = AddChild(manifest, "Reference", "URI", "/" + entry.FullName + "?ContentType=" + ContentType(types, entry.FullName));
                    AddChild(reference, "DigestMethod", "Algorithm", SignedXml.XmlDsigSHA256Url);
                    using (Stream part = entry.Open())
                    using (SHA256 sha256 = SHA256.Create())
                        AddChild(reference, "DigestValue").InnerText = Convert.ToBase64String(sha256.ComputeHash(part));
                }
                XmlElement property = AddChild(AddChild(content, "SignatureProperties"), "SignatureProperty", "Id", "idSignatureTime", "Target", "#idPackageSignature");
                XmlElement time = (XmlElement)property.AppendChild(doc.CreateElement("mdssi", "SignatureTime", "http://schemas.openxmlformats.org/package/2006/digital-signature"));
                AddChild(time, "Format").InnerText = "YYYY-MM-DDThh:mm:ssTZD";
                AddChild(time, "Value").InnerText = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

                var signedXml = new SignedXml(doc) { SigningKey = DigitalSignatureCertificate.GetRSAPrivateKey() };
                signedXml.Signature.Id = "idPackageSignature";
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                signedXml.AddObject(new DataObject { Id = "idPackageObject", Data = content.ChildNodes });
                signedXml.AddReference(new Reference("#idPackageObject") { Type = "http://www.w3.org/2000/09/xmldsig#Object", DigestMethod = SignedXml.XmlDsigSHA256Url });
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(DigitalSignatureCertificate));
                signedXml.ComputeSignature();

                var signature = new XmlDocument();
                signature.AppendChild(signature.ImportNode(signedXml.GetXml(), true));
                Write(zip, SignaturePart, signature);
                zip.CreateEntry("_xmlsignatures/origin.sigs");
                var originRels = new XmlDocument();
                originRels.LoadXml("<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"/>");
                AddChild(originRels.DocumentElement, "Relationship", "Id", "rIdSignature", "Type", DigitalSignature + "signature", "Target", "sig1.xml");
                Write(zip, "_xmlsignatures/_rels/origin.sigs.rels", originRels);
            }
            return output.ToArray();
        }

        static string ContentType(XmlDocument types, string part)
        {
            string extension = Path.GetExtension(part).TrimStart('.');
            return types.DocumentElement.ChildNodes.OfType<XmlElement>()
                .OrderBy(type => type.LocalName == "Override" ? 0 : 1)
                .First(type => string.Equals(type.GetAttribute("PartName"), "/" + part, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type.GetAttribute("Extension"), extension, StringComparison.OrdinalIgnoreCase))
                .GetAttribute("ContentType");
        }

        static XmlElement AddChild(XmlElement parent, string name, params string[] attributes)
        {
            XmlElement child = parent.OwnerDocument.CreateElement(parent.Prefix, name, parent.NamespaceURI);
            for (int i = 0; i < attributes.Length; i += 2)
                child.SetAttribute(attributes[i], attributes[i + 1]);
            return (XmlElement)parent.AppendChild(child);
        }

        static XmlDocument Read(ZipArchive zip, string name)
        {
            var doc = new XmlDocument() { PreserveWhitespace = true };
            using (Stream stream = zip.GetEntry(name).Open())
                doc.Load(stream);
            return doc;
        }

        static void Write(ZipArchive zip, string name, XmlDocument doc)
        {
            using (Stream stream = (zip.GetEntry(name) ?? zip.CreateEntry(name)).Open())
            {
                stream.SetLength(0);
                doc.PreserveWhitespace = true;
                doc.Save(stream);
            }
        }
    }
}
