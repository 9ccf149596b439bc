// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData and DataProtectionScope),
// compiled into the service only off Windows; on Windows the real package is used. It really
// encrypts: AES-GCM with a random key kept in the service's data folder (dpapi.key), so the data
// can be read back only on this machine, and data it did not protect throws CryptographicException.
using ScamEscape.Core;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

internal static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] result = new byte[NonceBytes + TagBytes + userData.Length];
        Span<byte> nonce = result.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagBytes);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceBytes + TagBytes), result.AsSpan(NonceBytes, TagBytes), optionalEntropy);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes)
            throw new CryptographicException("The data was not protected on this machine.");
        byte[] plain = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(Key(), TagBytes);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes),
            encryptedData.AsSpan(NonceBytes, TagBytes), plain, optionalEntropy);
        return plain;
    }

    /// <summary>This machine's key, made on first use and readable by root only.</summary>
    private static byte[] Key()
    {
        string file = Path.Combine(AppPaths.DataDir, "dpapi.key");
        if (File.Exists(file)) return File.ReadAllBytes(file);
        Directory.CreateDirectory(AppPaths.DataDir);
        byte[] key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(file, key);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
