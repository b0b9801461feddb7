// Stand-in for the MF's KSeF.Client SDK: the models of the KSeF API 2.0 answers and requests that
// KSeF_HTTP reads or sets, with only those members (JSON: camelCase).
using System.Text.Json;

namespace KSeF.Client.Core.Models
{
    // {"code":…,"description":"…"} of an authentication, session or invoice
    public class StatusInfo
    {
        public int Code { get; set; }
        public string Description { get; set; } = "";
    }
}

namespace KSeF.Client.Core.Models.Authorization
{
    public class AuthStatus
    {
        public StatusInfo Status { get; set; } = new();
    }

    public class TokenInfo
    {
        public string Token { get; set; } = "";
    }

    // redeem answers both tokens, refresh the access token only
    public class AuthTokensResponse
    {
        public TokenInfo? AccessToken { get; set; }
        public TokenInfo? RefreshToken { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Certificates
{
    public enum PublicKeyCertificateUsage { KsefTokenEncryption, SymmetricKeyEncryption }

    public class PemCertificateInfo
    {
        public string Certificate { get; set; } = "";   // base64 DER
        public string ValidFrom { get; set; } = "";
        public string ValidTo { get; set; } = "";
        public List<PublicKeyCertificateUsage> Usage { get; set; } = [];
    }
}

namespace KSeF.Client.Core.Models.Sessions
{
    public class EncryptionInfo
    {
        public string EncryptedSymmetricKey { get; set; } = "";
        public string InitializationVector { get; set; } = "";
    }

    // the session's AES key and IV, and their form sent to KSeF
    public class EncryptionData
    {
        public byte[] CipherKey { get; set; } = [];
        public byte[] CipherIv { get; set; } = [];
        public EncryptionInfo EncryptionInfo { get; set; } = new();
    }

    public class SendInvoiceRequest
    {
        public string InvoiceHash { get; set; } = "";
        public long InvoiceSize { get; set; }
        public string EncryptedInvoiceHash { get; set; } = "";
        public long EncryptedInvoiceSize { get; set; }
        public string EncryptedInvoiceContent { get; set; } = "";
        public bool OfflineMode { get; set; }
        public string? HashOfCorrectedInvoice { get; set; }
    }

    public class SendInvoiceResponse
    {
        public string ReferenceNumber { get; set; } = "";
    }

    public class SessionStatusResponse
    {
        public StatusInfo Status { get; set; } = new();
    }

    // an invoice's status in a session
    public class SessionInvoice
    {
        public string? KsefNumber { get; set; }
        public StatusInfo Status { get; set; } = new();
    }
}

namespace KSeF.Client.Core.Models.Sessions.OnlineSession
{
    public class OpenOnlineSessionRequest
    {
        public EncryptionInfo Encryption { get; set; } = new();
    }

    public class OpenOnlineSessionResponse
    {
        public string ReferenceNumber { get; set; } = "";
        public DateTimeOffset ValidUntil { get; set; }
    }
}

namespace KSeF.Client.Core.Models.Invoices
{
    public enum InvoiceSubjectType { Subject1, Subject2 }
    public enum DateType { Issue, Invoicing, PermanentStorage }
    public enum SortOrder { Asc, Desc }

    public class DateRange
    {
        public DateType DateType { get; set; }
        public DateTimeOffset From { get; set; }
        public DateTimeOffset To { get; set; }
    }

    public class InvoiceQueryFilters
    {
        public InvoiceSubjectType SubjectType { get; set; }
        public DateRange DateRange { get; set; } = new();
    }

    public class PagedInvoiceResponse
    {
        public List<InvoiceMetadata> Invoices { get; set; } = [];
    }

    // one invoice of a metadata query; nested parts are kept as KSeF sent them
    public class InvoiceMetadata
    {
        public string KsefNumber { get; set; } = "";
        public string InvoiceNumber { get; set; } = "";
        public DateTimeOffset? IssueDate { get; set; }
        public DateTimeOffset? InvoicingDate { get; set; }
        public DateTimeOffset? AcquisitionDate { get; set; }
        public DateTimeOffset? PermanentStorageDate { get; set; }
        public JsonElement? Seller { get; set; }
        public JsonElement? Buyer { get; set; }
        public decimal? NetAmount { get; set; }
        public decimal? GrossAmount { get; set; }
        public decimal? VatAmount { get; set; }
        public string? Currency { get; set; }
        public string? InvoicingMode { get; set; }
        public string? InvoiceType { get; set; }
        public JsonElement? FormCode { get; set; }
        public bool? IsSelfInvoicing { get; set; }
        public bool? HasAttachment { get; set; }
        public string? InvoiceHash { get; set; }
        public string? HashOfCorrectedInvoice { get; set; }
        public JsonElement? ThirdSubjects { get; set; }
        public JsonElement? AuthorizedSubject { get; set; }
    }
}
