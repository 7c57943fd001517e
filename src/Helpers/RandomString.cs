/*
 * Makes random strings of the 62 letters and digits. It uses one shared Random under a lock,
 * because System.Random is not thread-safe.
 */
using System;
using System.Linq;

namespace RimWorldRemoteStoryteller.Helpers;

static class RandomString
{
    private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

    private static readonly Random Random = new();

    /// <summary>
    /// length random letters and digits.
    /// </summary>
    public static string Next(int length)
    {
        lock (Random)
        {
            // Next(3) gives three picked chars, and Next(0) gives "".
            return new string(Enumerable.Range(0, length).Select(_ => Chars[Random.Next(Chars.Length)]).ToArray());
        }
    }
}
