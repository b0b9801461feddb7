namespace KSeF_Client.Core.ClassModels;

/// <summary>
/// Certyfikat klucza publicznego MF z /security/public-key-certificates.
/// </summary>
public class MfPublicKey
{
    public string certificate { get; set; } = null!; // base64 DER X.509
    public string validFrom { get; set; } = null!;
    public string validTo { get; set; } = null!;
    public List<string> usage { get; set; } = null!; // KsefTokenEncryption / SymmetricKeyEncryption
}
