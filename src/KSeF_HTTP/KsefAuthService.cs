using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace KSeF_HTTP;

/// <summary>
///     Usługi autoryzacji KSeF.
/// </summary>
public static class KsefAuthService
{
    /// <summary>
    ///     Downloads the latest public key certificate from MF KSeF and returns the certificate that is
    ///     intended for token encryption (only authoritative source)
    /// </summary>
    public static async Task<string> GetKsefPublicCertAsync(string baseUrl)
    {
        using var http = new HttpClient();

        // MF zwraca ZAWSZE ten sam, właściwy JSON — nie odgadujemy żadnego endpointa.
        var json = await http.GetStringAsync($"{baseUrl}/security/public-key-certificates");

        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // The root must be a JSON array. The first entry whose usage list contains
        // KsefTokenEncryption wins. An entry missing "usage" or "certificate" throws
        // KeyNotFoundException.
        foreach (var el in root.EnumerateArray())
        {
            var usage = el.GetProperty("usage").EnumerateArray();
            foreach (var u in usage)
                if (u.GetString() == "KsefTokenEncryption")
                    return el.GetProperty("certificate").GetString()!;
        }

        throw new Exception("Brak certyfikatu MF z usage=KsefTokenEncryption.");
    }

    /// <summary>
    /// Odczytuje wartość "arn" z części payload tokenu jwt.
    /// </summary>
    /// <param name="jwt">jwt</param>
    /// <returns>Wartość "arn".</returns>
    public static string ExtractArnFromJwt(string jwt)
    {
        // A JWT is header.payload.signature, so index 1 is the payload. A string with no '.'
        // throws IndexOutOfRangeException.
        var payload = jwt.Split('.')[1]; // payload to drugi element
        payload = payload.Replace('-', '+').Replace('_', '/'); // base64url → base64
        // Base64url drops the '=' padding, so it is restored to a multiple of 4: a 22-char payload
        // becomes 24 with "==". Remainder 0 needs none; remainder 1 is never valid, and
        // FromBase64String throws on it.
        switch (payload.Length % 4)
        {
            case 2: payload += "=="; break;
            case 3: payload += "="; break;
        }

        var json = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
        using var doc = JsonDocument.Parse(json);

        return doc.RootElement.GetProperty("arn").GetString()!;
    }

    /// <summary>
    /// Encrypts ksefId to bytes
    /// </summary>
    /// <param name="data">ksefId</param>
    /// <param name="baseUrl">kses base url</param>
    /// <returns>Encrypted ksefId bytes</returns>
    private static async Task<byte[]> EncryptRsaOaepAsync(string data, string baseUrl)
    {
        byte[] dataBytes = Encoding.UTF8.GetBytes(data);

        // The certificate is fetched again on every call and arrives as base64 DER.
        using var cert = new X509Certificate2(Convert.FromBase64String(await GetKsefPublicCertAsync(baseUrl)));
        using var rsa = cert.GetRSAPublicKey();

        // The OAEP-SHA256 plaintext is limited by key size. For a 2048-bit key that is 256 − 2·32
        // − 2 = 190 bytes of token|timestamp.
        return rsa.Encrypt(dataBytes, RSAEncryptionPadding.OaepSHA256);
    }

    /// <summary>
    /// Szyfruje token KSeF z timestampem, wysyła żądanie uwierzytelnienia
    /// i zwraca numer referencyjny oraz token uwierzytelniający.
    /// </summary>
    public static async Task<AuthTokenResult> GetAccessTokenUsingKsefTokenAsync(
        HttpClient http,
        string baseUrl,
        string jwtToken,
        string nip,
        string challenge,
        long timestampMs)
    {
        // 1) token+timestamp
        var tokenWithTimestamp = $"{jwtToken}|{timestampMs}";
        // Only the timestamp is printed; the token itself is masked.
        Console.WriteLine($"tokenWithTimestamp: [***|{timestampMs}]");
        Console.WriteLine($"CHALLENGE_FOR_ENCRYPTION = [{challenge}]");
        Console.WriteLine($"TIMESTAMPMS_FOR_ENCRYPTION = [{timestampMs}]");
        Log("GET AUTORYZACJA START");
        
        // 2) RSA-OAEP zaszyfrowany token (z timestamp)
        var encryptedKsefId =
            Convert.ToBase64String(await EncryptRsaOaepAsync(tokenWithTimestamp, baseUrl));

        // Exactly 10 characters is sent as Nip; any other length is sent as InternalId.
        var contextIdentifierType = nip.Length == 10 ? "Nip" : "InternalId";

        var authRequest = new
        {
            challenge,
            contextIdentifier = new
            {
               type = contextIdentifierType, value = nip
            },
            encryptedToken = encryptedKsefId
        };
        Console.WriteLine("Wysyłany request:");
        Console.WriteLine(JsonSerializer.Serialize(authRequest, new JsonSerializerOptions { WriteIndented = true }));
        
        var url = $"{baseUrl}/auth/ksef-token";  // ← poprawny endpoint
        Log("GET AUTORYZACJA URL: " + url);
        
        var response = await http.PostAsJsonAsync($"{baseUrl}/auth/ksef-token", authRequest);
        
        if (!response.IsSuccessStatusCode)
        {
            var err = await response.Content.ReadAsStringAsync();
            throw new Exception($"MF zwróciło błąd: {response.StatusCode}\n{err}");
        }
        
        // An empty or null JSON body becomes an exception instead of a null result.
        var sessionInfo = await response.Content.ReadFromJsonAsync<AuthTokenResponse>()
            ?? throw new Exception("MF zwróciło pustą odpowiedź podczas Redeem.");
        
        return new AuthTokenResult
        {
            ReferenceNumber = sessionInfo.ReferenceNumber,
            Token = sessionInfo.AuthenticationToken.Token,
            ValidUntil = sessionInfo.AuthenticationToken.ValidUntil
        };
        
    }

    private static void Log(string message)
    {
        try
        {
            var logDir = @"c:\obvavan\KSeF_HTTP\Logs";
            Directory.CreateDirectory(logDir);

            // One file per local calendar day.
            var logFile = Path.Combine(logDir, $"server_log_{DateTime.Now:yyyy-MM-dd}.txt");

            // jedna łatwa linia
            var line = $"{DateTime.Now:HH:mm:ss} | {message}";

            Console.WriteLine(line);

            // A failed file write is swallowed, so logging never interrupts authorization.
            try { File.AppendAllText(logFile, line + Environment.NewLine, Encoding.UTF8); }
            catch
            {
                // ignored
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Błąd zapisu logu: " + e.Message);
        }
    }
}
