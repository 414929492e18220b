/*
 * Writes an invoice-style XML file with an Id-bearing data element and empty signer slots,
 * registers it in nConst.listFileLocal and asks signxml to sign the DLHDon element into
 * DSCKS/NBan. The placed signature must carry SigningTime, verify against the user certificate and
 * stop verifying once a signed value changes; an unregistered path, a document without the target
 * slot and an unknown serial are refused.
 */
using dalbeLix.Common;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Xunit;

namespace dalbeLix.Tests
{
    [Collection("host")]
    public class SignXmlTests
    {
        readonly HostFixture fixture;

        public SignXmlTests(HostFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Signxml_signs_into_cks_place_and_detects_tampering()
        {
            string xmlPath = Path.Combine(fixture.Dir, "hoadon.xml");
            File.WriteAllText(xmlPath, "<HDon><DLHDon Id=\"data\"><TTChung><SHDon>15</SHDon></TTChung><NDHDon><Ten>Công ty A</Ten></NDHDon></DLHDon><DSCKS><NBan/><NMua/></DSCKS></HDon>");
            nConst.listFileLocal.Add(xmlPath);
            JObject result = fixture.Post("signxml", new { serinumber = fixture.User.SerialNumber, filePath = xmlPath, dataBV = new[] { "DLHDon" }, cks = "DSCKS/NBan" });
            Assert.True(200 == (int)result["status"], (string)result["message"]);

            var doc = new XmlDocument() { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String((string)result["data"])));
            // local-name() matches the Signature element whatever namespace it is in.
            var signature = (XmlElement)doc.SelectSingleNode("/HDon/DSCKS/NBan/*[local-name()='Signature']");
            Assert.Contains("SigningTime", signature.InnerXml);
            Assert.True(Verify(doc, signature));
            // SHDon lies inside the signed DLHDon element, so changing 15 to 16 must break the
            // reference digest.
            doc.SelectSingleNode("//SHDon").InnerText = "16";
            Assert.False(Verify(doc, signature));

            // A file the user did not pick in getFileLocal is not read.
            string otherPath = Path.Combine(fixture.Dir, "other.xml");
            File.Copy(xmlPath, otherPath);
            result = fixture.Post("signxml", new { serinumber = fixture.User.SerialNumber, filePath = otherPath, dataBV = new[] { "DLHDon" }, cks = "DSCKS/NBan" });
            Assert.Equal(500, (int)result["status"]);
            Assert.Null((string)result["data"]);
            result = fixture.Post("signxml", new { serinumber = fixture.User.SerialNumber, dataFile = Convert.ToBase64String(Encoding.UTF8.GetBytes("<HDon/>")), dataBV = new[] { "HDon" }, cks = "DSCKS" });
            Assert.Equal(500, (int)result["status"]);
            result = fixture.Post("signxml", new { serinumber = "0BADC0DE", dataBV = new[] { "DLHDon" }, cks = "DSCKS/NBan" });
            Assert.Equal(301, (int)result["status"]);
        }

        bool Verify(XmlDocument doc, XmlElement signature)
        {
            // The SignedXml is built on the live document, so references resolve against its
            // current content, including the SHDon edit.
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            // Passing true checks the signature with the certificate's key only, with no chain
            // validation.
            return signedXml.CheckSignature(fixture.User, true);
        }
    }
}
