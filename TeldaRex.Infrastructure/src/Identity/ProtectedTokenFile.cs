using System.Security.Cryptography;
using System.Text;
using TeldaRex.Application.Common;

namespace TeldaRex.Infrastructure.Identity;

/// <summary>
/// Holds the MSAL token cache on disk.
///
/// The cache is a bearer credential, so it is encrypted before it touches the disk with an
/// AES-GCM key that lives in the platform secret vault: a copied profile carries a
/// ciphertext it can't open. Without a vault the cache is written plain.
/// </summary>
public sealed class ProtectedTokenFile
{
    internal const string KeyName = "ww.token-cache.key";

    // Entries from the plain-file era were raw MSAL bytes, so a prefix distinguishes the two.
    private static readonly byte[] Magic = "WWE1"u8.ToArray();
    private const int NonceSize = 12, TagSize = 16;

    private readonly Lazy<byte[]?> _key;

    public ProtectedTokenFile(ISecretVault? vault = null)
    {
        // The key is loaded once, on first read or write, so building this object never touches
        // the vault.
        _key = new Lazy<byte[]?>(() => LoadKey(vault));
    }

    public byte[]? Read(string path)
    {
        if (!File.Exists(path)) return null;
        byte[] data = File.ReadAllBytes(path);
        // A file without the prefix is returned as it is, so a cache written in plain is still
        // read after a vault becomes available.
        if (!data.AsSpan().StartsWith(Magic)) return data;   // a cache written without the vault

        byte[]? key = _key.Value;
        if (key is null) return null;   // can't open our own file; sign-in falls back to interactive

        try
        {
            var nonce = data.AsSpan(Magic.Length, NonceSize);
            var tag = data.AsSpan(Magic.Length + NonceSize, TagSize);
            var cipher = data.AsSpan(Magic.Length + NonceSize + TagSize);
            var plain = new byte[cipher.Length];
            using var gcm = new AesGcm(key, tagSizeInBytes: TagSize);
            gcm.Decrypt(nonce, cipher, tag, plain);
            return plain;
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException)
        {
            return null;   // reads as no cached token
        }
    }

    public void Write(string path, byte[] data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[]? key = _key.Value;
        if (key is null)
        {
            File.WriteAllBytes(path, data);   // no vault key: plain
            return;
        }

        byte[] blob = new byte[Magic.Length + NonceSize + TagSize + data.Length];
        Magic.CopyTo(blob, 0);
        var nonce = blob.AsSpan(Magic.Length, NonceSize);
        // Every write draws a fresh random nonce, so the same key never encrypts two blobs under
        // one nonce.
        RandomNumberGenerator.Fill(nonce);
        using (var gcm = new AesGcm(key, tagSizeInBytes: TagSize))
            gcm.Encrypt(nonce, data, blob.AsSpan(Magic.Length + NonceSize + TagSize),
                blob.AsSpan(Magic.Length + NonceSize, TagSize));

        // Write-then-rename so a crash never leaves a half-written cache to mis-read.
        string temp = path + ".tmp";
        File.WriteAllBytes(temp, blob);
        File.Move(temp, path, overwrite: true);
    }

    private static byte[]? LoadKey(ISecretVault? vault)
    {
        if (vault is null || !AesGcm.IsSupported) return null;
        try
        {
            // The vault API is async but Lazy needs a synchronous result; Task.Run keeps the
            // blocking wait off the caller's synchronization context.
            return Task.Run(async () =>
            {
                string? existing = await vault.GetAsync(KeyName);
                if (existing is { Length: > 0 }) return Convert.FromBase64String(existing);

                byte[] key = RandomNumberGenerator.GetBytes(32);
                await vault.SetAsync(KeyName, Convert.ToBase64String(key));
                // The key is read back after storing it; if the vault did not keep it, no key is
                // used, so nothing is encrypted under a key that would be lost.
                string? stored = await vault.GetAsync(KeyName);
                return stored is { Length: > 0 } && stored == Convert.ToBase64String(key) ? key : null;
            }).GetAwaiter().GetResult();
        }
        catch
        {
            return null;   // vault unavailable; the cache is written plain
        }
    }
}
