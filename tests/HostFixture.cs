/*
 * Sets up, once per test collection, a temporary directory that doubles as XDG_CONFIG_HOME, makes
 * a CA and a user certificate with openssl, imports the user certificate and key with certmgr,
 * lists the CA in nConst.listCaCert and starts a SignHost. External commands run through Run with
 * Dir as working directory, so their files land there, and any nonzero exit fails the test with
 * the command's output. Dispose stops the host, then deletes the directory.
 */
using dalbeLix;
using dalbeLix.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace dalbeLix.Tests
{
    /// <summary>
    /// A scratch certificate store (XDG_CONFIG_HOME) holding a user certificate with its key, issued by a CA
    /// that the store does not trust but the CA feed lists, and the program's SignHost listening on 127.0.0.1:32001.
    /// </summary>
    public class HostFixture : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dalbeLix-tests-" + Guid.NewGuid().ToString("N"));
        public readonly X509Certificate2 Ca, User;
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:32001/api/HubClient/") };
        readonly SignHost host = new SignHost();

        public HostFixture()
        {
            Directory.CreateDirectory(Dir);
            // Must come before the certmgr calls: child processes inherit this variable, so the
            // store they write lives inside Dir.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            Ca = MakeCa("ca");
            User = Issue("user", "ca", "/CN=Nguyễn Văn A/O=Test");
            Run("openssl", "pkcs12 -export -in user.crt -inkey user.key -out user.pfx -passout pass:pw -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            Run("certmgr", "-add -c My user.crt");
            Run("certmgr", "-importKey -c -p pw My user.pfx");
            // The CA goes only into the program's list, not into the store.
            nConst.listCaCert.Add(Ca);
            host.Start();
        }

        public X509Certificate2 MakeCa(string name)
        {
            // Every CA gets the subject CN=Test-CA whatever its name; -nodes leaves the key
            // unencrypted so Issue can sign with it without a passphrase.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout " + name + ".key -out " + name + ".crt -days 30 -subj /CN=Test-CA");
            return new X509Certificate2(Path.Combine(Dir, name + ".crt"));
        }

        public X509Certificate2 Issue(string name, string ca, string subject)
        {
            Run("openssl", "req -newkey rsa:2048 -nodes -utf8 -keyout " + name + ".key -out " + name + ".csr -subj \"" + subject + "\"");
            Run("openssl", "x509 -req -in " + name + ".csr -CA " + ca + ".crt -CAkey " + ca + ".key -CAcreateserial -days 30 -out " + name + ".crt");
            return new X509Certificate2(Path.Combine(Dir, name + ".crt"));
        }

        void Run(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + output);
            }
        }

        /// <summary>
        /// Serializes body to JSON, blocks on the POST to the action relative to the api/HubClient/
        /// base, and parses the reply as JSON whatever its status code.
        /// </summary>
        public JObject Post(string action, object body)
        {
            var content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var response = Client.PostAsync(action, content).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public void Dispose()
        {
            host.Stop();
            Directory.Delete(Dir, true);
        }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
