/*
 * Decrypts a file with AES in CBC mode, using the key and IV held as Base64 constants, and returns
 * the plaintext as text.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Setup.Core.Licences.Client;

public static class LicenseSecurity
{
    private const string KeyB64 = "REPLACEWITHAESKEYAAAAAAAAAAAAAAAAAAAAAAAAAA=";
    private const string IVB64 = "REPLACEWITHAESIVAAAAAA==";

    /// <summary>
    /// Both byte arrays are decoded once, when the type is first used, and are then shared by every
    /// call.
    /// </summary>
    private static readonly byte[] Key = Convert.FromBase64String(KeyB64);
    private static readonly byte[] IV = Convert.FromBase64String(IVB64);

    public static string DecryptLicense(string filePath)
    {
        // A missing file gives an empty string instead of an exception. Data that fails to decrypt
        // or unpad still throws while ReadToEnd runs.
        if (!File.Exists(filePath))
            return string.Empty;

        using var aes = Aes.Create();
        aes.Key = Key;
        aes.IV = IV;
        aes.Mode = CipherMode.CBC;

        using var fs = new FileStream(filePath, FileMode.Open);
        using var cs = new CryptoStream(fs, aes.CreateDecryptor(), CryptoStreamMode.Read);
        using var reader = new StreamReader(cs);

        return reader.ReadToEnd();
    }
}
