// KsefServer: a stand-in for the KSeF API 2.0 server of the Ministry of Finance, for tests and local
// runs of KSeF_HTTP. It listens on 127.0.0.1 and the port given as its first argument, keeps all its
// state in memory and makes its two RSA key pairs and certificates at start.
// The KSeF tokens it accepts come from the setting KSEF_TOKENS: "<NIP>=<token>;<NIP>=<token>…".
// Start: dotnet run --project stubs/KsefServer -- 5080   (API root: http://127.0.0.1:5080/v2)
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var ksef = new KsefState(Environment.GetEnvironmentVariable("KSEF_TOKENS") ?? "");

app.MapGet("/v2/security/public-key-certificates", () => Results.Json(new[]
{
    PublicKey(ksef.TokenCertificate, "KsefTokenEncryption"),
    PublicKey(ksef.SymmetricKeyCertificate, "SymmetricKeyEncryption"),
}));

app.MapPost("/v2/auth/challenge", () =>
{
    var (challenge, timestamp) = ksef.IssueChallenge();
    Console.WriteLine("challenge " + challenge);
    return Results.Json(new { challenge, timestamp = timestamp.ToString("o"), timestampMs = timestamp.ToUnixTimeMilliseconds() });
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"KsefServer: http://127.0.0.1:{port}/v2"));
app.Run();

static object PublicKey(X509Certificate2 certificate, string usage) => new
{
    certificate = Convert.ToBase64String(certificate.RawData),
    validFrom = certificate.NotBefore.ToUniversalTime().ToString("o"),
    validTo = certificate.NotAfter.ToUniversalTime().ToString("o"),
    usage = new[] { usage },
};

// Everything the server knows, in memory.
class KsefState
{
    public readonly RSA TokenKey = RSA.Create(2048), SymmetricKey = RSA.Create(2048);
    public readonly X509Certificate2 TokenCertificate, SymmetricKeyCertificate;
    public readonly Dictionary<string, string> NipByToken = new();    // accepted KSeF tokens
    readonly Dictionary<string, DateTimeOffset> challenges = new();   // issued, not yet used
    readonly object gate = new();

    public KsefState(string tokens)
    {
        TokenCertificate = SelfSigned(TokenKey, "CN=KSeF stand-in KsefTokenEncryption");
        SymmetricKeyCertificate = SelfSigned(SymmetricKey, "CN=KSeF stand-in SymmetricKeyEncryption");
        foreach (var pair in tokens.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var (nip, token) = (pair[..pair.IndexOf('=')], pair[(pair.IndexOf('=') + 1)..]);
            NipByToken[token] = nip;
        }
    }

    static X509Certificate2 SelfSigned(RSA key, string subject) =>
        new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));

    // KSeF's reference numbers: 20261210-CR-XXXXXXXXXX-XXXXXXXXXX-XX
    public static string Reference(string kind) =>
        $"{DateTime.UtcNow:yyyyMMdd}-{kind}-{Hex(5)}-{Hex(5)}-{Hex(1)}";

    public static string Hex(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes));

    public (string, DateTimeOffset) IssueChallenge()
    {
        var (challenge, timestamp) = (Reference("CR"), DateTimeOffset.UtcNow);
        lock (gate) challenges[challenge] = timestamp;
        return (challenge, timestamp);
    }

    // A challenge serves once: its timestamp, or null when it was not issued or is used.
    public DateTimeOffset? UseChallenge(string challenge)
    {
        lock (gate)
            return challenges.Remove(challenge, out var timestamp) ? timestamp : null;
    }
}
