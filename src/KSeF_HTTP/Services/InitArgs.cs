/*
 * Holds startup settings read from JSON; each JsonPropertyName pins the JSON key, so renaming a
 * property keeps its key unchanged.
 */
using System.Text.Json.Serialization;

namespace KSeF_HTTP
{
    public class InitArgs
    {
        [JsonPropertyName("Operation")] public string? Operation { get; set; }
        [JsonPropertyName("Tryb")] public string? Tryb { get; set; }
        /// <summary>
        /// When its key is absent, Port, like UserKod, stays 0 rather than null, while absent
        /// string keys stay null.
        /// </summary>
        [JsonPropertyName("Port")] public int Port { get; set; }
        [JsonPropertyName("UserKod")] public int UserKod { get; set; }
        [JsonPropertyName("TokenMF")] public string? TokenMF { get; set; }
        [JsonPropertyName("NIP")] public string? NIP { get; set; }
        [JsonPropertyName("CertPFX")] public string? CertPFX { get; set; }
        [JsonPropertyName("CertPFXPass")] public string? CertPFXPass { get; set; }
        [JsonPropertyName("ConnectionString")] public string? ConnectionString { get; set; }
    }
}
