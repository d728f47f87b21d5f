using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// The cipher of the licence protocol's first version: AES with a fixed key, a random IV put in
/// front of the cipher text, Base64 output (ASCII, no quotes).
/// </summary>
public static class Encryption
{
    private const string Passphrase = "ZENBERA.NLM.Encryption";

    public static string Encrypt(string text) => Encrypt(text, Passphrase);

    public static string Decrypt(string text) => Decrypt(text, Passphrase);

    internal static string Encrypt(string text, string passphrase)
    {
        using (var aes = CreateAes(passphrase))
        using (var output = new MemoryStream())
        {
            aes.GenerateIV();
            output.Write(aes.IV, 0, aes.IV.Length);
            using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                var bytes = Encoding.UTF8.GetBytes(text ?? "");
                crypto.Write(bytes, 0, bytes.Length);
            }
            return Convert.ToBase64String(output.ToArray());
        }
    }

    /// <summary>
    /// Never throws: text that is not a cipher text of this key gives "", never the text itself.
    /// </summary>
    internal static string Decrypt(string text, string passphrase)
    {
        try
        {
            var bytes = Convert.FromBase64String(text ?? "");
            using (var aes = CreateAes(passphrase))
            {
                var iv = new byte[aes.BlockSize / 8];
                if (bytes.Length <= iv.Length) return "";
                Array.Copy(bytes, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    var plain = decryptor.TransformFinalBlock(bytes, iv.Length, bytes.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
        catch
        {
            return "";
        }
    }

    private static Aes CreateAes(string passphrase)
    {
        var aes = Aes.Create();
        using (var sha = SHA256.Create())
        {
            aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(passphrase));
        }
        return aes;
    }
}

/// <summary>
/// The cipher of the licence protocol's third version: the same scheme as Encryption, with its own
/// key.
/// </summary>
public static class Encryption_V3
{
    private const string Passphrase = "ZENBERA.NLM.Encryption_V3";

    public static string Encrypt(string text) => Encryption.Encrypt(text, Passphrase);

    public static string Decrypt(string text) => Encryption.Decrypt(text, Passphrase);
}
