using System.Resources;

namespace JalraRix.Properties
{
    internal static class Resources
    {
        static readonly ResourceManager resourceManager = new ResourceManager("JalraRix.Properties.Resources", typeof(Resources).Assembly);

        // DER root certificate that the local HTTPS server's certificate chains to
        internal static byte[] RalnevanEbankLocalRootCA => (byte[])resourceManager.GetObject("RalnevanEbankLocalRootCA");

        // PKCS#12 (no password) of the local HTTPS server's certificate for 127.0.0.1, with its key
        internal static byte[] RalnevanEbankLocalServer => (byte[])resourceManager.GetObject("RalnevanEbankLocalServer");
    }
}
