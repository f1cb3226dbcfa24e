/*
 * Maps the claim response's access_token and role through the JSON reader, with Parse giving null
 * for empty or unreadable text. IsValid requires only a non-empty token, so a response without a
 * role still passes.
 */
using System.Runtime.Serialization;

namespace PressF8.Core
{
    /// <summary>Respuesta de /shell/session/claim: { "access_token": …, "role": … }.</summary>
    [DataContract]
    public class ShellSession
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "role")]
        public string Role { get; set; }

        public static ShellSession Parse(string json)
        {
            return Json.Read<ShellSession>(json);
        }

        public bool IsValid()
        {
            return !string.IsNullOrEmpty(AccessToken);
        }
    }
}
