// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) off Windows, where that
// package only throws PlatformNotSupportedException. It holds only what HubStore calls. Secrets are
// really encrypted for the current user: AES-GCM under a random key kept in a file in the user's
// profile that only that user may read. Data that was altered, or protected under another key,
// fails to unprotect with a CryptographicException.
// The project compiles this file only off Windows, so the Unix-only file mode below is safe.
#pragma warning disable CA1416

namespace System.Security.Cryptography;

/// <summary>Whose key protects the data; only the current user's is offered here.</summary>
public enum DataProtectionScope
{
    CurrentUser,
}

/// <summary>Encrypts and decrypts data for the current user, as DPAPI does on Windows.</summary>
public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly Lazy<byte[]> Key = new(LoadOrCreateKey);

    /// <summary>Returns nonce, tag and ciphertext; <paramref name="optionalEntropy"/> must be given again to unprotect.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var result = new byte[NonceSize + TagSize + userData.Length];
        var nonce = result.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        return result;
    }

    /// <summary>Throws <see cref="CryptographicException"/> for data that was not protected by this user or was altered.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");

        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>The key file is made once, readable and writable by its owner only.</summary>
    private static byte[] LoadOrCreateKey()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "ProtectedData");
        var path = Path.Combine(folder, "user.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);

        Directory.CreateDirectory(folder);
        var tmp = path + "." + Guid.NewGuid().ToString("N");
        using (var file = new FileStream(tmp, new FileStreamOptions
               {
                   Mode = FileMode.CreateNew,
                   Access = FileAccess.Write,
                   UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
            file.Write(RandomNumberGenerator.GetBytes(32));
        try
        {
            File.Move(tmp, path);
        }
        catch (IOException)
        {
            // Another process made the key first: use that one.
            File.Delete(tmp);
        }
        return File.ReadAllBytes(path);
    }
}
