// Stand-in for the MF's KSeF.Client SDK: the exceptions of a failed KSeF call.
namespace KSeF.Client.Core.Exceptions;

public class KsefApiException(int statusCode, string responseBody)
    : Exception($"KSeF HTTP {statusCode}: {responseBody}");

// HTTP 429: too many requests
public class KsefRateLimitException(string responseBody) : KsefApiException(429, responseBody);
