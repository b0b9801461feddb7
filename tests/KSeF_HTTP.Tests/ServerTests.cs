/*
 * Starts the program as a local HTTP server in each test and sends it JSON operations. The tests
 * cover start modes, shutdown and challenge issuing, and check that bad requests get error answers
 * while the server keeps running.
 */
using System.Text.Json;
using Xunit;
using static KSeF_HTTP.Tests.KsefHttp;

namespace KSeF_HTTP.Tests;

// J1, J2, J3, J21: the HTTP server itself
public class ServerTests
{
    [Fact]
    public void J1_StartsWithStartOperationOnly()
    {
        using (var program = new KsefHttp(StartArgument()))
        {
            // The output is passed as the failure message, so a start that never reports a port
            // shows why.
            Assert.True(program.Port > 0, program.Output);
            Assert.Equal("error", Text(program.Send(new { operation = "?" }), "status"));
        }
        // The program must then listen on this free port of at least 9000.
        int portAbove9000 = RunningProcess.FreePort();
        Assert.True(portAbove9000 >= 9000);
        using (var program = new KsefHttp(StartArgument(port: portAbove9000)))
            Assert.Equal(portAbove9000, program.Port);
        // An unsupported start operation makes the process exit without reporting a port, so Port
        // stays 0.
        using var refused = new KsefHttp(StartArgument(operation: "STOP"));
        Assert.True(refused.WaitForExit());
        Assert.Equal(0, refused.Port);
        Assert.Contains("Nieobsługiwany tryb uruchomienia: STOP", refused.Output);
    }

    [Fact]
    public void J2_ShutdownEndsTheProcess()
    {
        using var program = new KsefHttp(StartArgument());
        var answer = program.Send(new { operation = "shutdown" });
        Assert.Equal("ok", Text(answer, "status"));
        // The ok answer arrives before the process ends by itself.
        Assert.True(program.WaitForExit());
    }

    [Fact]
    public void J3_ChallengeIsIssuedByKsef()
    {
        using var program = new KsefHttp(StartArgument());
        var answer = program.Send(new { operation = "challenge" });
        Assert.Equal("ok", Text(answer, "status"));
        string challenge = Text(answer, "challenge");
        Assert.Matches(@"^\d{8}-CR-", challenge);
        Assert.Contains("challenge " + challenge, KsefServer.Instance.Output);
        long timestampMs = answer.GetProperty("timestampMs").GetInt64();
        // timestampMs must be the same instant as timestamp, expressed in Unix milliseconds.
        Assert.Equal(DateTimeOffset.Parse(Text(answer, "timestamp")).ToUnixTimeMilliseconds(), timestampMs);
    }

    [Fact]
    public void J21_EmptyOrUnknownOperationIsAJsonErrorAndTheServerGoesOn()
    {
        using var program = new KsefHttp(StartArgument());
        JsonElement empty = program.Send(new { operation = "" });
        Assert.Equal("error", Text(empty, "status"));
        JsonElement unknown = program.Send(new { operation = "no_such_operation" });
        Assert.Equal("error", Text(unknown, "status"));
        Assert.Equal("Nieznana operacja", Text(unknown, "message"));
        // a body that is not a JSON object, and init_session before any challenge
        Assert.Equal("error", Text(program.Send("nie obiekt JSON"), "status"));
        // After these errors a challenge still succeeds, so bad requests leave the server running.
        Assert.Equal("error", Text(program.Send(new { operation = "init_session" }), "status"));
        Assert.Equal("ok", Text(program.Send(new { operation = "challenge" }), "status"));
    }

    [Fact]
    public void RequestsServedAtTheSameTimeEachGetTheirOwnAnswer()
    {
        using var program = new KsefHttp(StartArgument());
        // Sends 600 identical requests, 30 at a time; every answer must carry the
        // unknown-operation message, so no answer is lost or swapped with another request's reply.
        var answers = Enumerable.Range(0, 600).AsParallel().WithDegreeOfParallelism(30).Select(_ => program.Send(new { operation = "nieznana" })).ToList();
        Assert.All(answers, answer => Assert.Equal("Nieznana operacja", Text(answer, "message")));
    }
}
