using System;
using System.Security.Cryptography;
using System.Text;

namespace RimWorldRemoteStoryteller.Helpers;

static class HashHelper
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 bytes: stable across runs and safe in a URL.
    /// </summary>
    public static string Hash(string value)
    {
        using var sha256 = SHA256.Create();
        return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }
}
