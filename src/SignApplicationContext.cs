using dalbeLix.Forms;
using log4net;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace dalbeLix
{
    /// <summary>
    /// Runs the signing service as a tray application. The constructor starts SignHost behind a
    /// modal waiting form and ends the process on a failed start. Otherwise it shows a tray icon
    /// whose single menu item stops the host and ends the message loop.
    /// </summary>
    public class SignApplicationContext : ApplicationContext
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(SignApplicationContext).Name);
        private readonly SignHost signHost = new SignHost();
        private readonly NotifyIcon trayIcon;

        public SignApplicationContext()
        {
            using (frm_Waiting frm = new frm_Waiting(signHost.Start))
            {
                frm.ShowDialog();
                // A non-null Error after the dialog closes counts as a failed start: it is logged
                // and shown, and the process exits with code 1 before any tray icon exists.
                if (frm.Error != null)
                {
                    _logger.Error("START HOST", frm.Error);
                    MessageBox.Show("Không khởi động được dịch vụ ký: " + frm.Error.Message);
                    Environment.Exit(1);
                }
            }
            _logger.Info("START HOST");
            trayIcon = new NotifyIcon()
            {
                Icon = SystemIcons.Application,
                Text = "CTSigningHub",
                ContextMenu = new ContextMenu(new MenuItem[] { new MenuItem("Thoát", Exit) }),
                Visible = true
            };
        }

        private void Exit(object sender, EventArgs e)
        {
            _logger.Info("STOP HOST");
            // The icon is hidden before the host stops so it does not stay in the tray, and
            // ExitThread then ends the message loop.
            trayIcon.Visible = false;
            signHost.Stop();
            ExitThread();
        }
    }
}
