/*
 * Computes lowercase hex SHA-256 or SHA-512 digests of bytes or of a file opened through the host,
 * and returns null for a file the host reports absent.
 */
using System;
using System.Security.Cryptography;
using FlatOut4VR.Host;

namespace FlatOut4VR.Core;

/// <summary>Lowercase hex SHA-256 / SHA-512 of bytes or a file.</summary>
internal static class Hash
{
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string? Sha256File(IHost host, string path)
    {
        if (!host.FileExists(path)) return null;
        using var s = host.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    public static string? Sha512File(IHost host, string path)
    {
        if (!host.FileExists(path)) return null;
        using var s = host.OpenRead(path);
        return Convert.ToHexString(SHA512.HashData(s)).ToLowerInvariant();
    }

    /// <summary>
    /// Keeps at most eight leading characters, so a shorter string comes back whole; null yields
    /// the fixed marker text.
    /// </summary>
    public static string Short(string? h) => h is null ? "(none)" : h[..Math.Min(8, h.Length)];
}
