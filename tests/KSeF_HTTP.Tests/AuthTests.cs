using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using static KSeF_HTTP.Tests.KsefHttp;

namespace KSeF_HTTP.Tests;

// J4-J7: authentication in KSeF
public class AuthTests
{
    static void AssertTokens(System.Text.Json.JsonElement answer)
    {
        Assert.Equal("ok", Text(answer, "status"));
        Assert.NotEmpty(Text(answer, "accessToken"));
        Assert.NotEmpty(Text(answer, "refreshToken"));
        Assert.True(DateTimeOffset.Parse(Text(answer, "accessValid")) > DateTimeOffset.Now);
        Assert.Matches(@"^\d{8}-AU-", Text(answer, "sessionReference"));
        Assert.NotEmpty(Text(answer, "sessionToken"));
    }

    [Fact]
    public void J4_InitSessionWithKsefToken()
    {
        using var program = new KsefHttp(StartArgument());
        AssertTokens(program.InitSession());
    }

    [Fact]
    public void J5_InitSessionWithCertificate()
    {
        string workDir = Directory.CreateTempSubdirectory("ksef_http_").FullName;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=Jan Kowalski, SERIALNUMBER=TINPL-{KsefServer.Nip}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        File.WriteAllBytes(Path.Combine(workDir, "firma.pfx"), certificate.Export(X509ContentType.Pfx, "Haslo-J5!"));

        using var program = new KsefHttp(StartArgument(token: "", certPfx: "firma.pfx", certPfxPass: "Haslo-J5!"), workDir);
        AssertTokens(program.InitSession());
    }

    [Fact]
    public void J6_SessionTokenRedeemsTheAuthenticationAgain()
    {
        using var program = new KsefHttp(StartArgument());
        var init = program.InitSession();
        var answer = program.Send(new { operation = "session_token", sessionReference = Text(init, "sessionReference"), sessionToken = Text(init, "sessionToken") });
        Assert.Equal("ok", Text(answer, "status"));
        Assert.NotEmpty(Text(answer, "accessToken"));
        Assert.NotEqual(Text(init, "accessToken"), Text(answer, "accessToken"));
        Assert.NotEmpty(Text(answer, "refreshToken"));
    }

    [Fact]
    public async Task J7_RefreshTokenGivesANewAccessToken()
    {
        using var program = new KsefHttp(StartArgument());
        var init = program.InitSession();
        var answer = program.Send(new { operation = "refresh_token", accessToken = Text(init, "accessToken"), refreshToken = Text(init, "refreshToken") });
        Assert.Equal("ok", Text(answer, "status"));
        Assert.NotEmpty(Text(answer, "accessToken"));
        Assert.NotEqual(Text(init, "accessToken"), Text(answer, "accessToken"));
        Assert.DoesNotContain(Text(init, "refreshToken"), program.LogFiles);
        Assert.DoesNotContain(Text(answer, "accessToken"), program.LogFiles);
        var open = program.Send(new { operation = "session_open", accessToken = Text(answer, "accessToken"), systemCode = "FA (3)", schemaVersion = "1-0E", formCode = "FA" });
        Assert.Equal("ok", Text(open, "status"));
        using var ksef = new HttpClient();
        ksef.DefaultRequestHeaders.Authorization = new("Bearer", Text(answer, "accessToken"));
        Assert.True((await ksef.GetAsync($"{KsefServer.Instance.Url}/sessions/{Text(open, "sessionReference")}")).IsSuccessStatusCode);
    }

    [Fact]
    public void KsefTokenThatKsefDoesNotKnowIsAnErrorAnswerAndTheServerGoesOn()
    {
        using var program = new KsefHttp(StartArgument(token: "20261210-EC-0000000000-0000000000-00|nip-5265877635|zly"));
        var answer = program.InitSession();
        Assert.Equal("error", Text(answer, "status"));
        Assert.Equal("ok", Text(program.Send(new { operation = "challenge" }), "status"));
    }
}
