using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace PressF8.Core
{
    /// <summary>Lectura de las respuestas JSON con el lector del framework.</summary>
    internal static class Json
    {
        /// <summary>null si el texto no es un objeto JSON legible como T.</summary>
        public static T Read<T>(string json) where T : class
        {
            if (string.IsNullOrEmpty(json))
                return null;
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
