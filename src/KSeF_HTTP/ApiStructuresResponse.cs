/*
 * Session status response classes with PascalCase names, which match camelCase JSON only when the
 * deserializer options are case-insensitive, as with JsonSerializerDefaults.Web.
 */
using System.Text.Json.Serialization;

namespace KSeF_HTTP;

/// <summary>
/// API 2.0 Session Status Response Structure
/// </summary>
public class SessionStatusResponseDto
{
    public StatusDto Status { get; set; } = null!;
    public UpoDto? Upo { get; set; }
    /// <summary>
    /// The counts are nullable, so missing fields stay null instead of zero.
    /// </summary>
    public int? InvoiceCount { get; set; }
    public int? SuccessfulInvoiceCount { get; set; }
    public int? FailedInvoiceCount { get; set; }
}

public class StatusDto
{
    public int Code { get; set; }
    public string Description { get; set; } = null!;
}

public class UpoDto
{
    public List<object> Pages { get; set; } = null!;
}
