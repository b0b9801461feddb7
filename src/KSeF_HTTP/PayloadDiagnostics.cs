/*
 * Prints each field of a SendInvoiceRequest to the console for debugging. The plain and encrypted
 * hashes are shown beside their sizes, the encrypted content is cut to its first 100 characters,
 * and a missing corrected-invoice hash prints as the text null.
 */
using System.Text.Json;
using KSeF.Client.Core.Models.Sessions;

namespace KSeF_HTTP;

/// <summary>
/// Dump outgoing API request payloads for debugging
/// </summary>
public static class PayloadDiagnostics
{
    public static void DumpSendInvoiceRequest(SendInvoiceRequest request)
    {
        Console.WriteLine("=== SendInvoiceRequest ===");
        Console.WriteLine($"InvoiceHash (SHA-256): {request.InvoiceHash}");
        Console.WriteLine($"InvoiceSize: {request.InvoiceSize} bytes");
        Console.WriteLine($"EncryptedInvoiceHash (SHA-256): {request.EncryptedInvoiceHash}");
        Console.WriteLine($"EncryptedInvoiceSize: {request.EncryptedInvoiceSize} bytes");
        // The range slice needs at least 100 characters of content, or it throws
        // ArgumentOutOfRangeException.
        Console.WriteLine($"EncryptedInvoiceContent (first 100 chars): {request.EncryptedInvoiceContent[..100]}...");
        Console.WriteLine($"OfflineMode: {request.OfflineMode}");
        Console.WriteLine($"HashOfCorrectedInvoice: {request.HashOfCorrectedInvoice ?? "null"}");
    }
}
