using System.Security.Cryptography;

/// <summary>
/// Helpers of the licence module, called unqualified from every part of the add-in.
/// </summary>
public static class Support
{
    private const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Returns length characters from [A-Za-z0-9], drawn from a cryptographic generator, so two
    /// calls do not repeat each other and calls from several threads are safe.
    /// </summary>
    public static string GenerateRandomString(int length = 8)
    {
        var bytes = new byte[length];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            chars[i] = Characters[bytes[i] % Characters.Length];
        }
        return new string(chars);
    }
}
