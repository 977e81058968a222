using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Setup.Platform.IIS;

/// <summary>
/// A self-signed server certificate for the site's host name, stored with its key in LocalMachine\My.
/// </summary>
public sealed class SelfSignedCertGenerator
{
    /// <summary>Returns the new certificate's thumbprint.</summary>
    public string Create(string commonName, int validityYears)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(commonName);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(validityYears));
        // Re-imported so the private key is persisted in the machine key store, where IIS can read it.
        using var stored = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(stored);
        return stored.Thumbprint;
    }
}
