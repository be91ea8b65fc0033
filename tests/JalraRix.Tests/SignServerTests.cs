/*
 * Runs the real server and window in-process, then drives the sign route over HTTPS using a test
 * certificate installed in the current user's store. The tests check that signatures verify, that
 * key info appears only when requested, and that a wrong host, a wrong origin, an unknown
 * certificate or another path gives the expected error text.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using JalraRix;
using Xunit;

public class SignServerTests
{
    const string Xml = "<payment><amount>100</amount></payment>";
    /// <summary>
    /// This field is initialised once for the class, so the store import, the window and the server
    /// are set up before the first test and shared by all of them.
    /// </summary>
    static readonly X509Certificate2 Signer = Start();

    // Puts the test certificate with its key into CurrentUser\My, then starts the window and the server as Program does.
    static X509Certificate2 Start()
    {
        byte[] pfx = File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(SignServerTests).Assembly.Location), "test-signer.pfx"));
        var pkcs12 = new Mono.Security.X509.PKCS12(pfx, "test");
        // Attaching the key gives the stored certificate a private key, which SignComponent
        // requires.
        pkcs12.Certificates[0].RSA = (RSA)pkcs12.Keys[0];
        Mono.Security.X509.X509StoreManager.CurrentUser.Personal.Import(pkcs12.Certificates[0]);

        var windowThread = new Thread(() => Application.Run(Program.frmSign = new frmSign()));
        windowThread.SetApartmentState(ApartmentState.STA);
        windowThread.IsBackground = true;
        windowThread.Start();
        // Polls until the form exists and has a handle, so that cross-thread BeginInvoke calls
        // from the server have a window to post to.
        while (Program.frmSign == null || !Program.frmSign.IsHandleCreated)
        {
            Thread.Sleep(50);
        }
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => Program.frmSign.Invoke(new Action(Program.frmSign.Close));
        Program.StartServer();
        // Accepts the server's certificate whatever its chain, for every request in the process.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
        // Loading the same file again gives the tests the thumbprint and the public key to check
        // against.
        return new X509Certificate2(pfx, "test");
    }

    static string Send(string path, string data, string host = null, string origin = null)
    {
        var request = (HttpWebRequest)WebRequest.Create("https://127.0.0.1:" + Program.EbankServerPortHttps + path);
        request.Method = "POST";
        request.Host = host ?? request.Host;
        request.Headers["Origin"] = origin;
        using (var writer = new StreamWriter(request.GetRequestStream()))
        {
            // The body is a single form field named data, escaped so that newlines and angle
            // brackets survive form encoding.
            writer.Write("data=" + Uri.EscapeDataString(data));
        }
        try
        {
            using (var response = request.GetResponse())
            {
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }
        catch (WebException e) when (e.Response != null)
        {
            // An error status comes back as the code, a space, then the body, for example "404 "
            // followed by the error text.
            return (int)((HttpWebResponse)e.Response).StatusCode + " " + new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
        }
    }

    [Theory]
    [InlineData("GetXmlSignatureWithoutKeyInfo", false)]
    [InlineData("GetXmlSignatureWithKeyInfo", true)]
    [InlineData("GetSignedXml", true)]
    public void SignsWithTheStoreCertificate(string command, bool withKeyInfo)
    {
        // The data holds the command, the certificate thumbprint and the XML, one per line.
        string answer = Send("/sign", command + "\n" + Signer.Thumbprint + "\n" + Xml, origin: "https://ebank.example");

        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(command == "GetSignedXml" ? answer : Xml);
        // Signature-only answers are appended to the original XML before checking, which verifies
        // because of the enveloped transform.
        if (command != "GetSignedXml")
        {
            var signatureDocument = new XmlDocument { PreserveWhitespace = true };
            signatureDocument.LoadXml(answer);
            document.DocumentElement.AppendChild(document.ImportNode(signatureDocument.DocumentElement, true));
        }
        var signature = (XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
        var signedXml = new SignedXml(document);
        signedXml.LoadXml(signature);
        Assert.True(signedXml.CheckSignature(Signer.PublicKey.Key));
        // An X509Certificate element appears exactly when the command includes key info.
        Assert.Equal(withKeyInfo, signature.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl).Count == 1);
    }

    [Fact]
    public void RefusesAnotherHost()
    {
        // The third argument sets the Host header to a name other than the loopback address.
        Assert.Equal("ERROR: XML Signature error - invalid request host", Send("/sign", "GetSignedXml\n" + Signer.Thumbprint + "\n" + Xml, "ebank.example"));
    }

    [Fact]
    public void RefusesAnotherOrigin()
    {
        Assert.Equal("ERROR: XML Signature error - invalid request origin", Send("/sign", "GetSignedXml\n" + Signer.Thumbprint + "\n" + Xml, origin: "https://other.example"));
    }

    [Fact]
    public void AnswersErrorForUnknownCertificate()
    {
        Assert.StartsWith("ERROR: ", Send("/sign", "GetSignedXml\n0000000000000000000000000000000000000000\n" + Xml));
    }

    [Fact]
    public void AnswersNotFoundForOtherPages()
    {
        Assert.Equal("404 RalnevanXmlSignature component error: page not found", Send("/other", ""));
    }
}
