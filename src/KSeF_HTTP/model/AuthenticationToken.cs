/*
 * Pairs a nullable token string with its validity end time.
 */
namespace KSeF_HTTP;

public class AuthenticationToken
{
    public string? Token { get; set; }

    /// <summary>
    /// Not nullable; stays DateTime.MinValue unless set.
    /// </summary>
    public DateTime ValidUntil { get; set; }
}
