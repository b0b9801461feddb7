// KsefServer (stand-in for the KSeF API 2.0 server): invoice metadata queries and invoice downloads,
// over the invoices that the online sessions accepted.
using System.Globalization;
using System.Text.Json;
using static KsefState;

partial class OnlineSessions
{
    void MapQueries(WebApplication app)
    {
        app.MapPost("/v2/invoices/query/metadata", async (HttpRequest request, int? pageOffset, int? pageSize, string? sortOrder) =>
        {
            var grant = ksef.Bearer(request, "access");
            if (grant == null) return Unauthorized();
            string subjectType, dateType;
            DateTimeOffset from, to;
            try
            {
                var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
                var range = body.GetProperty("dateRange");
                (subjectType, dateType) = (body.GetProperty("subjectType").GetString()!, range.GetProperty("dateType").GetString()!);
                from = range.GetProperty("from").GetDateTimeOffset();
                to = range.TryGetProperty("to", out var toElement) && toElement.ValueKind != JsonValueKind.Null ? toElement.GetDateTimeOffset() : DateTimeOffset.MaxValue;
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                return Error(400, 21405, "Błąd walidacji danych wejściowych", e.Message);
            }
            // Subject1: the context is the seller (Podmiot1), Subject2: the buyer (Podmiot2)
            string? party = subjectType switch { "Subject1" => "Podmiot1", "Subject2" => "Podmiot2", _ => null };
            Func<Invoice, DateTimeOffset>? date = dateType switch
            {
                "Issue" => i => DateTimeOffset.Parse(i.Field("Fa/P_1")!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal),
                "Invoicing" or "PermanentStorage" => i => i.Received,
                _ => null,
            };
            int offset = pageOffset ?? 0, size = pageSize ?? 10;
            if (party == null || date == null || offset < 0 || size < 10 || size > 250)
                return Error(400, 21405, "Błąd walidacji danych wejściowych", "subjectType: Subject1|Subject2, dateType: Issue|Invoicing|PermanentStorage, pageSize: 10..250");
            List<Invoice> found;
            lock (sessions)
                found = Accepted.Where(i => i.Field(party + "/DaneIdentyfikacyjne/NIP") == grant.Authentication.Nip && date(i) >= from && date(i) <= to).ToList();
            found = (sortOrder == "Desc" ? found.OrderByDescending(date) : found.OrderBy(date)).ToList();
            return Results.Json(new
            {
                hasMore = found.Count > offset + size,
                isTruncated = false,
                invoices = found.Skip(offset).Take(size).Select(Metadata).ToList(),
            });
        });

        // the invoice's XML as it was sent, to its seller or buyer
        app.MapGet("/v2/invoices/ksef/{ksefNumber}", (string ksefNumber, HttpRequest request) =>
        {
            var grant = ksef.Bearer(request, "access");
            if (grant == null) return Unauthorized();
            Invoice? invoice;
            lock (sessions)
                invoice = Accepted.FirstOrDefault(i => i.KsefNumber == ksefNumber && (i.Field("Podmiot1/DaneIdentyfikacyjne/NIP") == grant.Authentication.Nip
                                                                                 || i.Field("Podmiot2/DaneIdentyfikacyjne/NIP") == grant.Authentication.Nip));
            return invoice == null ? Error(404, 21404, "Nie znaleziono faktury", ksefNumber) : Results.Bytes(invoice.Content, "application/xml");
        });
    }

    static object Metadata(Invoice invoice)
    {
        decimal? Amount(string path) => decimal.TryParse(invoice.Field(path), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : null;
        string? buyerNip = invoice.Field("Podmiot2/DaneIdentyfikacyjne/NIP");
        string received = invoice.Received.ToString("o");
        return new
        {
            ksefNumber = invoice.KsefNumber,
            invoiceNumber = invoice.Field("Fa/P_2"),
            issueDate = invoice.Field("Fa/P_1"),
            invoicingDate = received,
            acquisitionDate = received,
            permanentStorageDate = received,
            seller = new { nip = invoice.Field("Podmiot1/DaneIdentyfikacyjne/NIP"), name = invoice.Field("Podmiot1/DaneIdentyfikacyjne/Nazwa") },
            buyer = new
            {
                identifier = new { type = buyerNip == null ? "None" : "Nip", value = buyerNip },
                name = invoice.Field("Podmiot2/DaneIdentyfikacyjne/Nazwa"),
            },
            netAmount = Amount("Fa/P_13_1"),
            grossAmount = Amount("Fa/P_15"),
            vatAmount = Amount("Fa/P_14_1"),
            currency = invoice.Field("Fa/KodWaluty"),
            invoicingMode = "Online",
            invoiceType = invoice.Field("Fa/RodzajFaktury"),
            formCode = invoice.Session.FormCode,
            isSelfInvoicing = false,
            hasAttachment = false,
            invoiceHash = invoice.Hash,
            hashOfCorrectedInvoice = (string?)null,
            thirdSubjects = Array.Empty<object>(),
            authorizedSubject = (object?)null,
        };
    }
}
