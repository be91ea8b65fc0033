/*
 * Runs a window that logs and shows notifications, alongside a local HTTPS server; the first
 * argument "configure" runs configuration instead and exits without starting either.
 */
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using uhttpsharp;
using uhttpsharpdemo.Handlers;

namespace JalraRix
{
    public static class Program
    {
        // Port of the local HTTPS server that the e-banking page posts to
        public const int EbankServerPortHttps = 41443;
        public static frmSign frmSign;

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "configure")
            {
                Configuration.ConfigureComponent(args);
                return;
            }
            frmSign = new frmSign();
            StartServer();
            Application.Run(frmSign);
        }

        public static void StartServer()
        {
            // The server listens on the loopback address only and uses a certificate loaded from
            // the embedded resource.
            var server = new HttpServer(IPAddress.Loopback, EbankServerPortHttps, new X509Certificate2(Properties.Resources.RalnevanEbankLocalServer));
            // Handlers run in the order Use adds them, so the router gets each request first and
            // passes anything whose first path segment is not "sign" on to ErrorHandler.
            server.Use(new HttpRouter().With("sign", new SignHandler()));
            server.Use(new ErrorHandler());
            server.Start();
        }
    }
}
