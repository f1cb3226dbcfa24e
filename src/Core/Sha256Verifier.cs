/*
 * Hashes the whole file at path with SHA-256 and compares the hex digest to expectedHex without
 * regard to case; a missing or locked file makes File.OpenRead throw instead of giving false.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PressF8.Core
{
    /// <summary>Compara el SHA-256 de un archivo con el hex esperado.</summary>
    public static class Sha256Verifier
    {
        public static bool Matches(string path, string expectedHex)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
            {
                // BitConverter gives pairs such as "0A-1F", so removing the dashes leaves 64
                // uppercase hex digits, and the case-insensitive compare also accepts a lowercase
                // expected value.
                string actual = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                return string.Equals(actual, expectedHex, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
