using System;
using System.Net;
using System.Windows.Forms;

namespace DomainBasedEMailScraper
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Force TLS 1.2/1.1/1.0 for HTTPS. .NET 4.5.2 defaults to SSL3/TLS1.0
            // which modern servers reject, causing
            // 'Could not create SSL/TLS secure channel' for HTTP fetches.
            // Must be set before any connection is made; running it at startup
            // before Form1 is constructed guarantees that.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Raises the per-host connection cap so parallel workers are not queued behind it.
            // Like the protocol, this must be set before any connection is made.
            ServicePointManager.DefaultConnectionLimit = 256;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.UseNagleAlgorithm = false;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Exits without showing the main form when the licence check fails.
            if (!LicenseManager.EnsureStartupLicense(null))
            {
                return;
            }

            Application.Run(new Form1(LicenseManager.CurrentSession));
        }
    }
}
