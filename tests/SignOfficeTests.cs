/*
 * Builds a minimal Word package in memory, posts it base64 as dataFile to signooxml, and unpacks
 * the reply to check that the document part is unchanged, the root relationships point to a
 * signature origin, sig1.xml holds a valid XML signature by the user certificate, and each
 * manifest reference's SHA-256 digest matches the part it names. It then checks that an
 * unregistered filePath and an unknown serial are refused.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace dalbeLix.Tests
{
    [Collection("host")]
    public class SignOfficeTests
    {
        readonly HostFixture fixture;

        public SignOfficeTests(HostFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Signooxml_adds_package_signature_over_unchanged_parts()
        {
            const string documentXml = "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Hợp đồng</w:t></w:r></w:p></w:body></w:document>";
            var docx = new MemoryStream();
            using (var zip = new ZipArchive(docx, ZipArchiveMode.Create))
            {
                AddEntry(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
                AddEntry(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                AddEntry(zip, "word/document.xml", documentXml);
            }
            // The ZipArchive has been disposed by now, which wrote the central directory and
            // closed the MemoryStream; ToArray still works on a closed MemoryStream.
            JObject result = fixture.Post("signooxml", new { serinumber = fixture.User.SerialNumber, dataFile = Convert.ToBase64String(docx.ToArray()) });
            Assert.True(200 == (int)result["status"], (string)result["message"]);

            using (var zip = new ZipArchive(new MemoryStream(Convert.FromBase64String((string)result["data"]))))
            {
                Assert.Equal(documentXml, Text(zip, "word/document.xml"));
                Assert.Contains("digital-signature/origin", Text(zip, "_rels/.rels"));
                Assert.Contains("sig1.xml", Text(zip, "_xmlsignatures/_rels/origin.sigs.rels"));
                // Whitespace is kept so the XML canonicalized for checking matches what was
                // signed.
                var signature = new XmlDocument() { PreserveWhitespace = true };
                signature.LoadXml(Text(zip, "_xmlsignatures/sig1.xml"));
                var signedXml = new SignedXml(signature);
                signedXml.LoadXml(signature.DocumentElement);
                // Passing true checks the signature against the certificate's key only, without
                // validating its chain.
                Assert.True(signedXml.CheckSignature(fixture.User, true));

                // The foreach casts every child to XmlElement, so the manifest must hold exactly
                // two Reference elements and no whitespace or other nodes.
                XmlNodeList references = signature.GetElementsByTagName("Manifest", SignedXml.XmlDsigNamespaceUrl)[0].ChildNodes;
                Assert.Equal(2, references.Count);
                foreach (XmlElement reference in references)
                {
                    // A URI such as /word/document.xml?ContentType=... loses its leading slash and
                    // query to become the entry name word/document.xml; every URI must contain
                    // '?', or the Substring length goes negative and throws. The reference's last
                    // child is its DigestValue.
                    string uri = reference.GetAttribute("URI");
                    using (var sha256 = SHA256.Create())
                    using (Stream part = zip.GetEntry(uri.Substring(1, uri.IndexOf('?') - 1)).Open())
                        Assert.Equal(Convert.ToBase64String(sha256.ComputeHash(part)), reference.LastChild.InnerText);
                }
            }

            // A file the user did not pick in getFileLocal is not read.
            string otherPath = Path.Combine(fixture.Dir, "other.docx");
            // The file is written but its path is never added to nConst.listFileLocal.
            File.WriteAllBytes(otherPath, docx.ToArray());
            result = fixture.Post("signooxml", new { serinumber = fixture.User.SerialNumber, filePath = otherPath });
            Assert.Equal(500, (int)result["status"]);
            Assert.Null((string)result["data"]);
            // An unknown serial is answered with 301 here, not the 404 that SignHash gives.
            result = fixture.Post("signooxml", new { serinumber = "0BADC0DE", dataFile = "" });
            Assert.Equal(301, (int)result["status"]);
        }

        static void AddEntry(ZipArchive zip, string name, string text)
        {
            // In Create mode only one entry can be open for writing, so the writer is disposed,
            // closing the entry, before the next entry is added; StreamWriter writes UTF-8 without
            // a byte order mark.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write(text);
        }

        static string Text(ZipArchive zip, string name)
        {
            using (var reader = new StreamReader(zip.GetEntry(name).Open(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
