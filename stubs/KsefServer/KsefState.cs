// KsefServer (stand-in for the KSeF API 2.0 server): its state in memory, the tokens and authentications.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

// Everything the server knows, in memory.
class KsefState
{
    public readonly RSA TokenKey = RSA.Create(2048), SymmetricKey = RSA.Create(2048);
    public readonly X509Certificate2 TokenCertificate, SymmetricKeyCertificate;
    public readonly Dictionary<string, string> NipByToken = new();    // accepted KSeF tokens
    readonly Dictionary<string, DateTimeOffset> challenges = new();   // issued, not yet used
    readonly Dictionary<string, Grant> grants = new();                // tokens: authentication, access, refresh
    readonly object gate = new();

    // KSeF's error answer
    public static IResult Error(int httpStatus, int code, string description, params string[] details) =>
        Results.Json(new { exception = new { exceptionDetailList = new[] { new { exceptionCode = code, exceptionDescription = description, details } } } },
            statusCode: httpStatus);

    public static IResult Unauthorized() => Error(401, 21001, "Brak lub nieważny token uwierzytelniający");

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

    // An authentication checked at once: 200, or 450 with the reason of the failure.
    public object StartAuthentication(string nip, string method, string? failure)
    {
        var op = new Authentication(Reference("AU"), nip, method)
        {
            Code = failure == null ? 200 : 450,
            Description = failure == null ? "Uwierzytelnianie zakończone sukcesem" : "Uwierzytelnianie zakończone niepowodzeniem",
            Details = failure == null ? [] : [failure],
        };
        Console.WriteLine($"auth {op.Reference} {nip} {op.Code} {failure}");
        return new { referenceNumber = op.Reference, authenticationToken = Grant("auth", op, TimeSpan.FromMinutes(15)) };
    }

    // A new token of the kind, bound to the authentication (and its NIP), as {token, validUntil}.
    public object Grant(string kind, Authentication authentication, TimeSpan lifetime)
    {
        var grant = new Grant(kind, authentication, DateTimeOffset.UtcNow + lifetime);
        string token = Hex(32);
        lock (gate) grants[token] = grant;
        return new { token, validUntil = grant.ValidUntil.ToString("o") };
    }

    // The valid token of the kind that the request carries as Bearer, or null.
    public Grant? Bearer(HttpRequest request, string kind)
    {
        string header = request.Headers.Authorization.ToString();
        lock (gate)
            return header.StartsWith("Bearer ") && grants.TryGetValue(header[7..], out var grant)
                && grant.Kind == kind && grant.ValidUntil > DateTimeOffset.UtcNow ? grant : null;
    }
}

record Authentication(string Reference, string Nip, string Method)
{
    public DateTimeOffset StartDate { get; } = DateTimeOffset.UtcNow;
    public int Code { get; init; }
    public string Description { get; init; } = "";
    public string[] Details { get; init; } = [];
    public bool Redeemed { get; set; }
}

record Grant(string Kind, Authentication Authentication, DateTimeOffset ValidUntil);

// Lets SignedXml check ECDSA-SHA256 signatures (certificates with EC keys).
public class EcdsaSha256Description : SignatureDescription
{
    public EcdsaSha256Description() => (KeyAlgorithm, DigestAlgorithm) = (typeof(ECDsa).AssemblyQualifiedName, "SHA256");

    public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key) => new Deformatter((ECDsa)key);

    class Deformatter(ECDsa key) : AsymmetricSignatureDeformatter
    {
        public override void SetKey(AsymmetricAlgorithm newKey) => key = (ECDsa)newKey;
        public override void SetHashAlgorithm(string name) { }
        public override bool VerifySignature(byte[] hash, byte[] signature) => key.VerifyHash(hash, signature);
    }
}
