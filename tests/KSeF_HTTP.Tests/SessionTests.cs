/*
 * Opens an online session against the fake KSeF server in each test and checks the session
 * operations. These cover sending invoices, invoice and session status, UPO confirmations, listing
 * the session's invoices and closing the session. Most tests first send one invoice through
 * SendAccepted, which requires both the send answer and the later status to succeed. They then
 * query with the session reference, access token or KSeF number that those answers carry.
 */
using System.Text.Json;
using System.Xml.Linq;
using Xunit;
using static KSeF_HTTP.Tests.KsefHttp;

namespace KSeF_HTTP.Tests;

// J8-J16: the online session and its invoices
public class SessionTests
{
    /// <summary>
    /// Returns the whole status, not just the KSeF number, because callers also check its
    /// description, dates and UPO link; the out parameter gives the generated invoice number.
    /// </summary>
    static JsonElement SendAccepted(OnlineSession session, out string number)
    {
        Assert.Equal("ok", Text(session.SendInvoice(OnlineSession.Invoice(out number)), "status"));
        var status = session.CheckStatus();
        Assert.Equal(200, status.GetProperty("statusCode").GetInt32());
        return status;
    }

    [Fact]
    public void J8_SessionOpen()
    {
        using var session = new OnlineSession();
        Assert.Equal("ok", Text(session.Open, "status"));
        Assert.Matches(@"^\d{8}-SO-", session.Reference);
        // The reported validity must lie in the future right after the session opens.
        Assert.True(DateTimeOffset.Parse(Text(session.Open, "sessionValid")) > DateTimeOffset.Now);
    }

    [Fact]
    public void J9_SendInvoice()
    {
        using var session = new OnlineSession();
        var answer = session.SendInvoice(OnlineSession.Invoice(out _));
        Assert.Equal("ok", Text(answer, "status"));
        Assert.Matches(@"^\d{8}-EE-", Text(answer, "invoiceReference"));
    }

    [Fact]
    public void J10_CheckStatusOfTwoInvoicesInOneSession()
    {
        using var session = new OnlineSession();
        var first = SendAccepted(session, out string firstNumber);
        var second = SendAccepted(session, out string secondNumber);
        foreach (var (status, number) in new[] { (first, firstNumber), (second, secondNumber) })
        {
            Assert.Equal("Sukces", Text(status, "statusDescription"));
            // Doubled braces in the interpolated pattern give literal quantifiers, so the number
            // must be the seller NIP, eight digits, twelve uppercase hex digits and two more,
            // joined by hyphens.
            Assert.Matches($@"^{KsefServer.Nip}-\d{{8}}-[0-9A-F]{{12}}-[0-9A-F]{{2}}$", Text(status, "ksefNumber"));
            Assert.Equal(number, Text(status, "invoiceNumber"));
            // Acquisition by KSeF may not come before the invoicing date.
            Assert.True(DateTimeOffset.Parse(Text(status, "acquisitionDate")) >= DateTimeOffset.Parse(Text(status, "invoicingDate")));
            Assert.Contains(Text(status, "ksefNumber") + "/upo", Text(status, "upoDownloadUrl"));
        }
        // Two invoices in one session must get distinct KSeF numbers.
        Assert.NotEqual(Text(first, "ksefNumber"), Text(second, "ksefNumber"));
    }

    [Fact]
    public void J10_MalformedInvoiceGetsKsefRejectionAndTheServerGoesOn()
    {
        using var session = new OnlineSession();
        // Unclosed XML is still accepted when sent; the rejection shows only in the status, as
        // code 450 with a null KSeF number, and a following challenge shows the server still
        // answers.
        Assert.Equal("ok", Text(session.SendInvoice("<Faktura><Fa>niedomknięta"), "status"));
        var status = session.CheckStatus();
        Assert.Equal(450, status.GetProperty("statusCode").GetInt32());
        Assert.Equal("Błąd weryfikacji semantyki dokumentu faktury", Text(status, "statusDescription"));
        Assert.Equal(JsonValueKind.Null, status.GetProperty("ksefNumber").ValueKind);
        Assert.Equal("ok", Text(session.Send(new { operation = "challenge" }), "status"));
    }

    [Fact]
    public void J11_SessionStatus()
    {
        using var session = new OnlineSession();
        var answer = session.Send(new { operation = "session_status", sessionReferenceNumber = session.Reference, accessToken = session.AccessToken });
        Assert.Equal("ok", Text(answer, "status"));
        // An open session reports 100 here, and after session_close the same query gives 200.
        Assert.Equal("100", Text(answer, "txt"));
    }

    [Fact]
    public void J12_InvoiceStatus()
    {
        using var session = new OnlineSession();
        var sent = session.SendInvoice(OnlineSession.Invoice(out _));
        var answer = session.Send(new { operation = "invoice_status", invoiceReferenceNumber = Text(sent, "invoiceReference"), accessToken = session.AccessToken });
        // invoice_status returns the code as a string, unlike the numeric statusCode from
        // CheckStatus, and its invoiceNumber field holds a number starting with the seller NIP.
        Assert.Equal("200", Text(answer, "statusCode"));
        Assert.StartsWith(KsefServer.Nip + "-", Text(answer, "invoiceNumber"));
    }

    // the UPO of an accepted invoice, through the SDK (invoice_upo) or plain HTTP (get_upo)
    static void AssertUpo(string operation)
    {
        using var session = new OnlineSession();
        var status = SendAccepted(session, out string number);
        string ksefNumber = Text(status, "ksefNumber");
        var answer = session.Send(new { operation, sessionReferenceNumber = session.Reference, invoiceKsefNumber = ksefNumber });
        Assert.Equal("ok", Text(answer, "status"));
        // The UPO arrives as XML text; elements are matched by local name, so namespaces are
        // ignored, and Single makes a missing or repeated element fail.
        var upo = XDocument.Parse(Text(answer, "invoiceUPO")).Root!;
        Assert.Equal("Potwierdzenie", upo.Name.LocalName);
        string Value(string name) => upo.Descendants().Single(e => e.Name.LocalName == name).Value;
        Assert.Equal(session.Reference, Value("NumerReferencyjnySesji"));
        Assert.Equal(ksefNumber, Value("NumerKSeFDokumentu"));
        Assert.Equal(number, Value("NumerFaktury"));
    }

    [Fact]
    public void J13_InvoiceUpoThroughTheSdk() => AssertUpo("invoice_upo");

    [Fact]
    public void J14_GetUpoOverHttp() => AssertUpo("get_upo");

    [Fact]
    public void J15_SessionInvoices()
    {
        using var session = new OnlineSession();
        var status = SendAccepted(session, out string number);
        var answer = session.Send(new { operation = "session_invoices", sessionReferenceNumber = session.Reference });
        Assert.Equal("ok", Text(answer, "status"));
        // Here invoiceUPO holds JSON text whose invoices object wraps an Invoices array.
        var invoices = JsonDocument.Parse(Text(answer, "invoiceUPO")).RootElement.GetProperty("invoices").GetProperty("Invoices");
        // A fresh session with one accepted invoice must list exactly that invoice.
        var invoice = Assert.Single(invoices.EnumerateArray());
        Assert.Equal(number, Text(invoice, "InvoiceNumber"));
        Assert.Equal(Text(status, "ksefNumber"), Text(invoice, "KsefNumber"));
        Assert.Equal(200, invoice.GetProperty("Status").GetProperty("Code").GetInt32());
    }

    [Fact]
    public void J16_SessionClose()
    {
        using var session = new OnlineSession();
        SendAccepted(session, out _);
        Assert.Equal("ok", Text(session.Send(new { operation = "session_close", sessionReferenceNumber = session.Reference, accessToken = session.AccessToken }), "status"));
        var status = session.Send(new { operation = "session_status", sessionReferenceNumber = session.Reference, accessToken = session.AccessToken });
        Assert.Equal("200", Text(status, "txt"));
    }
}
