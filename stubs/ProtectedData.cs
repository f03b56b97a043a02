/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws off Windows.
 * Compiled into the tests instead of the package. It really encrypts: AES-GCM under a key made from
 * a random per-user secret (kept in the user's local application data folder) and the entropy, so a
 * wrong entropy, another user's secret or a changed byte fails with a CryptographicException.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain);
        return plain;
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope)
    {
        var secretPath = IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dpapi-standin", scope == DataProtectionScope.CurrentUser ? Environment.UserName + ".key" : "machine.key");
        lock (typeof(ProtectedData))
        {
            if (!IO.File.Exists(secretPath))
            {
                IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(secretPath)!);
                IO.File.WriteAllBytes(secretPath, RandomNumberGenerator.GetBytes(32));
            }
            return HMACSHA256.HashData(IO.File.ReadAllBytes(secretPath), entropy ?? Array.Empty<byte>());
        }
    }
}
