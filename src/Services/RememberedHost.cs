/*
 * Persists one host pairing per server, account and host, encrypted with Windows DPAPI for the
 * current user. The constructor hashes that identity once and uses the digest both in the file
 * name and as the DPAPI entropy, so a file decrypts only under the same server, account, host id
 * and public key. Load returns null off Windows or on any read, decrypt, parse or validation
 * failure; Save validates, encrypts and writes through a temporary file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelvaDor.Models;

namespace BelvaDor.Services;

// A viewer-only durable identity, protected for the current Windows user.
internal sealed class RememberedHost
{
    private readonly string _path;
    private readonly byte[] _scope;

    public RememberedHost(string directory, string server, string account, DeviceItem host)
    {
        _scope = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{server.TrimEnd('/')}\n{account}\n{host.Id}\n{host.PublicKey}"));
        _path = Path.Combine(directory, "pairing-" + Convert.ToHexString(_scope) + ".bin");
    }

    public HostPairing? Load()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            HostPairing? pairing = JsonSerializer.Deserialize(
                ProtectedData.Unprotect(File.ReadAllBytes(_path), _scope, DataProtectionScope.CurrentUser),
                AppJsonContext.Default.HostPairing);
            return Valid(pairing) ? pairing : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Save(HostPairing pairing)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }

        if (!Valid(pairing))
        {
            throw new CryptographicException("The host supplied an invalid pairing.");
        }

        byte[] encrypted = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(pairing, AppJsonContext.Default.HostPairing),
            _scope, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The unique name keeps concurrent saves from writing the same temporary file.
        string staging = _path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(staging, encrypted);
            // The file is written in full before it replaces _path; the finally block removes the
            // temporary file if the move did not happen.
            File.Move(staging, _path, overwrite: true);
        }
        finally
        {
            if (File.Exists(staging))
            {
                File.Delete(staging);
            }
        }
    }

    public void Forget(HostPairing pairing)
    {
        // When nothing valid is stored, Load returns null, which differs from the given pairing,
        // so nothing is deleted.
        if (Load() != pairing)
        {
            return;
        }

        try
        {
            File.Delete(_path);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Requires a non-empty ViewerDeviceId, an Id decoding to exactly 16 bytes and a Key to exactly
    /// 32; null values decode as empty and fail, as does anything over the 32-byte buffer.
    /// </summary>
    private static bool Valid(HostPairing? pairing) =>
        pairing is { ViewerDeviceId.Length: > 0 } &&
        Convert.TryFromBase64String(pairing.Id ?? "", stackalloc byte[32], out int id) &&
        id == 16 && Convert.TryFromBase64String(pairing.Key ?? "", stackalloc byte[32], out int key) && key == 32;
}
