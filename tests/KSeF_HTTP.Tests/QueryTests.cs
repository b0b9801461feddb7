/*
 * Tests the invoice query operations on invoices that were first sent and accepted in an online
 * session, and the run with no argument. SendAccepted gets a KSeF number, Query asks for one day
 * of invoices, Listed picks out the entry with that number, and SavedXml reads the file the
 * program wrote for it. Each query therefore depends on sending and checking status first.
 */
using System.Text.Json;
using Xunit;
using static KSeF_HTTP.Tests.KsefHttp;

namespace KSeF_HTTP.Tests;

// J17-J20: invoice queries and the SSZ check
public class QueryTests
{
    static readonly string Today = DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>
    /// Fails the test unless the status checked after sending has code 200, so the returned KSeF
    /// number always belongs to an accepted invoice.
    /// </summary>
    static string SendAccepted(OnlineSession session, string xml)
    {
        session.SendInvoice(xml);
        var status = session.CheckStatus();
        Assert.Equal(200, status.GetProperty("statusCode").GetInt32());
        return Text(status, "ksefNumber");
    }

    /// <summary>
    /// Both ends of the date range get the same value, so each query covers a single day: dateFrom
    /// 2020-01-15 asks for 2020-01-15 to 2020-01-15, and no dateFrom asks for today.
    /// </summary>
    static JsonElement Query(OnlineSession session, string operation, string range, string? ksefNumber = null, string? dateFrom = null) =>
        session.Send(new { operation, dateFrom = dateFrom ?? Today, dateTo = dateFrom ?? Today, range, page = "250", ksefNumber });

    /// <summary>
    /// Requires status ok and a count equal to the array length, then returns the one entry with
    /// the given KSeF number; Assert.Single fails both when there is no match and when there are
    /// duplicates.
    /// </summary>
    static JsonElement Listed(JsonElement answer, string ksefNumber)
    {
        Assert.Equal("ok", Text(answer, "status"));
        Assert.Equal(answer.GetProperty("invoices").GetArrayLength(), answer.GetProperty("count").GetInt32());
        return Assert.Single(answer.GetProperty("invoices").EnumerateArray(), i => Text(i, "KsefNumber") == ksefNumber);
    }

    /// <summary>
    /// Resolves the entry's FilePath against the program's work directory so the saved file can be
    /// compared with the XML that was sent.
    /// </summary>
    static string SavedXml(OnlineSession session, JsonElement listed) => File.ReadAllText(Path.Combine(session.Program.WorkDir, Text(listed, "FilePath")));

    [Fact]
    public void J17_GetInvoicesAsSellerAndAsBuyer()
    {
        // The bought invoice has the other taxpayer as seller, so it is sent in that taxpayer's
        // own session, which is closed before the main session opens.
        string bought = OnlineSession.Invoice(out _, seller: KsefServer.OtherNip, buyer: KsefServer.Nip);
        string boughtKsef;
        using (var seller = new OnlineSession(KsefServer.OtherNip, KsefServer.OtherToken))
            boughtKsef = SendAccepted(seller, bought);
        using var session = new OnlineSession();
        string sold = OnlineSession.Invoice(out string soldNumber);
        string soldKsef = SendAccepted(session, sold);

        var asSeller = Query(session, "get_invoices", "S");
        var soldListed = Listed(asSeller, soldKsef);
        Assert.Equal(soldNumber, Text(soldListed, "InvoiceNumber"));
        Assert.Equal(sold, SavedXml(session, soldListed));
        // Listing as seller must leave out the invoice where this taxpayer is the buyer, and the
        // buyer listing below checks the reverse.
        Assert.DoesNotContain(asSeller.GetProperty("invoices").EnumerateArray(), i => Text(i, "KsefNumber") == boughtKsef);

        var asBuyer = Query(session, "get_invoices", "Z");
        Assert.Equal(bought, SavedXml(session, Listed(asBuyer, boughtKsef)));
        Assert.DoesNotContain(asBuyer.GetProperty("invoices").EnumerateArray(), i => Text(i, "KsefNumber") == soldKsef);
    }

    [Fact]
    public void J17_DateRangeWithoutInvoicesIsEmpty()
    {
        using var session = new OnlineSession();
        // A past day with no invoices gives status empty and count zero rather than an error.
        var answer = Query(session, "get_invoices", "S", dateFrom: "2020-01-15");
        Assert.Equal("empty", Text(answer, "status"));
        Assert.Equal(0, answer.GetProperty("count").GetInt32());
    }

    [Fact]
    public void J18_GetHeadersSavesNothing()
    {
        using var session = new OnlineSession();
        string ksefNumber = SendAccepted(session, OnlineSession.Invoice(out string number));
        var listed = Listed(Query(session, "get_headers", "S"), ksefNumber);
        Assert.Equal(number, Text(listed, "InvoiceNumber"));
        Assert.Equal(KsefServer.OtherNip, listed.GetProperty("Buyer").GetProperty("identifier").GetProperty("value").GetString());
        Assert.Equal(123.00m, listed.GetProperty("GrossAmount").GetDecimal());
        // Headers come back only in the answer, and no XML file may appear anywhere under the work
        // directory.
        Assert.Empty(Directory.GetFiles(session.Program.WorkDir, "*.xml", SearchOption.AllDirectories));
    }

    [Fact]
    public void J19_GetInvoiceXmlOfOneInvoice()
    {
        using var session = new OnlineSession();
        // A first invoice is sent so the query by KSeF number has another invoice to leave out; a
        // count of 1 shows it did.
        SendAccepted(session, OnlineSession.Invoice(out _));
        string xml = OnlineSession.Invoice(out _);
        string ksefNumber = SendAccepted(session, xml);
        var answer = Query(session, "get_invoice_xml", "S", ksefNumber);
        Assert.Equal(1, answer.GetProperty("count").GetInt32());
        Assert.Equal(xml, SavedXml(session, Listed(answer, ksefNumber)));
    }

    [Fact]
    public void J20_SszCheckWithInputArgsFile()
    {
        string workDir = Directory.CreateTempSubdirectory("ksef_http_").FullName;
        // The certificate password written here is checked at the end to be absent from the log
        // files.
        File.WriteAllText(Path.Combine(workDir, @"c:\obvavan\input_args.json"), JsonSerializer.Serialize(StartArgument(certPfxPass: "Haslo-SSZ")));
        // no argument: the SSZ check; its last step waits for a key, which needs a console (here it ends there)
        using var program = new RunningProcess("src", "KSeF_HTTP.dll", [], new() { ["KSEF_TEST_URL"] = KsefServer.Instance.Url }, workDir);
        Assert.NotNull(program.WaitFor("SSZ MODE: Testy zakończone"));
        string output = program.Output;
        // The challenge the program printed must also appear in the fake server's output, which
        // shows the server issued it.
        string challenge = System.Text.RegularExpressions.Regex.Match(output, @"Otrzymany challenge: (\S+)").Groups[1].Value;
        Assert.Contains("challenge " + challenge, KsefServer.Instance.Output);
        Assert.Matches("2-init_session jako odpowiedź z biblioteki: .*\"status\":\"ok\",\"accessToken\":\"\\w+\",\"refreshToken\":\"\\w+\"", output);
        Assert.Matches("\"sessionref\":\"\\d{8}-SO-", output);
        Assert.Contains("\"result\":\"session_close\",\"status\":\"ok\"", output);
        // No port line means this run starts no HTTP server.
        Assert.DoesNotContain("PORT:", output);
        // The logs show the token field masked and contain neither the token nor the password.
        Assert.Contains("\"TokenMF\": \"***\"", program.LogFiles);
        Assert.DoesNotContain(KsefServer.Token, program.LogFiles);
        Assert.DoesNotContain("Haslo-SSZ", program.LogFiles);
    }
}
