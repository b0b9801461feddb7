// KsefServer: a stand-in for the KSeF API 2.0 server of the Ministry of Finance, for tests and local
// runs of KSeF_HTTP. It listens on 127.0.0.1 and the port given as its first argument, keeps all its
// state in memory and makes its two RSA key pairs and certificates at start.
// The KSeF tokens it accepts come from the setting KSEF_TOKENS: "<NIP>=<token>;<NIP>=<token>…".
// Start: dotnet run --project stubs/KsefServer -- 5080   (API root: http://127.0.0.1:5080/v2)
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;
using static KsefState;

// Serves the authentication endpoints of the KSeF API 2.0 from in-memory state, judging each KSeF
// token or signed AuthTokenRequest as soon as it arrives. A challenge works only once, and the
// authentication token a client gets back is then redeemed for access and refresh tokens, which
// the session endpoints check.
int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
CryptoConfig.AddAlgorithm(typeof(EcdsaSha256Description), "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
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

// KSeF token: "<token>|<timestampMs of the challenge>" encrypted with the KsefTokenEncryption key
app.MapPost("/v2/auth/ksef-token", async (HttpRequest request) =>
{
    string challenge, nip, encryptedToken;
    try
    {
        var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
        (challenge, nip, encryptedToken) = (body.GetProperty("challenge").GetString()!,
            body.GetProperty("contextIdentifier").GetProperty("value").GetString()!, body.GetProperty("encryptedToken").GetString()!);
    }
    catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
    {
        return Error(400, 21405, "Błąd walidacji danych wejściowych", e.Message);
    }
    var timestamp = ksef.UseChallenge(challenge);
    string? failure = timestamp == null ? "Nieznany lub wykorzystany challenge" : null;
    if (failure == null)
    {
        try
        {
            string plain = Encoding.UTF8.GetString(ksef.TokenKey.Decrypt(Convert.FromBase64String(encryptedToken), RSAEncryptionPadding.OaepSHA256));
            int bar = plain.LastIndexOf('|');
            if (bar < 0 || plain[(bar + 1)..] != timestamp!.Value.ToUnixTimeMilliseconds().ToString())
                failure = "Nieprawidłowy znacznik czasu tokenu";
            else if (!ksef.NipByToken.TryGetValue(plain[..bar], out var tokenNip) || tokenNip != nip)
                failure = "Nieprawidłowy token KSeF dla kontekstu " + nip;
        }
        catch (FormatException) { failure = "Nie można odszyfrować tokenu"; }
        catch (CryptographicException) { failure = "Nie można odszyfrować tokenu"; }
    }
    // KSeF reports a new authentication as in progress until it has been checked, but this stub
    // decides before it answers, so the first status query already gives 200 or 450.
    return Results.Json(ksef.StartAuthentication(nip, "Token", failure), statusCode: 202);
});

// Signed AuthTokenRequest: an enveloped XML signature carrying the certificate, whose subject names the NIP
app.MapPost("/v2/auth/xades-signature", async (HttpRequest request) =>
{
    var doc = new XmlDocument { PreserveWhitespace = true };
    var names = new XmlNamespaceManager(doc.NameTable);
    names.AddNamespace("a", "http://ksef.mf.gov.pl/auth/token/2.0");
    string? challenge = null, nip = null;
    try
    {
        doc.LoadXml(await new StreamReader(request.Body).ReadToEndAsync());
        challenge = doc.SelectSingleNode("/a:AuthTokenRequest/a:Challenge", names)?.InnerText;
        nip = doc.SelectSingleNode("/a:AuthTokenRequest/a:ContextIdentifier/a:Nip", names)?.InnerText;
    }
    catch (XmlException) { }
    if (challenge == null || nip == null)
        return Error(400, 21405, "Błąd walidacji danych wejściowych", "Oczekiwano AuthTokenRequest z Challenge i ContextIdentifier/Nip");
    string? failure = ksef.UseChallenge(challenge) == null ? "Nieznany lub wykorzystany challenge" : SignatureFailure(doc, nip);
    return Results.Json(ksef.StartAuthentication(nip, "QualifiedSignature", failure), statusCode: 202);
});

app.MapGet("/v2/auth/{referenceNumber}", (string referenceNumber, HttpRequest request) =>
{
    var grant = ksef.Bearer(request, "auth");
    if (grant?.Authentication.Reference != referenceNumber) return Unauthorized();
    var op = grant.Authentication;
    return Results.Json(new
    {
        startDate = op.StartDate.ToString("o"),
        authenticationMethod = op.Method,
        status = new { code = op.Code, description = op.Description, details = op.Details },
        isTokenRedeemed = op.Redeemed,
    });
});

app.MapPost("/v2/auth/token/redeem", (HttpRequest request) =>
{
    var grant = ksef.Bearer(request, "auth");
    if (grant == null) return Unauthorized();
    if (grant.Authentication.Code != 200)
        return Error(400, 21301, "Uwierzytelnianie nie zakończyło się sukcesem", grant.Authentication.Details);
    grant.Authentication.Redeemed = true;
    return Results.Json(new
    {
        accessToken = ksef.Grant("access", grant.Authentication, TimeSpan.FromMinutes(15)),
        refreshToken = ksef.Grant("refresh", grant.Authentication, TimeSpan.FromDays(7)),
    });
});

app.MapPost("/v2/auth/token/refresh", (HttpRequest request) =>
{
    var grant = ksef.Bearer(request, "refresh");
    return grant == null ? Unauthorized() : Results.Json(new { accessToken = ksef.Grant("access", grant.Authentication, TimeSpan.FromMinutes(15)) });
});

new OnlineSessions(ksef, $"http://127.0.0.1:{port}").Map(app);

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"KsefServer: http://127.0.0.1:{port}/v2"));
app.Run();

// The reason a signed AuthTokenRequest is refused, or null when its signature holds for the NIP.
static string? SignatureFailure(XmlDocument doc, string nip)
{
    // This stub checks only a plain enveloped XML signature and accepts any certificate,
    // self-signed included, whose subject contains the NIP anywhere. KSeF requires a XAdES
    // signature with a qualified or KSeF certificate.
    if (doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl).Item(0) is not XmlElement element)
        return "Brak podpisu";
    var signedXml = new SignedXml(doc);
    try
    {
        signedXml.LoadXml(element);
        var certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(d => d.Certificates!.OfType<X509Certificate2>()).FirstOrDefault();
        if (certificate == null)
            return "Brak certyfikatu w podpisie";
        if (signedXml.SignedInfo!.References.Count != 1 || ((Reference)signedXml.SignedInfo.References[0]!).Uri != "")
            return "Podpis nie obejmuje całego dokumentu";
        if (!signedXml.CheckSignature(certificate, true))
            return "Nieprawidłowy podpis";
        return certificate.Subject.Contains(nip) ? null : "Podmiot certyfikatu nie wskazuje NIP " + nip;
    }
    catch (CryptographicException e)
    {
        return "Nieprawidłowy podpis: " + e.Message;
    }
}

static object PublicKey(X509Certificate2 certificate, string usage) => new
{
    certificate = Convert.ToBase64String(certificate.RawData),
    validFrom = certificate.NotBefore.ToUniversalTime().ToString("o"),
    validTo = certificate.NotAfter.ToUniversalTime().ToString("o"),
    usage = new[] { usage },
};
