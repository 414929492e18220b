/*
 * Prepares per-user data folders, optionally runs a self-update step, loads CA certificates, then
 * hands control to a Windows Forms application context, alongside a small OWIN Web API host bound
 * to the loopback address. Main copies each missing folder under the user's roaming application
 * data from a matching folder beside the executable, then reads config.json from the copied config
 * folder. When that config enables auto update, Main refuses to run as a second instance, clears
 * leftover update files, and either exits after an update or swaps in a staged updater and
 * switches the flag off. SignHost starts and stops the listener configured by StartHost.
 */
using log4net;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using dalbeLix.Common;
using Owin;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Web.Http;
using System.Windows.Forms;

namespace dalbeLix
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            _logger.Info("START APP");

            Configuration ExeConfiguration = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);

            //check aps data & init data
            string root = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string tmpFolderCache = Path.Combine(appDataDir, nFolder.foCache);
            string tmpFolderConfig = Path.Combine(appDataDir, nFolder.foConfig);
            string tmpFolderTmp = Path.Combine(appDataDir, nFolder.foTemp);
            string tmpFolderTemplate = Path.Combine(appDataDir, nFolder.foTemplate);

            // Each folder is seeded only when absent, so files the user already has in application
            // data are never overwritten by later runs; the source path is the install directory
            // joined with the folder name after the "CTSigningHub" text is stripped from it.
            if (!Directory.Exists(tmpFolderCache))
            {
                _logger.Info("tmpFolderCache not found");
                CopyFolder(root + nFolder.foCache.Replace("CTSigningHub", ""), tmpFolderCache);
            }
            if (!Directory.Exists(tmpFolderConfig))
            {
                _logger.Info("tmpFolderConfig not found");
                CopyFolder(root + nFolder.foConfig.Replace("CTSigningHub", ""), tmpFolderConfig);
            }
            if (!Directory.Exists(tmpFolderTmp))
            {
                _logger.Info("tmpFolderTmp not found");
                CopyFolder(root + nFolder.foTemp.Replace("CTSigningHub", ""), tmpFolderTmp);
            }
            if (!Directory.Exists(tmpFolderTemplate))
            {
                _logger.Info("tmpFolderTmp not found");
                CopyFolder(root + nFolder.foTemplate.Replace("CTSigningHub", ""), tmpFolderTemplate);
            }

            // The config is read from the per-user copy rather than the install directory, so
            // changes written back below persist for this user only.
            var data = File.ReadAllText(tmpFolderConfig + @"\config.json");
            var json = JsonConvert.DeserializeObject<ConfigUpdate>(data);

            if (json.updateauto)
            {
                _logger.Info(string.Format("Update auto {0}", json.updateauto));
                // The count includes the current process, so more than one match means another
                // copy with the same executable name is already running; the message box is shown
                // and Main returns.
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location)).Length > 1)
                {
                    MessageBox.Show("Phần mềm hiện đang được mở");
                    return;
                }

                string autoRootDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var dir = new DirectoryInfo(autoRootDir);
                autoRootDir = dir.Parent.FullName + "\\Local\\dalbeLix.exe";

                if (!string.IsNullOrEmpty(autoRootDir) && Directory.Exists(autoRootDir))
                {
                    Directory.Delete(autoRootDir, true);
                }
                _logger.Info("Remove TMP:" + Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));
                RemoveTMP(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName));

                // A true result ends Main without starting the UI; on false the staged updater
                // files are swapped in and updateauto is saved as false, so this block is skipped
                // on the next start.
                if (CyberSign.Sign.Common.AutoUpdate.Update())
                {
                    return;
                }
                else
                {
                    ReplaceUpdateApp();
                    //tắt option update liên tục
                    json.updateauto = false;
                    var jsonDataOu = JsonConvert.SerializeObject(json);
                    File.WriteAllText(tmpFolderConfig + @"\config.json", jsonDataOu);
                }
            }

            _logger.Info("0000000000000000000");

            // A failed download or split is only logged, and startup continues with whatever
            // nConst.listCaCert already holds.
            try
            {
                // The response is treated as base64 certificate bodies joined by semicolons; empty
                // or undecodable segments come back as null from convertPemToX509 and are skipped.
                var listPemCert = CyberSign.Sign.Common.Information.DownloadString(nConst.linkCaCert).Split(';');
                foreach (var s in listPemCert)
                {
                    var cert = convertPemToX509(s);
                    if (cert != null)
                        nConst.listCaCert.Add(cert);
                }
            }
            catch (Exception e)
            {
                _logger.Error(string.Format("download cert ca error: {0}", e));
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Application.Run blocks until the SignApplicationContext ends, which is when Main
            // returns.
            Application.Run(new SignApplicationContext());
        }

        //convert file pem -> ca cert 509
        static X509Certificate2 convertPemToX509(string pem)
        {
            try
            {
                // Input must be bare base64 DER without PEM header or footer lines; those contain
                // characters that make FromBase64String throw, which yields null.
                var customerCA_Cert_bytes = Convert.FromBase64String(pem);
                return new X509Certificate2(customerCA_Cert_bytes);
            }
            catch (Exception)
            {
                return null;
            }

        }
        /// <summary>
        /// Copies recursively and overwrites files of the same name in the destination; a missing
        /// source directory makes Directory.GetFiles throw, and nothing here catches that, so it
        /// reaches Main.
        /// </summary>
        static void CopyFolder(string source, string destination)
        {
            Directory.CreateDirectory(destination);

            foreach (var file in Directory.GetFiles(source))
            {
                string destinationFile = Path.Combine(destination, Path.GetFileName(file));
                File.Copy(file, destinationFile, true);
            }

            foreach (var folder in Directory.GetDirectories(source))
            {
                string destinationFolder = Path.Combine(destination, Path.GetFileName(folder));
                CopyFolder(folder, destinationFolder);
            }
        }
        /// <summary>
        /// Deletes *.tmp and then *.PendingOverwrite files under path and all subfolders; the first
        /// exception silently ends the whole pass, so later files, including every PendingOverwrite
        /// file, may be left.
        /// </summary>
        static void RemoveTMP(string path)
        {
            try
            {
                foreach (var file in Directory.GetFiles(path, "*.tmp", SearchOption.AllDirectories))
                {
                    File.Delete(file);
                }
                foreach (var file in Directory.GetFiles(path, "*.PendingOverwrite", SearchOption.AllDirectories))
                {
                    File.Delete(file);
                }
            }
            catch (Exception)
            {

            }

        }
        static void ReplaceUpdateApp()
        {
            try
            {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\autoUpd.exe");
                if (fvi.FileVersion == "1.0.0.0")
                {
                    var fileNew = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\autoUpd.exep";
                    var fileConfigNew = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\autoUpd.exe.configp";
                    var filePDBNew = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\autoUpd.pdbp";
                    if (File.Exists(fileNew) && File.Exists(fileConfigNew) && File.Exists(filePDBNew))
                    {
                        File.Delete(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\autoUpd.exe");
                        File.Move(fileNew, Path.ChangeExtension(fileNew, ".exe"));
                        File.Delete(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\autoUpd.exe.config");
                        File.Move(fileConfigNew, Path.ChangeExtension(fileConfigNew, ".config"));
                        File.Delete(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\autoUpd.pdb");
                        File.Move(filePDBNew, Path.ChangeExtension(filePDBNew, ".pdb"));
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Owns one self-hosted OWIN listener; Start must run before Stop has anything to dispose.
    /// </summary>
    public class SignHost
    {
        private static readonly ILog _logger =
LogManager.GetLogger(typeof(SignHost).Name);

        private readonly string BaseAddress = "http://127.0.0.1:32001/";
        public List<IDisposable> clients = new List<IDisposable>();
        public IDisposable client;
        public SignHost()
        {
        }

        public void Start()
        {
            // WebApp.Start builds the pipeline through StartHost.Configuration and returns a
            // handle whose disposal stops listening; calling Start again replaces the handle
            // without disposing the earlier one.
            client = WebApp.Start<StartHost>(url: BaseAddress);
        }

        public void Stop()
        {
            if (client != null)
            {
                client.Dispose();
            }
        }
    }

    class StartHost
    {
        // This code configures Web API. The Startup class is specified as a type
        // parameter in the WebApp.Start method.
        public void Configuration(IAppBuilder appBuilder)
        {
            // Configure Web API for self-host. 
            var config = new HttpConfiguration();
            // EnableCors only turns on CORS support; which origins are allowed depends on
            // attributes on the controllers.
            config.EnableCors();
            // Routes by controller and action name, so a request to api/foo/bar/5 calls action bar
            // on controller foo with id 5, and api/foo/bar works too because id is optional.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );

            appBuilder.UseWebApi(config);
        }
    }
}
