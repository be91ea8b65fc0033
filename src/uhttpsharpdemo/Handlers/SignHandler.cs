/*
 * Serves signing requests from the browser through the local HTTPS server. Handle answers every
 * request with status 200, and only POST requests reach SignFunction. SignFunction accepts only
 * IPv4 loopback callers whose Host and Origin headers match. It reads a command line, a
 * certificate hash line and the XML from the first form field, then passes them to a
 * SignComponent. Results and errors go to the shared sign form's log, and an error comes back in
 * the body with an ERROR: prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using JalraRix;
using uhttpsharp;
using Microsoft.JScript;
using System.Globalization;


namespace uhttpsharpdemo.Handlers
{
    class SignHandler : IHttpRequestHandler
    {
        /// <summary>
        /// One SignComponent per handler instance, shared by every request this handler serves.
        /// </summary>
        SignComponent signc = new SignComponent();
        public Task Handle(IHttpContext context, Func<Task> next)
        {
            string responseString = "";
            // Requests other than POST still get status 200, with an empty body.
            if (context.Request.Method == HttpMethods.Post)
            {
                responseString = SignFunction(context);
            }

            context.Response = new HttpResponse(HttpResponseCode.Ok, responseString, true);
            return Task.Factory.GetCompleted();
        }
        string SignFunction(IHttpContext context)
        {
            try
            {
                if( ((IPEndPoint)context.RemoteEndPoint).Address.ToString() != "127.0.0.1"
                    ||  ((IPEndPoint)context.RemoteEndPoint).Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    throw new WebException("XML Signature error - invalid IP origin");
                }
                
                string hostHeader=null;
                context.Request.Headers.TryGetByName("Host", out hostHeader);
                if( !string.IsNullOrEmpty(hostHeader) && hostHeader != string.Format("127.0.0.1:{0}", Program.EbankServerPortHttps)) {
                    throw new WebException("XML Signature error - invalid request host");
                }

                // A browser names the page that posts in Origin: only the e-banking site may have its XML signed
                string originHeader=null;
                context.Request.Headers.TryGetByName("Origin", out originHeader);
                // A request without an Origin header passes; only a present, different origin is
                // refused.
                if( !string.IsNullOrEmpty(originHeader) && originHeader != "https://ebank.example") {
                    throw new WebException("XML Signature error - invalid request origin");
                }


                // Only the first parsed POST field is used, whatever its name. An empty form makes
                // ElementAt throw, which the catch below turns into an ERROR: reply.
                var rawReq = context.Request.Post.Parsed.ElementAt(0).Value;
                // Use JScript unescape on .NET side
                var req = new StringReader(GlobalObject.unescape(rawReq));
                // Format: command, certificate hash, then the Xml message
                var command = req.ReadLine().Trim();
                // ReadLine returns null when the body has fewer lines, so Trim throws and the
                // request is answered with ERROR:.
                var CertHash = req.ReadLine().Trim();
                // Everything after the second line, line breaks included, is taken as the XML.
                var xml = req.ReadToEnd();

                Program.frmSign.AppendDebugLog("Command: " +  command,null);
                Program.frmSign.AppendDebugLog("CertHash: " +  CertHash,null);
                Program.frmSign.AppendDebugLog("Xml: " +  xml,null);
                string signedXml;
                // The command match ignores case, and an unknown command falls through to
                // GetSignedXml.
                if (string.Compare(command, "GetXmlSignatureWithoutKeyInfo", true, CultureInfo.InvariantCulture) == 0)
                {
                    signedXml = signc.GetXmlSignatureWithoutKeyInfo(xml, CertHash);
                }
                else if (string.Compare(command, "GetXmlSignatureWithKeyInfo", true, CultureInfo.InvariantCulture) == 0)
                {
                    signedXml = signc.GetXmlSignatureWithKeyInfo(xml, CertHash);
                }
                else
                {
                    signedXml = signc.GetSignedXml(xml, CertHash);
                }

                // Show balloon notification on tray/system icon once signing has started
                if (!Program.frmSign.paymentSignStart)
                {
                    // Setting the flag here means the balloon shows only while the flag is still
                    // false, not on every later request.
                    Program.frmSign.paymentSignStart = true;
                    Program.frmSign.ShowBalloonNotification("Инфо", "Започна потпишувањето на документи", 2000);
                }
                Program.frmSign.AppendLog("Документот е успешно потпишан", null);

                return signedXml;
            }
            catch (Exception e)
            {
                Program.frmSign.AppendLog(e.Message, e);
                // Failures still return status 200, with a body that starts with ERROR: followed
                // by the message, so the caller has to check that prefix.
                return "ERROR: " + e.Message;
            }
        }
    }
}
