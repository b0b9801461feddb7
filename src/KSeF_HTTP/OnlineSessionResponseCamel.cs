/*
 * CamelCase deserialization target holding a session reference number and validity end time.
 */
namespace KSeF_HTTP;

public class OnlineSessionResponseCamel
{
    public string referenceNumber { get; set; } = null!;
    public DateTime validUntil { get; set; }
}
