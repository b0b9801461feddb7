/*
 * Computes the size and the SHA-256 and SHA-1 digests of a byte array as Base64 strings, and
 * prints encryption material, hashes and encrypted bytes to the console for debugging.
 * GetMetaDataWithSha1 fills a FileMetadata that DumpFileMetadata can later print. The dump methods
 * only read their inputs.
 */
using System.Security.Cryptography;
using KSeF.Client.Core.Models.Sessions;

namespace KSeF_HTTP;

/// <summary>
/// File metadata for hashing operations
/// </summary>
public class FileMetadata
{
    public int FileSize { get; set; }
    public string HashSHA { get; set; } = null!; // SHA-256
    public string HashSHA1 { get; set; } = null!; // SHA-1
}

/// <summary>
/// Computes both SHA-256 and SHA-1 hashes of a file
/// </summary>
public static class CryptoExtensions
{
    /// <summary>
    /// Both digests cover the whole array, so an empty array gives size 0 and the digests of empty
    /// input. A null array throws ArgumentNullException before any hashing.
    /// </summary>
    public static FileMetadata GetMetaDataWithSha1(this byte[] file)
    {
        ArgumentNullException.ThrowIfNull(file);
        
        using var sha256 = SHA256.Create();
        using var sha1 = SHA1.Create();
        
        var sha256Hash = sha256.ComputeHash(file);
        var sha1Hash = sha1.ComputeHash(file);
        
        return new FileMetadata
        {
            FileSize = file.Length,
            HashSHA = Convert.ToBase64String(sha256Hash),
            HashSHA1 = Convert.ToBase64String(sha1Hash)
        };
    }
}

/// <summary>
/// Dump encryption data, file metadata and encrypted invoices for debugging
/// </summary>
public static class EncryptionDiagnostics
{
    /// <summary>
    /// Prints the key length but not the key itself. The RSA-encrypted key is Base64-decoded only
    /// to report its byte length, so text that is not valid Base64 throws FormatException.
    /// </summary>
    public static void DumpEncryptionData(EncryptionData encryptionData)
    {
        Console.WriteLine("=== EncryptionData ===");
        Console.WriteLine("AES Key (Base64): [hidden]");
        Console.WriteLine($"AES Key Length: {encryptionData.CipherKey.Length} bytes");
        Console.WriteLine($"IV (Base64): {Convert.ToBase64String(encryptionData.CipherIv)}");
        Console.WriteLine($"IV Length: {encryptionData.CipherIv.Length} bytes");
        Console.WriteLine($"RSA Encrypted Key (Base64): {encryptionData.EncryptionInfo.EncryptedSymmetricKey}");
        Console.WriteLine($"RSA Encrypted Key Length: {Convert.FromBase64String(encryptionData.EncryptionInfo.EncryptedSymmetricKey).Length} bytes");
    }

    public static void DumpFileMetadata(string label, FileMetadata metadata)
    {
        Console.WriteLine($"=== {label} ===");
        Console.WriteLine($"Size: {metadata.FileSize} bytes");
        Console.WriteLine($"SHA-1: {metadata.HashSHA1}");
        Console.WriteLine($"SHA-256: {metadata.HashSHA}");
    }

    public static void DumpEncryptedInvoice(byte[] encryptedInvoice)
    {
        Console.WriteLine("=== Encrypted Invoice ===");
        Console.WriteLine($"Length: {encryptedInvoice.Length} bytes");
        // Base64 maps each 3 bytes to 4 characters, so the 100-character prefix shows the first 75
        // bytes, and the slice needs at least that much text.
        Console.WriteLine($"Base64 (first 100 chars): {Convert.ToBase64String(encryptedInvoice)[..100]}...");
    }
}
