// Stand-in for SbInstallCertificate.exe, the installer's tool that imports a user's .pfx certificate (not among
// this project's files). Usage: SbInstallCertificate <EN|MKI> <pfx path>; the password is read from standard input.
// It imports the certificate with its private key into CurrentUser\My the way Mono keeps the key (Mono.Security).
using System;
using System.IO;
using System.Security.Cryptography;
using Mono.Security.X509;

static class SbInstallCertificate
{
    static int Main(string[] args)
    {
        try
        {
            Console.WriteLine((args[0].ToUpper() == "MKI" ? "Лозинка за " : "Password for ") + args[1] + ":");
            var pkcs12 = new PKCS12(File.ReadAllBytes(args[1]), Console.ReadLine());
            var key = (RSA)pkcs12.Keys[0];
            string modulus = Convert.ToBase64String(key.ExportParameters(false).Modulus);
            foreach (X509Certificate certificate in pkcs12.Certificates)
            {
                if (Convert.ToBase64String(certificate.RSA.ExportParameters(false).Modulus) == modulus)
                {
                    certificate.RSA = key;
                    X509StoreManager.CurrentUser.Personal.Import(certificate);
                    Console.WriteLine(new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate.RawData).Thumbprint);
                    return 0;
                }
            }
            throw new CryptographicException("no certificate for the private key in " + args[1]);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("Error: " + e.Message);
            return 1;
        }
    }
}
