/*
 * Carries a reference number and an authentication token; either may be null.
 */
namespace KSeF_HTTP;

public class AuthTokenResponse
{
    public string? ReferenceNumber { get; set; }

    public AuthenticationToken? AuthenticationToken { get; set; }

}
