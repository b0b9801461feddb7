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
