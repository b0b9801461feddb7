// Stand-in for the MF's KSeF.Client SDK: the KSeF API 2.0 calls that KSeF_HTTP makes through the SDK,
// each one HTTP call through the RestClient's HttpClient (BaseAddress: the server; paths begin /v2/).
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Http;

namespace KSeF.Client.Clients;

public class KSeFClient(RestClient restClient)
{
    public Task<AuthStatus> GetAuthStatusAsync(string referenceNumber, string authenticationToken, CancellationToken ct = default) =>
        restClient.SendAsync<AuthStatus>(HttpMethod.Get, $"/v2/auth/{referenceNumber}", authenticationToken, null, ct);

    // redeem: authentication token -> access and refresh token
    public Task<AuthTokensResponse> GetAccessTokenAsync(string authenticationToken, CancellationToken ct = default) =>
        restClient.SendAsync<AuthTokensResponse>(HttpMethod.Post, "/v2/auth/token/redeem", authenticationToken, null, ct);

    public Task<AuthTokensResponse> RefreshAccessTokenAsync(string refreshToken, CancellationToken ct = default) =>
        restClient.SendAsync<AuthTokensResponse>(HttpMethod.Post, "/v2/auth/token/refresh", refreshToken, null, ct);

    public Task<SendInvoiceResponse> SendOnlineSessionInvoiceAsync(SendInvoiceRequest request, string sessionReferenceNumber, string accessToken, CancellationToken ct = default) =>
        restClient.SendAsync<SendInvoiceResponse>(HttpMethod.Post, $"/v2/sessions/online/{sessionReferenceNumber}/invoices", accessToken, request, ct);

    public Task<SessionStatusResponse> GetSessionStatusAsync(string sessionReferenceNumber, string accessToken, CancellationToken ct = default) =>
        restClient.SendAsync<SessionStatusResponse>(HttpMethod.Get, $"/v2/sessions/{sessionReferenceNumber}", accessToken, null, ct);

    public Task<SessionInvoice> GetSessionInvoiceAsync(string sessionReferenceNumber, string invoiceReferenceNumber, string accessToken, CancellationToken ct = default) =>
        restClient.SendAsync<SessionInvoice>(HttpMethod.Get, $"/v2/sessions/{sessionReferenceNumber}/invoices/{invoiceReferenceNumber}", accessToken, null, ct);

    // UPO: XML
    public Task<string> GetSessionInvoiceUpoByKsefNumberAsync(string sessionReferenceNumber, string ksefNumber, string accessToken, CancellationToken ct = default) =>
        restClient.SendAsync(HttpMethod.Get, $"/v2/sessions/{sessionReferenceNumber}/invoices/ksef/{ksefNumber}/upo", accessToken, null, ct);

    public Task<PagedInvoiceResponse> QueryInvoiceMetadataAsync(InvoiceQueryFilters filters, string accessToken, int pageOffset = 0, int pageSize = 10, SortOrder sortOrder = SortOrder.Asc, CancellationToken ct = default) =>
        restClient.SendAsync<PagedInvoiceResponse>(HttpMethod.Post, $"/v2/invoices/query/metadata?pageOffset={pageOffset}&pageSize={pageSize}&sortOrder={sortOrder}", accessToken, filters, ct);

    // the invoice's XML as it was sent
    public Task<string> GetInvoiceAsync(string ksefNumber, string accessToken, CancellationToken ct = default) =>
        restClient.SendAsync(HttpMethod.Get, $"/v2/invoices/ksef/{ksefNumber}", accessToken, null, ct);
}
