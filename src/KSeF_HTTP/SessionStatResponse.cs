/*
 * Deserialization targets for a list of per-invoice statuses, each carrying identifiers,
 * processing dates and a status code. Dates are nullable DateTimeOffset values, so missing dates
 * stay null. String properties have no initializers and stay null when absent from the JSON.
 */
namespace KSeF_HTTP;

public class SessionStatResponse
{
    public List<InvoiceStatus> Invoices { get; set; } = null!;
}

public class InvoiceStatusCode
{
    public int Code { get; set; }
    public string Description { get; set; } = null!;
}

public class InvoiceStatus
{
    public int OrdinalNumber { get; set; }
    public string ReferenceNumber { get; set; }
    public string InvoiceNumber { get; set; }
    public string KsefNumber { get; set; }
    public string InvoiceHash { get; set; }
    public DateTimeOffset? InvoicingDate { get; set; }
    public DateTimeOffset? AcquisitionDate { get; set; }
    public DateTimeOffset? PermanentStorageDate { get; set; }
    public string UpoDownloadUrl { get; set; }
    public string InvoicingMode { get; set; }
    public InvoiceStatusCode Status { get; set; }
}
