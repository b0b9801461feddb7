// KsefServer (stand-in for the KSeF API 2.0 server): online sessions, their invoices and UPOs.
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using static KsefState;

/// <summary>
/// Keeps online sessions and their invoices in memory under one lock. Each invoice is decrypted
/// with its session's AES key and judged as soon as it arrives, so its status, KSeF number and UPO
/// are ready at the first query. KSeF answers 202 and processes invoices later.
/// </summary>
class Session(string reference, string nip, byte[] key, byte[] iv, JsonElement formCode)
{
    public readonly string Reference = reference, Nip = nip;
    public readonly byte[] Key = key, Iv = iv;
    public readonly JsonElement FormCode = formCode;
    public readonly DateTimeOffset Created = DateTimeOffset.UtcNow, ValidUntil = DateTimeOffset.UtcNow.AddHours(12);
    public bool Closed;
    public readonly List<Invoice> Invoices = [];
}

class Invoice(Session session, int ordinalNumber)
{
    public readonly Session Session = session;
    public readonly int OrdinalNumber = ordinalNumber;
    public readonly string Reference = KsefState.Reference("EE");
    public readonly DateTimeOffset Received = DateTimeOffset.UtcNow;
    public int Code;
    public string Description = "", Hash = "";
    public string[] Details = [];
    public string? KsefNumber;
    public byte[] Content = [];       // the XML as it was sent
    public XElement? Document;

    // An FA (3) field by its path below Faktura, e.g. "Podmiot1/DaneIdentyfikacyjne/NIP"
    public string? Field(string path) =>
        path.Split('/').Aggregate(Document, (element, name) => element?.Elements().FirstOrDefault(e => e.Name.LocalName == name))?.Value;
}

partial class OnlineSessions(KsefState ksef, string root)
{
    const string FileError = "Błąd weryfikacji pliku faktury", SemanticError = "Błąd weryfikacji semantyki dokumentu faktury";
    readonly Dictionary<string, Session> sessions = new();
    public readonly List<Invoice> Accepted = [];   // invoices with a KSeF number, all sessions

    public void Map(WebApplication app)
    {
        MapQueries(app);

        app.MapPost("/v2/sessions/online", async (HttpRequest request) =>
        {
            var grant = ksef.Bearer(request, "access");
            if (grant == null) return Unauthorized();
            JsonElement formCode;
            byte[] key, iv;
            try
            {
                var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
                formCode = body.GetProperty("formCode").Clone();
                var encryption = body.GetProperty("encryption");
                key = ksef.SymmetricKey.Decrypt(Convert.FromBase64String(encryption.GetProperty("encryptedSymmetricKey").GetString()!), RSAEncryptionPadding.OaepSHA256);
                iv = Convert.FromBase64String(encryption.GetProperty("initializationVector").GetString()!);
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or CryptographicException)
            {
                return Error(400, 21405, "Błąd walidacji danych wejściowych", e.Message);
            }
            if (key.Length != 32 || iv.Length != 16)
                return Error(400, 21405, "Błąd walidacji danych wejściowych", "Klucz AES-256 i wektor IV o długości 16 bajtów");
            var session = new Session(Reference("SO"), grant.Authentication.Nip, key, iv, formCode);
            lock (sessions) sessions[session.Reference] = session;
            Console.WriteLine($"session {session.Reference} {session.Nip}");
            return Results.Json(new { referenceNumber = session.Reference, validUntil = session.ValidUntil.ToString("o") }, statusCode: 201);
        });

        app.MapPost("/v2/sessions/online/{reference}/invoices", async (string reference, HttpRequest request) =>
        {
            var (session, denied) = Find(request, reference);
            if (session == null) return denied!;
            if (session.Closed) return Error(400, 21180, "Sesja nie jest aktywna", reference);
            Invoice invoice;
            try
            {
                var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
                lock (sessions) invoice = Receive(session, body);
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                return Error(400, 21405, "Błąd walidacji danych wejściowych", e.Message);
            }
            Console.WriteLine($"invoice {invoice.Reference} {invoice.Code} {invoice.KsefNumber} {string.Join(' ', invoice.Details)}");
            return Results.Json(new { referenceNumber = invoice.Reference }, statusCode: 202);
        });

        app.MapPost("/v2/sessions/online/{reference}/close", (string reference, HttpRequest request) =>
        {
            var (session, denied) = Find(request, reference);
            if (session == null) return denied!;
            if (session.Closed) return Error(400, 21180, "Sesja nie jest aktywna", reference);
            session.Closed = true;
            return Results.NoContent();
        });

        app.MapGet("/v2/sessions/{reference}", (string reference, HttpRequest request) =>
        {
            var (session, denied) = Find(request, reference);
            if (session == null) return denied!;
            lock (sessions)
                return Results.Json(new
                {
                    status = session.Closed ? new { code = 200, description = "Sesja interaktywna przetworzona pomyślnie" }
                                            : new { code = 100, description = "Sesja interaktywna otwarta" },
                    dateCreated = session.Created.ToString("o"),
                    validUntil = session.ValidUntil.ToString("o"),
                    invoiceCount = session.Invoices.Count,
                    successfulInvoiceCount = session.Invoices.Count(i => i.Code == 200),
                    failedInvoiceCount = session.Invoices.Count(i => i.Code != 200),
                    upo = (object?)null,
                });
        });

        app.MapGet("/v2/sessions/{reference}/invoices", (string reference, HttpRequest request) =>
        {
            var (session, denied) = Find(request, reference);
            if (session == null) return denied!;
            lock (sessions) return Results.Json(new { invoices = session.Invoices.Select(Status).ToList() });
        });

        app.MapGet("/v2/sessions/{reference}/invoices/{invoiceReference}", (string reference, string invoiceReference, HttpRequest request) =>
        {
            var (session, denied) = Find(request, reference);
            if (session == null) return denied!;
            lock (sessions)
            {
                var invoice = session.Invoices.FirstOrDefault(i => i.Reference == invoiceReference);
                return invoice == null ? Error(404, 21404, "Nie znaleziono faktury", invoiceReference) : Results.Json(Status(invoice));
            }
        });

        app.MapGet("/v2/sessions/{reference}/invoices/ksef/{ksefNumber}/upo", (string reference, string ksefNumber, HttpRequest request) =>
        {
            var (session, denied) = Find(request, reference);
            if (session == null) return denied!;
            lock (sessions)
            {
                var invoice = session.Invoices.FirstOrDefault(i => i.KsefNumber == ksefNumber);
                return invoice == null ? Error(404, 21404, "Nie znaleziono faktury", ksefNumber) : Results.Text(Upo(invoice), "application/xml");
            }
        });
    }

    // The session, when the request's access token is of its NIP; else the refusal.
    (Session?, IResult?) Find(HttpRequest request, string reference)
    {
        var grant = ksef.Bearer(request, "access");
        if (grant == null) return (null, Unauthorized());
        lock (sessions)
            return sessions.TryGetValue(reference, out var session) && session.Nip == grant.Authentication.Nip
                ? (session, null) : (null, Error(404, 21304, "Nie znaleziono sesji", reference));
    }

    // Decrypts and checks one invoice: accepted with a KSeF number (200), or rejected with KSeF's code.
    Invoice Receive(Session session, JsonElement body)
    {
        var invoice = new Invoice(session, session.Invoices.Count + 1) { Hash = body.GetProperty("invoiceHash").GetString()! };
        var rejection = Verify(session, invoice, body, body.GetProperty("encryptedInvoiceContent").GetString()!);
        session.Invoices.Add(invoice);
        (invoice.Code, invoice.Description, invoice.Details) = rejection ?? (200, "Sukces", []);
        if (rejection == null)
        {
            // The last two hex digits are random here, while in real KSeF numbers they are a
            // checksum of the rest of the number.
            invoice.KsefNumber = $"{session.Nip}-{invoice.Received:yyyyMMdd}-{Hex(6)}-{Hex(1)}";
            Accepted.Add(invoice);
        }
        return invoice;
    }

    (int, string, string[])? Verify(Session session, Invoice invoice, JsonElement body, string content)
    {
        byte[] encrypted = Convert.FromBase64String(content);
        if (Sha256(encrypted) != body.GetProperty("encryptedInvoiceHash").GetString() || encrypted.Length != body.GetProperty("encryptedInvoiceSize").GetInt64())
            return (430, FileError, ["Skrót lub rozmiar zaszyfrowanej faktury nie zgadza się z jej treścią"]);
        try
        {
            using var aes = Aes.Create();
            aes.Key = session.Key;
            invoice.Content = aes.DecryptCbc(encrypted, session.Iv);
        }
        catch (CryptographicException)
        {
            return (435, "Błąd odszyfrowania pliku", ["Faktura nie daje się odszyfrować kluczem sesji"]);
        }
        if (Sha256(invoice.Content) != invoice.Hash || invoice.Content.Length != body.GetProperty("invoiceSize").GetInt64())
            return (430, FileError, ["Skrót lub rozmiar faktury nie zgadza się z jej treścią"]);
        try
        {
            invoice.Document = XDocument.Load(new MemoryStream(invoice.Content)).Root;
        }
        catch (XmlException e)
        {
            return (450, SemanticError, [e.Message]);
        }
        // Apart from the hash, size and decryption checks, this stub checks only for a Faktura
        // root with a seller NIP, P_1 and P_2, and that P_1 parses as a date. KSeF validates the
        // whole invoice against the FA (3) XSD schema.
        string[] missing = ["Podmiot1/DaneIdentyfikacyjne/NIP", "Fa/P_1", "Fa/P_2"];
        missing = invoice.Document?.Name.LocalName != "Faktura" ? ["Faktura"] : missing.Where(path => string.IsNullOrWhiteSpace(invoice.Field(path))).ToArray();
        if (missing.Length > 0 || !DateOnly.TryParse(invoice.Field("Fa/P_1"), out _))
            return (450, SemanticError, missing.Length > 0 ? missing.Select(path => "Brak elementu " + path).ToArray() : ["Nieprawidłowa data P_1"]);
        if (invoice.Field("Podmiot1/DaneIdentyfikacyjne/NIP") != session.Nip)
            return (410, "Nieprawidłowy zakres uprawnień", [$"Sprzedawca (Podmiot1) nie jest uwierzytelnionym podmiotem {session.Nip}"]);
        var original = Accepted.FirstOrDefault(i => i.Session.Nip == session.Nip && i.Field("Fa/P_2") == invoice.Field("Fa/P_2"));
        if (original != null)
            return (440, "Duplikat faktury", [$"Faktura {invoice.Field("Fa/P_2")} ma już numer KSeF {original.KsefNumber}"]);
        return null;
    }

    static string Sha256(byte[] data) => Convert.ToBase64String(SHA256.HashData(data));

    object Status(Invoice invoice)
    {
        string? accepted = invoice.KsefNumber == null ? null : invoice.Received.ToString("o");
        return new
        {
            ordinalNumber = invoice.OrdinalNumber,
            referenceNumber = invoice.Reference,
            invoiceNumber = invoice.Field("Fa/P_2"),
            ksefNumber = invoice.KsefNumber,
            invoiceHash = invoice.Hash,
            invoicingDate = invoice.Received.ToString("o"),
            acquisitionDate = accepted,
            permanentStorageDate = accepted,
            upoDownloadUrl = accepted == null ? null : $"{root}/v2/sessions/{invoice.Session.Reference}/invoices/ksef/{invoice.KsefNumber}/upo",
            invoicingMode = "Online",
            status = new { code = invoice.Code, description = invoice.Description, details = invoice.Details },
        };
    }

    // The UPO (official receipt) of an accepted invoice
    static string Upo(Invoice invoice)
    {
        // The UPO here is built unsigned from the invoice's fields and its time of receipt, while
        // KSeF issues its UPO as a signed XML document.
        XNamespace ns = "http://upo.schematy.mf.gov.pl/KSeF/v4-3";
        var upo = new XElement(ns + "Potwierdzenie",
            new XElement(ns + "NazwaPodmiotuPrzyjmujacego", "Ministerstwo Finansów (serwer zastępczy KSeF)"),
            new XElement(ns + "NumerReferencyjnySesji", invoice.Session.Reference),
            new XElement(ns + "Uwierzytelnienie", new XElement(ns + "IdKontekstu", new XElement(ns + "Nip", invoice.Session.Nip))),
            new XElement(ns + "Dokument",
                new XElement(ns + "NipSprzedawcy", invoice.Field("Podmiot1/DaneIdentyfikacyjne/NIP")),
                new XElement(ns + "NumerKSeFDokumentu", invoice.KsefNumber),
                new XElement(ns + "NumerFaktury", invoice.Field("Fa/P_2")),
                new XElement(ns + "DataWystawieniaFaktury", invoice.Field("Fa/P_1")),
                new XElement(ns + "DataPrzeslaniaDokumentu", invoice.Received.ToString("o")),
                new XElement(ns + "DataNadaniaNumeruKSeF", invoice.Received.ToString("o")),
                new XElement(ns + "SkrotDokumentu", invoice.Hash)));
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + upo;
    }
}
