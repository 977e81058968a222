/*
 * Checks an RSA SHA-256 PKCS#1 v1.5 signature over the UTF-8 bytes of the license text. The public
 * key comes from public_key.pem and the signature from license.sig, both resolved against the
 * current working directory. The result is only written to the console and is not returned.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Setup.Core.Licences.Client;

public class RSAHelper
{
    public void ValidateLicence(string licenseContent)
    {
        byte[] licenseData = System.Text.Encoding.UTF8.GetBytes(licenseContent);
        string publicKey = File.ReadAllText("public_key.pem");
        byte[] signature = File.ReadAllBytes("license.sig");

        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
        {
            rsa.ImportFromPem(publicKey);

            if (rsa.VerifyData(licenseData, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                Console.WriteLine("License valid.");
            else
                Console.WriteLine("License invalid or tampered.");
        }
    }
}
