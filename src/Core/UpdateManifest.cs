/*
 * Holds the update manifest's version, download url and SHA-256 digest as read by the JSON reader,
 * with Parse giving null when the text cannot be read.
 */
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace PressF8.Core
{
    /// <summary>shell-files/version.json: { "version", "url", "sha256" }.</summary>
    [DataContract]
    public class UpdateManifest
    {
        private static readonly Regex HexSha256 = new Regex(@"^[0-9A-Fa-f]{64}\z");

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        public static UpdateManifest Parse(string json)
        {
            return Json.Read<UpdateManifest>(json);
        }

        public bool IsValid()
        {
            // The full type name is needed because the Version property hides it here. TryParse
            // takes two to four dot-separated numbers, so "1.2" passes, while "1" or "v1.2" fails.
            // Url only has to be non-empty, and Sha256 has to be exactly 64 hex digits.
            System.Version parsed;
            return System.Version.TryParse(Version, out parsed) &&
                   !string.IsNullOrEmpty(Url) &&
                   Sha256 != null && HexSha256.IsMatch(Sha256);
        }
    }
}
