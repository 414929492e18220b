/*
 * Drives the running SignHost over HTTP: listing store certificates, signing caller-supplied
 * hashes, CORS handling for listed and unlisted origins, the waiting form's error reporting when
 * start fails, and the CA signature check in DigitalCertificate. Each test reads the JSON status
 * and data fields from the fixture's Post helper and checks them against the fixture's user
 * certificate and CA.
 */
using dalbeLix.Certificates;
using dalbeLix.Forms;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace dalbeLix.Tests
{
    [Collection("host")]
    public class HubClientTests
    {
        readonly HostFixture fixture;

        public HubClientTests(HostFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void GetCert_lists_store_certificate_with_key()
        {
            JObject result = fixture.Post("GetCert", new { });
            Assert.Equal(200, (int)result["status"]);
            // Single requires exactly one listed entry with the user's serial, so a duplicate or
            // missing entry fails the test too.
            JToken cert = result["data"].Single(c => (string)c["serinumber"] == fixture.User.SerialNumber);
            Assert.Equal(fixture.User.Subject, (string)cert["subjectDN"]);
            // PEM output is wrapped, so line breaks are removed before looking for a 60-character
            // prefix of the base64 DER.
            Assert.Contains(Convert.ToBase64String(fixture.User.RawData).Substring(0, 60), ((string)cert["pemCert"]).Replace("\r\n", ""));
        }

        [Fact]
        public void SignHash_signs_each_hash_and_answers_404_for_unknown_serial()
        {
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("hóa đơn"));
            // Each hash entry pairs an id Ma with a base64 digest DLieuHash; the returned CKy must
            // be a PKCS#1 v1.5 RSA signature over that SHA-256 digest, so the host has to sign the
            // digest as given rather than hash it again.
            JObject result = fixture.Post("SignHash", new { serinumber = fixture.User.SerialNumber, hash = new[] { new { Ma = "1", DLieuHash = Convert.ToBase64String(hash) } } });
            Assert.Equal(200, (int)result["status"]);
            byte[] signature = Convert.FromBase64String((string)result["data"][0]["CKy"]);
            Assert.True(fixture.User.GetRSAPublicKey().VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // An unknown serial with an empty hash list yields 404 and a message naming the
            // serial.
            result = fixture.Post("SignHash", new { serinumber = "0BADC0DE", hash = new object[0] });
            Assert.Equal(404, (int)result["status"]);
            Assert.Contains("0BADC0DE", (string)result["message"]);
        }

        [Fact]
        public void Cors_answers_preflight_and_marks_post_only_for_listed_origins()
        {
            var preflight = Preflight("http://localhost");
            HttpResponseMessage response = fixture.Client.SendAsync(preflight).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("http://localhost", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("content-type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
            // An unlisted origin's preflight carries no Access-Control-Allow-Origin header.
            Assert.False(fixture.Client.SendAsync(Preflight("http://example.test")).Result.Headers.Contains("Access-Control-Allow-Origin"));

            foreach (string origin in new[] { "http://localhost", "http://example.test" })
            {
                var post = new HttpRequestMessage(HttpMethod.Post, "GetCert") { Content = new StringContent("") };
                post.Headers.Add("Origin", origin);
                // Only the header is checked here, so the empty GetCert body does not matter.
                Assert.Equal(origin == "http://localhost", fixture.Client.SendAsync(post).Result.Headers.Contains("Access-Control-Allow-Origin"));
            }
        }

        static HttpRequestMessage Preflight(string origin)
        {
            var preflight = new HttpRequestMessage(HttpMethod.Options, "SignHash");
            preflight.Headers.Add("Origin", origin);
            preflight.Headers.Add("Access-Control-Request-Method", "POST");
            preflight.Headers.Add("Access-Control-Request-Headers", "content-type");
            return preflight;
        }

        [Fact]
        public void Waiting_form_hands_a_failed_start_to_its_caller()
        {
            // The fixture's host holds port 32001, so a second start fails.
            using (var waiting = new frm_Waiting(new SignHost().Start))
            {
                // ShowDialog blocks until the form closes, so the test relies on the form closing
                // itself after the start delegate fails.
                waiting.ShowDialog();
                Assert.NotNull(waiting.Error);
            }
        }

        [Fact]
        public void VerifyCertFromcaCert_accepts_only_the_issuing_ca()
        {
            // The user certificate was issued with fixture.Ca's key in the fixture's Issue call.
            Assert.True(DigitalCertificate.verifyCertFromcaCert(fixture.User, fixture.Ca));
            // Same subject name, other key: the signature check must refuse it.
            Assert.False(DigitalCertificate.verifyCertFromcaCert(fixture.User, fixture.MakeCa("otherca")));
        }
    }
}
