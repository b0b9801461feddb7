// Stand-in for the MF's KSeF.Client SDK: builds the request that sends one encrypted invoice in an
// online session (in the namespace that KSeF_lib.cs imports for the SDK's builders).
using KSeF.Client.Core.Models.Sessions;

namespace KSeF.Client.Api.Builders.BatchSession;

public class SendInvoiceOnlineSessionRequestBuilder
{
    private readonly SendInvoiceRequest request = new();

    public static SendInvoiceOnlineSessionRequestBuilder Create() => new();

    public SendInvoiceOnlineSessionRequestBuilder WithInvoiceHash(string hash, long size)
    {
        request.InvoiceHash = hash;
        request.InvoiceSize = size;
        return this;
    }

    public SendInvoiceOnlineSessionRequestBuilder WithEncryptedDocumentHash(string hash, long size)
    {
        request.EncryptedInvoiceHash = hash;
        request.EncryptedInvoiceSize = size;
        return this;
    }

    public SendInvoiceOnlineSessionRequestBuilder WithEncryptedDocumentContent(string base64Content)
    {
        request.EncryptedInvoiceContent = base64Content;
        return this;
    }

    public SendInvoiceRequest Build() => request;
}
