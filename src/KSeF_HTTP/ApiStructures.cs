/*
 * Plain data classes for the JSON body that opens an online session and for an authentication
 * status reply. Property names are camelCase so that default System.Text.Json name matching, which
 * is case-sensitive, maps them directly.
 */
using System.Text.Json.Serialization;

namespace KSeF_HTTP;

/// <summary>
/// API 2.0 Online Session Request Structure
/// </summary>
public class OnlineSessionRequest
{
    /// <summary>
    /// The null! initializer only silences nullable warnings, so the value stays null until a
    /// caller or the deserializer sets it.
    /// </summary>
    public FormCodeDto formCode { get; set; } = null!;
    public EncryptionDto encryption { get; set; } = null!;
}

public class FormCodeDto
{
    public string systemCode { get; set; } = null!;
    public string schemaVersion { get; set; } = null!;
    public string value { get; set; } = null!;
}

public class EncryptionDto
{
    public string encryptedSymmetricKey { get; set; } = null!;
    public string initializationVector { get; set; } = null!;
}

public class AuthStatusResponse
{
    public DateTime startDate { get; set; }
    public string authenticationMethod { get; set; } = null!;
    public Status status { get; set; } = null!;
    /// <summary>
    /// This is nullable so that an absent field stays null rather than false.
    /// </summary>
    public bool? isTokenRedeemed { get; set; }
}

public class Status
{
    public int code { get; set; }
    public string description { get; set; } = null!;
    public string[] details { get; set; } = null!;
}
