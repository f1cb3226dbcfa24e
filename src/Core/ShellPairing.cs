using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace PressF8.Core
{
    /// <summary>Respuesta de /shell/session/start: { "pairing": … }.</summary>
    [DataContract]
    public class ShellPairing
    {
        // The pairing goes into JSON and a URL as it is, so only these characters pass.
        private static readonly Regex SafeShape = new Regex(@"^[A-Za-z0-9_-]{1,128}\z");

        [DataMember(Name = "pairing")]
        public string Pairing { get; set; }

        public static ShellPairing Parse(string json)
        {
            return Json.Read<ShellPairing>(json);
        }

        public bool IsValid()
        {
            return Pairing != null && SafeShape.IsMatch(Pairing);
        }
    }
}
