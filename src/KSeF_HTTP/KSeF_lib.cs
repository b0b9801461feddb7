/*
 * Drives one client's exchange with the KSeF v2 API: authentication, an AES-encrypted online
 * session for sending invoices, status and UPO queries, and invoice download by date range. Each
 * public operation returns a JSON string or a small result object. The steps depend on each other
 * through fields: the constructor and init() fix the mode and the main HttpClient, and
 * get_challengeAsync stores the challenge. get_ses_RefTokAsync exchanges that challenge for access
 * and refresh tokens and builds the SDK client and a second HttpClient, and ses_openAsync creates
 * the AES key that send_invAsync uses. Several of these fields are static, so all instances share
 * one configuration and one session.
 */
using KSeF.Client.Api.Builders.BatchSession;
using KSeF.Client.Api.Services;
using KSeF.Client.Clients;
using KSeF.Client.Core.Exceptions;
using KSeF.Client.Core.Models;
using KSeF.Client.Core.Models.Authorization;
using KSeF.Client.Core.Models.Certificates;
using KSeF.Client.Core.Models.Invoices;
using KSeF.Client.Core.Models.Sessions;
using KSeF.Client.Core.Models.Sessions.OnlineSession;
using KSeF.Client.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using KSeF_Client.Core.ClassModels;

namespace KSeF_HTTP
{
    /// <summary>
    /// Holds the configuration and session state for every call. The static fields (mode, NIP, base
    /// URL, token, certificate paths, SDK client, session reference) are shared by all instances,
    /// so constructing a second KSeF_lib changes what the first one sees. Per-instance fields hold
    /// the challenge, the tokens, the AES data and the references of the last invoice sent.
    /// </summary>
    internal class KSeF_lib
    {
        /// <summary>
        /// SDK client, assigned only at the end of a successful get_ses_RefTokAsync. Every method
        /// that calls ksefClient needs that call to have completed first; until then the field is
        /// null.
        /// </summary>
        public static KSeF.Client.Clients.KSeFClient ksefClient;

        /// <summary>
        /// Appends a timestamped line to a per-day debug file and swallows every exception, so
        /// logging cannot abort a KSeF call. The folder is not created here; if it is missing, the
        /// write throws inside the try and the message is dropped.
        /// </summary>
        private static void DebugLog(string msg)
        {
            try
            {
                string folder = @"c:\obvavan\ksef_http\Logs";
                string filename = "debug_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                File.AppendAllText(Path.Combine(folder, filename), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
            }
            catch { }
        }
        /// <summary>
        /// Mode letter from the constructor: D selects DEMO, P selects PROD, and anything else
        /// falls back to TEST. Several methods derive their base address again from this letter
        /// instead of reading urlBase.
        /// </summary>
        public static string tryb = "";
        public static string nip = "";
        /// <summary>
        /// Base address that the main HttpClient calls concatenate with paths such as
        /// /auth/challenge and /auth/token/redeem.
        /// </summary>
        public static string urlBase = "";
        static string token_MF = "";
        /// <summary>
        /// True when a non-empty token was passed to the constructor. It switches
        /// get_ses_RefTokAsync from certificate signing to token authentication and turns off the
        /// status polling in that method.
        /// </summary>
        static bool use_token = false;
        static string certPfxPath = "";
        static string passw = "";
        static string pkeyPath = "";
        private static int DefaultSleepTime = 1000;//domyślny interwał zapytań (ms)
        private static int DefaultMaxAttempts = 60;//domyślna maksymalna liczba prób
        /// <summary>
        /// Main client created by init(). It carries the challenge, the signed or token
        /// authentication, the status polling and the redeem. RedeemTokenAsync sets its default
        /// Authorization header, so every later request through it carries that Bearer token unless
        /// the request sets its own.
        /// </summary>
        private HttpClient http;//główny HttpClient
        /// <summary>
        /// Millisecond timestamp from the challenge response. It is sent together with the
        /// challenge when authenticating with a token.
        /// </summary>
        public long timestampMs;               // TimestampMs z KSeF

        /// <summary>
        /// Created lazily, only once, in ses_openAsync with a loader that fetches certificates over
        /// httpForKsef. send_invAsync uses it for the AES encryption of invoices.
        /// </summary>
        private CryptographyService cryptoService;
        /// <summary>
        /// Session AES key and IV generated by ses_openAsync and read by send_invAsync and
        /// OpenOnlineSessionAsync. A new ses_openAsync replaces them, so later invoices use the new
        /// key.
        /// </summary>
        private EncryptionData encryptionData;
        /// <summary>
        /// Client whose BaseAddress follows the mode, built in get_ses_RefTokAsync and shared with
        /// ksefClient. Requests through it use paths starting with /v2; by Uri rules a leading
        /// slash replaces any path part of BaseAddress, so only its scheme and host matter.
        /// </summary>
        private HttpClient httpForKsef;

        //================
        public string challenge = "";//challenge z KSeF
        public string timestamp = "";//timestamp z KSeF - nie jest używane
        /// <summary>
        /// Reference number, authentication token and expiry returned by the first authentication
        /// step. The status polling and get_access_tokenAsync send these values.
        /// </summary>
        public string ses_RefNum = "";//reference number dla sesji uwierzytelniania
        public string ses_Token = "";//dotyczy sesji uwierzytelniania
        public DateTime ses_Valid = DateTime.MinValue;//dotyczy sesji uwierzytelniania
        /// <summary>
        /// Set by get_ses_RefTokAsync, get_access_tokenAsync or get_refresh_tokenAsync. Every
        /// session, invoice and query call sends whichever value was stored last.
        /// </summary>
        public string access_Token = "";//główny access token
        public string refresh_Token = "";//dotyczy sesji uwierzytelniania
        public string signedXml = "";
        public string unsignedXml = "";//NEIUZYWAMY
        public string inv_XML = "";//zawiera pobrany xml faktury
        /// <summary>
        /// Together with schemaVersion and formCode below, this is the formCode object that
        /// ses_openAsync declares when it opens a session.
        /// </summary>
        public string systemCode = "FA (3)";
        public string schemaVersion = "1-0E";
        public string formCode = "FA";
        /// <summary>
        /// Static, so the most recently opened session is shared across instances. ses_closeAsync
        /// refuses to run while it is empty or whitespace, and send_invAsync sends into whatever
        /// session it names.
        /// </summary>
        public static string sessionReferenceNumber = ""; //reference number sesji online sesji online
        public static string sessionValidUntil = "";//dotyczy sesji online
        public string invoiceSessionReferenceNumber = "";
        /// <summary>
        /// Set by send_invAsync and read by ses_check_statAsync and get_invoiceStatusAsync to
        /// address the last invoice sent.
        /// </summary>
        public string invoiceReferenceNumber = "";//is.ReferenceNumber? - dla faktury w sesji online
        public string invoiceKsefNumber = "";//IS.Ksef numer dla faktury w sesji online
        public string invoiceUPO = "";//UPO faktury w KSeF w sesji online

        //============
        public KSeF_lib(string trb, string np, string tok, string ptx_pfx, string pas_pfx, string key_pth)// KSeF_lib -> konstruktor klasy
        {
            // zabezpieczone(puste) wywołanie - NIE JESTEŚMY W STANIE ZWRÓCIĆ BŁĘDU Z KONSTRUKTORA
            tryb = trb;
            // All configuration goes into static fields, so the last constructed instance decides
            // the mode, NIP, token and certificate for every instance. tok must not be null,
            // because its Length is read below.
            nip = np;
            token_MF = tok;
            use_token = (tok.Length > 0); 
            certPfxPath = ptx_pfx;
            passw = pas_pfx;
            pkeyPath = key_pth;

            // Trace: trb "D" gives KsefUrl.DEMO and "P" gives KsefUrl.PROD, while "T", an empty
            // string or a lowercase "d" gives KsefUrl.TEST, since the comparison is exact and
            // case-sensitive.
            urlBase = (trb == "D") ? KsefUrl.DEMO
                    : (trb == "P") ? KsefUrl.PROD
                                  : KsefUrl.TEST;
        }
        /// <summary>
        /// inicjalizuje obiekt HttpClient z parametrami konfiguracji zgodnymi z KSeF 2.0
        /// </summary>
        /// <returns>rezultat inicjalizacji</returns>
        public bool init()
        {
            // Must run before any call that uses the main http field, because only this method
            // creates it. It always returns true, and any exception raised during setup reaches
            // the caller.
            Console.WriteLine("[1] Inicjowanie klasy KSeF_lib...");
            Console.OutputEncoding = System.Text.Encoding.UTF8; // można zostawić
            DebugLog("[INIT] Start init w KSeF_lib");
            DebugLog($"[INIT] tryb: {tryb}, nip: {nip}, urlBase: {urlBase}");
            // The password and the token are logged only as a mask or an empty marker, so their
            // values do not reach the debug file from here.
            DebugLog($"[INIT] certPfxPath: {certPfxPath}, passw: {(passw.Length > 0 ? "***" : "(puste)")}, pkeyPath: {pkeyPath}");
            DebugLog($"[INIT] use_token: {use_token}, token_MF: {(token_MF.Length > 0 ? "***" : "(pusty)")}");
            DebugLog("[INIT] END");
            /// potrzebne dla wszystkich funkcji - zainicjalizowany obiekt HttpClient
                http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false
            });

            // Redirects are disabled on the handler above, so a 3xx answer reaches the callers as
            // a non-success status instead of being followed. Accept is reset and then limited to
            // JSON.
            http.DefaultRequestHeaders.Accept.Clear();
            http.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            http.DefaultRequestHeaders.UserAgent.ParseAdd("KSeF-HTTP-Client/1.0");

            // najważniejsze:
            // blokujemy 100-Continue (IIS/KSeF nie lubią tego w PowerShell)
            http.DefaultRequestHeaders.ExpectContinue = false;

            // Registers the EcdsaSha256SignatureDescription type under the XML-DSig ECDSA-SHA256
            // identifier, so lookups of that URI through CryptoConfig can find it. This has to
            // happen before any XML signing or checking meets that URI, which is why it sits in
            // init().
            CryptoConfig.AddAlgorithm(
    typeof(EcdsaSha256SignatureDescription),
    "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");

            return true;
        }
        //===========
        /// <summary>
        /// Pobiera dane uwierzytelnienia z KSeF (challenge, timestamp, timestampMs).
        /// </summary>
        /// <returns>JSON string zawierający challenge, timestamp i timestampMs.</returns>
        public async Task<string> get_challengeAsync()
        {
            // POSTs an empty body to the challenge endpoint through the main client, so init()
            // must have run. A non-2xx answer returns the ERROR JSON and leaves the stored
            // challenge untouched, so a later authentication would still use an older challenge.
            DebugLog("================================================");
            DebugLog("[CHALLENGE] Start");
            Console.WriteLine("[1] POST /v2/auth/challenge...");

            var challengeResponse = await http.PostAsync(urlBase + "/auth/challenge", null);
            // The body is read before the status check, so it is printed to the console even when
            // the request failed.
            string stringResponse = await challengeResponse.Content.ReadAsStringAsync();
            Console.WriteLine(stringResponse);

            if (!challengeResponse.IsSuccessStatusCode)
            {
                // The error JSON keeps the same property names as the success JSON, so a caller
                // can read Challenge, Timestamp and TimestampMs from either shape and only has to
                // check status.
                return JsonSerializer.Serialize(
                    new
                    {
                        result = "challenge",
                        status = "ERROR",
                        code = "brak",
                        Challenge = "",
                        Timestamp = "",
                        TimestampMs = 0
                    });
            }

            using var doc = JsonDocument.Parse(stringResponse);
            var root = doc.RootElement;

            // GetProperty throws KeyNotFoundException when a field is missing, and GetInt64 throws
            // when timestampMs is not an integer. Neither exception is caught here, so it reaches
            // the caller.
            string challenge = root.GetProperty("challenge").GetString();
            string timestamp = root.GetProperty("timestamp").GetString();
            long timestampMs = root.GetProperty("timestampMs").GetInt64();

            string result = JsonSerializer.Serialize(
                new
                {
                    result = "challenge",
                    status = "ok",
                    code = "200",
                    Challenge = challenge,
                    Timestamp = timestamp,
                    TimestampMs = timestampMs
                });
            DebugLog("[CHALLENGE] get_challengeAsync DONE");
            DebugLog("    Challenge: " + challenge);
            DebugLog("    Timestamp: " + timestamp);
            DebugLog($"    TimestampMs: {timestampMs}");
            // Zapisz w polach klasy gdy potrzebne
            this.challenge = challenge;
            // get_ses_RefTokAsync depends on these fields: it reads challenge and timestampMs from
            // the instance, not from the returned JSON.
            this.timestamp = timestamp;
            this.timestampMs = timestampMs;
            DebugLog("[CHALLENGE] END");
            // Zwracamy JSON-a gotowego do użycia w HTTP
            return result;
        }
        /// <summary>
        /// Result of get_ses_RefTokAsync. It holds the redeemed access and refresh tokens with the
        /// access token's expiry, plus the first-step reference number and authentication token.
        /// The first-step expiry is kept as a round-trip string in "o" format.
        /// </summary>
        public record SessionTokenResult(
            string AccessToken,
            string RefreshToken,
            DateTime ValidUntil,
            string SessionRefNumber,
            string SessionToken,
            string SessionValid
        );
        /// <summary>
        /// Uwierzytelnia aplikację w KSeF i pobiera access/refresh tokeny.
        /// Używane w zależności od trybu: certyfikat lub token MF (KsefTokenRequest).
        /// </summary>
        /// <returns>Obiekt <see cref="SessionTokenResult"/> z access/refresh tokenami.</returns>
        public async Task<SessionTokenResult> get_ses_RefTokAsync()
        {
            // Authentication in two stages. First an authentication token is obtained, either by a
            // signed XML request (certificate) or through KsefAuthService (token); the certificate
            // path then polls until authentication is accepted, and finally the token is redeemed
            // for access and refresh tokens. get_challengeAsync must run first. Each handled
            // failure returns null; on success the method also builds httpForKsef and ksefClient,
            // which most later methods need.
            DebugLog("[SESSION_TOKEN] START");
            string firstToken = "";

            // XML AuthTokenRequest – jak w przykładzie MF

            
            if (!use_token)
            {
                DebugLog("[SESSION_TOKEN] Używam certyfikatu");
                // The request carries the NIP and the challenge stored by get_challengeAsync. An
                // empty challenge here means that call was skipped or failed.
                string unsignedXml = BuildAuthTokenRequestXml(nip, challenge);
                PrintXml(unsignedXml, "Unsigned AuthTokenRequest");
                // Loads the PFX with its private key, stored in the user key store, kept after
                // this object and marked exportable. A wrong path or password throws an exception
                // that is not caught and leaves the method.
                var cert = new X509Certificate2(
                                       certPfxPath,
                                       passw,
                                       X509KeyStorageFlags.UserKeySet |
                           X509KeyStorageFlags.Exportable |
                           X509KeyStorageFlags.PersistKeySet
                                       );

                Console.WriteLine("SUBJECT: " + cert.Subject);
                Console.WriteLine("ISSUER : " + cert.Issuer);
                Console.WriteLine("ALG    : " + cert.SignatureAlgorithm.FriendlyName);
                DebugLog("[SESSION_TOKEN] Podpis XAdES");
                // SignatureService produces the XAdES-signed form of the request with the
                // certificate's private key; the signed string, not the unsigned one, is what gets
                // sent.
                var signer = new SignatureService();
                // XML podpisany

                string signedXml = signer.Sign(unsignedXml, cert);
                PrintXml(signedXml, "Signed AuthTokenRequest");

                DebugLog("[SESSION_TOKEN] Wysyłam podpisany XML");
                // A null result means the signed request got a non-2xx answer. The method then
                // stops before any polling or redeeming.
                var token = await SendSignedAuthRequestAsync(http, signedXml);

                if (token == null)
                {
                    
                    Console.WriteLine("Nie udało się odebrać tokenu.");
                    Console.WriteLine("BŁĄD – token == null");
                    return null;
                }
                Console.WriteLine();
                Console.WriteLine("=== TOKEN ODEBRANY ===");
                Console.WriteLine("referenceNumber : " + token.ReferenceNumber);
                Console.WriteLine("token           : " + token.Token);
                Console.WriteLine($"validUntil      : {token.ValidUntil}");
                Console.WriteLine("=======================");


                // These three fields feed the status polling and get_access_tokenAsync, so they
                // are set before any further request is made.
                ses_RefNum = token.ReferenceNumber;
                ses_Token = token.Token;
                ses_Valid = token.ValidUntil;

                DebugLog($"[SESSION_TOKEN-1] Ref.num.{ses_RefNum} Valid: {ses_Valid}");
                // --- TU ZACZYNAMY 2-etapowy workflow ---

                firstToken = token.Token; // to jest token z puntu 3 /auth/xades-signature
                Console.WriteLine("TOKEN DOSTĘPOWY (z KSeF):");
                Console.WriteLine(firstToken);
                Console.WriteLine();
            }
            else
            {
                // With a token, KsefAuthService builds and sends the token-based request from the
                // challenge and its millisecond timestamp. Its result fills the same reference,
                // token and expiry fields as the certificate path, so the redeem step below is
                // shared by both paths.
                DebugLog("[SESSION_TOKEN] Używam tokenu MF");
                string baseUrl = urlBase;
                string jwtToken = token_MF;

                Log("LOG: Pobieram za pomocą: challenge: " + challenge + ", timestampMs: " + timestampMs);
                DebugLog($"[SESSION_TOKEN] challenge: {challenge}, timestampMs: {timestampMs}");
                // =========================
                //  AUTORYZACJA TOKENEM MF
                // =========================

                Console.WriteLine("=== AUTORYZACJA JWT z MF ===");
                Console.WriteLine("parametry:");
                Console.WriteLine("baseUrl  : " + baseUrl);
                Console.WriteLine("jwtToken : " + jwtToken);
                Console.WriteLine("nip      : " + nip);
                Console.WriteLine("challenge  : " + challenge);
                Console.WriteLine($"timestampMs: {timestampMs}");
                var tokenResult = await KsefAuthService.GetAccessTokenUsingKsefTokenAsync(
                    http,
                    baseUrl: baseUrl,
                    jwtToken: jwtToken,
                    nip: nip,
                    challenge: challenge,     // challenge z KSeF
                    timestampMs: timestampMs  // timestampMs (z /auth/challenge)
                );
                ses_RefNum = tokenResult.ReferenceNumber;
                ses_Token = tokenResult.Token;
                ses_Valid = tokenResult.ValidUntil;
                firstToken = tokenResult.Token;
                Console.WriteLine("Token dostępowy (z MF JWT): po autoryzacji tokenem");
                Console.WriteLine(firstToken);
                Console.WriteLine("enter");
                
                DebugLog("[SESSION_TOKEN-1]  Pobrałem token dostępowy z KSeF");
            }
            // --- Sprawdź status uwierzytelniania aż będzie 200 ---
            await Task.Delay(200);
            // A 200 ms pause comes before the first status check. Only the certificate path polls;
            // the token path goes straight to the redeem step.
            AuthStatusResponse stat;
            if (!use_token)
            {
                Console.WriteLine("Sprawdzam status uwierzytelniania...");

                // GET /auth/{ReferenceNumber} z Bearer access_token

                for (int i = 0; i < 30; i++)
                {
                    // Polls at most 30 times with DefaultSleepTime (1000 ms) between tries, so
                    // about 30 s plus request time. A null status (non-2xx) is retried, code 200
                    // ends the loop, and 400 or above returns null; other codes, such as 100, wait
                    // and try again. If all 30 tries pass without 200 or an error code, the loop
                    // simply ends and the redeem is attempted anyway.
                    stat = await GetAuthStatusAsync(http, ses_RefNum, ses_Token, tryb);



                    if (stat == null)
                    {
                        DebugLog("[AUTH_STATUS] Błąd pobierania statusu");
                        // don't hammer
                        await Task.Delay(DefaultSleepTime);
                        continue;               // ⬅️ retry loop
                    }

                    DebugLog($"[AUTH_STATUS] code={stat.status.code}, desc={stat.status.description}");

                    if (stat.status.code == 200)
                    {
                        Console.WriteLine("Uwierzytelnianie zakończone sukcesem.");
                        break;                  // ⬅️ OK – czekamy na JEDNĄ akceptację
                    }
                    else if (stat.status.code >= 400)
                    {
                        Console.WriteLine("Uwierzytelnianie zakończone błędem: " + stat.status.description);
                        return null;
                    }

                    await Task.Delay(DefaultSleepTime);
                }
            }
            DebugLog("[SESSION_TOKEN-2] Próba pobrania accessToken");

            // --- Pobranie sesyjnego tokena przez REDEEM ---
            Console.WriteLine("Token dostępowy:");
            Console.WriteLine(firstToken);
            DebugLog("[SESSION_TOKEN-2 - wysyłam token");
            // Exchanges the authentication token for access and refresh tokens. As a side effect,
            // the main client's default Authorization header is set to the authentication token.
            var result = await RedeemTokenAsync(http, firstToken);

            if (result == null)
            {
                Console.WriteLine("Redeem nie powiódł się.");
                Console.WriteLine("Naciśnij klawisz, aby zobaczyć logi.");
                DebugLog("[SESSION_TOKEN] Próba nieudana");
                return null;
            }

            Console.WriteLine();
            Console.WriteLine("=== TOKEN SESYJNY ODEBRANY ===");
            Console.WriteLine("accessToken  : " + result.Value.accessToken);
            Console.WriteLine("refreshToken : " + result.Value.refreshToken);
            Console.WriteLine($"validUntil   : {result.Value.validUntil}");
            Console.WriteLine("===============================");
            Console.WriteLine();
            Console.WriteLine("na razie tyle - enter");
            
            // Only now are the instance tokens replaced. On any earlier null return they keep
            // their previous values.
            access_Token = result.Value.accessToken;
            refresh_Token = result.Value.refreshToken;
            // adres bazowy zależnie od trybu: T / D / P
            string baseAddress =
                tryb == "T" ? KsefUrl.TEST :
                tryb == "D" ? KsefUrl.DEMO :
                tryb == "P" ? KsefUrl.PROD :
                KsefUrl.TEST;

            // A new client is made on each successful authentication. Its BaseAddress follows tryb
            // with the same mapping as the constructor, and the SDK's RestClient wraps it, so
            // ksefClient and the raw requests in ses_openAsync and ses_closeAsync share this one
            // client. The previous client and SDK client are replaced.
            httpForKsef = new HttpClient
            {
                BaseAddress = new Uri(baseAddress)
            };

            httpForKsef.DefaultRequestHeaders.Accept.Clear();
            httpForKsef.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            httpForKsef.DefaultRequestHeaders.UserAgent.ParseAdd("KSeF-HTTP-Client/1.0");
            // Same header policy as init(): JSON Accept, a fixed User-Agent and no Expect:
            // 100-continue. No default Authorization is set, because each call passes the access
            // token itself.
            httpForKsef.DefaultRequestHeaders.ExpectContinue = false;
            ksefClient = new KSeFClient(new KSeF.Client.Http.RestClient(httpForKsef));
            DebugLog($"[KSEF_HTTP INIT] ksefClient={(ksefClient == null ? "NULL" : "OK")}, " +
                     $"BaseAddress={httpForKsef.BaseAddress}, " + $"TokenEmpty={(string.IsNullOrWhiteSpace(access_Token) ? "YES" : "NO")}");

            DebugLog("[SESSION_TOKEN] Próba udana");

            // SessionValid is ses_Valid formatted with "o", giving an ISO 8601 string with seven
            // fractional digits. It has an offset or Z suffix only when the DateTime's Kind
            // carries one.
            SessionTokenResult the_result = new SessionTokenResult(
                    result.Value.accessToken,          // AccessToken
                    result.Value.refreshToken,         // RefreshToken
                    result.Value.validUntil,           // DateTime
                    ses_RefNum,                        // Ref.numer
                    ses_Token,                         // token dostępowy
                    ses_Valid.ToString("o")            // valid
                );

                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(the_result));
            return the_result;
        }
        /// <summary>
        /// Sprawdza status procesu uwierzytelniania w KSeF przy użyciu podanego referenceNumber i tokenu.
        /// </summary>
        /// <returns>Obiekt <see cref="AuthStatusResponse"/> z wynikiem uwierzytelniania.</returns>
        public async Task<AuthStatusResponse> GetAuthStatusAsync(HttpClient http, string referenceNumber, string authToken, string trb)
        {
            // Takes the base from trb rather than from urlBase. The GET carries a per-request
            // Bearer header, which for this request overrides any default Authorization header on
            // the client. Any non-2xx status returns null, which the caller treats as a reason to
            // retry.
            string baseUrl = trb switch
            {
                "D" => KsefUrl.DEMO,
                "P" => KsefUrl.PROD,
                _ => KsefUrl.TEST   // domyślnie TEST
            };
            // The relative path has no leading slash, so standard Uri resolution keeps the base's
            // directory part. A base ending in a slash gets the path appended; a base without one
            // has its last segment replaced.
            Uri uri = new Uri(new Uri(baseUrl), $"v2/auth/{referenceNumber}");
            var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", authToken);

            var resp = await http.SendAsync(request);

            

            if (!resp.IsSuccessStatusCode)
                return null;

            string json = await resp.Content.ReadAsStringAsync();
            // Default options are case-sensitive, so AuthStatusResponse's member names must match
            // the response's JSON names exactly for status and code to be filled.
            return JsonSerializer.Deserialize<AuthStatusResponse>(json);
        }



        //=================
        /// <summary>
        /// Pobiera access token i refresh token na podstawie ksefToken w pamięci (ses_Token) za pomocą SDK KSeF.
        /// </summary>
        /// <returns>JSON z access i refresh tokenami.</returns>
        public async Task<string> get_access_tokenAsync()// KLIJENT METODY SDK KSeF: ksefClient
        {
            // SDK variant of the status-and-token step. Both stored tokens are cleared first, so
            // after a failure they are empty rather than stale. It needs ksefClient, which exists
            // only after get_ses_RefTokAsync, plus ses_RefNum and ses_Token from the first
            // authentication step.
            access_Token = "";
            refresh_Token = "";
            Console.WriteLine("[8] Odpytanie o status operacji uwierzytelnienia...");
            var startTime = DateTime.UtcNow;
            var timeout = TimeSpan.FromMinutes(2);
            
            AuthStatus status;
            // The loop runs while the code is 100 and less than two minutes have passed; any other
            // code stops it at once. Trace: 100, 100, 200 gives two waits of 1000 ms and then the
            // token request. 100 followed by 400 stops the loop, and the method returns the error
            // JSON with "error 400".
            do
            {
                status = await ksefClient!.GetAuthStatusAsync(ses_RefNum, ses_Token, CancellationToken.None);
                Console.WriteLine($"      Status: {status.Status.Code} - {status.Status.Description} | upłynęło: {DateTime.UtcNow - startTime:mm\\:ss}");

                // There is no wait after a 200, so success moves straight on. The wait still runs
                // after a final error code, before the loop condition ends the loop.
                if (status.Status.Code != 200)
                    await Task.Delay(DefaultSleepTime);
            }
            while (status.Status.Code == 100 && (DateTime.UtcNow - startTime) < timeout);

            // A code other than 200 here means either an error code or the two-minute timeout
            // while the status was still 100. Both cases return the same JSON shape, with empty
            // tokens and "error" plus the last code.
            if (status.Status.Code != 200)
            {
                Console.WriteLine("[!] Uwierzytelnienie nie powiodło się lub przekroczono czas oczekiwania.");
                Console.WriteLine($"    Kod: {status.Status.Code}, Opis: {status.Status.Description}");
                return JsonSerializer.Serialize(
                             new
                             {
                                 result = "session_token",
                                 status = "error " + status.Status.Code.ToString(),
                                 access = "",
                                 refresh = "",

                             });
            }

            Console.WriteLine("[9] Pobieranie access token...");
            // Exchanges the authentication token for the token pair. A missing AccessToken or
            // RefreshToken object becomes an empty string rather than null.
            var response = await ksefClient!.GetAccessTokenAsync(ses_Token, CancellationToken.None);
            string aktok = response.AccessToken?.Token ?? string.Empty;
            string rftok = response.RefreshToken?.Token ?? string.Empty;
            Console.WriteLine("    AccessToken: " + aktok);
            Console.WriteLine("    RefreshToken: " + rftok);
            access_Token = aktok;
            refresh_Token = rftok;

            // The status text carries the final authentication code, so a successful call reports
            // "ok 200".
            return JsonSerializer.Serialize(
            new
            {
                result = "session_token",
                status = "ok " + status.Status.Code.ToString(),
                access = aktok,
                refresh = rftok,
            });
        }
        //============
        public async Task<string> get_refresh_tokenAsync()
        {
            // użyj refresh_Token do pobrania nowego access_Token
            Console.WriteLine("[10] Odświeżanie tokena dostępowego (access token)...");
            // Needs ksefClient and a refresh_Token from an earlier step. Only access_Token
            // changes; the refresh value in the returned JSON is the stored one, unchanged.
            var response = await ksefClient!.RefreshAccessTokenAsync(refresh_Token);
            string aktok = response.AccessToken?.Token ?? string.Empty;
            Console.WriteLine("    Nowy, odświeżony, refreshed AccessToken: " + aktok);
            Console.WriteLine("");
            access_Token = aktok;
            return JsonSerializer.Serialize(new
            {
                result = "refresh_token",
                status = "ok",
                access = aktok,
                refresh = refresh_Token,
            });
        }
        //===============================
        /// <summary>
        /// Otwiera sesję interaktywną/online KSeF.
        /// </summary>
        /// <returns>JSON z referenceNumber i validUntil.</returns>
        public async Task<string> ses_openAsync()
        {
            // użyj klienta http z poprzedniej operacji
            DebugLog("[SES_OPEN] START");
            // Pobierz certyfikaty z API klasycznym
            var publicKeys = await FetchPublicKeysAsync(httpForKsef, CancellationToken.None);
            // Opens the online session in which invoices are sent. It picks the key-encryption
            // certificate, prepares CryptographyService once, generates a fresh AES-256 key and
            // IV, encrypts the key with the certificate's RSA key, and POSTs the result with the
            // form code. httpForKsef and access_Token from get_ses_RefTokAsync are required. On
            // success, the session reference and expiry go into the static fields that the
            // invoice, status and close calls read.
            string symmetricCertBase64 = GetSymmetricEncryptionCert(publicKeys);

            // === INICJALIZACJA CryptographyService jeżeli nie istnieje===
            if (cryptoService == null)
            {
                // Ładuje i cachuje certyfikaty raz
                cryptoService = new KSeF.Client.Api.Services.CryptographyService(async ct => await FetchPemCertsAsync(httpForKsef, ct));

                // Rozgrzewa cache certyfikatów i symmetric key
                await cryptoService.WarmupAsync();
            }

            // 1. Wygeneruj AES key + IV
            using var aes = Aes.Create();
            // A new key and IV are made for each session. KeySize 256 gives a 32-byte key, and the
            // Aes IV is 16 bytes.
            aes.KeySize = 256;
            aes.GenerateKey();
            aes.GenerateIV();

            byte[] aesKey = aes.Key;
            byte[] iv = aes.IV;

            // Zapisz encryptionData do użycia w send_inv
            encryptionData = new KSeF.Client.Core.Models.Sessions.EncryptionData();
            // send_invAsync passes these exact arrays to EncryptBytesWithAES256, so the key
            // declared for the session and the key used for invoices stay the same.
            encryptionData.CipherKey = aesKey;
            encryptionData.CipherIv = iv;


            // 2. Zaszyfruj key certyfikatem MF
            string encryptedAesKeyB64 = EncryptAesKeyWithMfCert(symmetricCertBase64, aesKey);

            // 4. Zbuduj request JSON
            var requestPayload = new OnlineSessionRequest();
            // Form code declared for this session, built from the instance fields systemCode,
            // schemaVersion and formCode.
            requestPayload.formCode = new FormCodeDto
            {
                systemCode = systemCode,
                schemaVersion = schemaVersion,
                value = formCode
            };
            // The AES key itself is sent only in RSA-encrypted form, next to the IV in Base64.
            requestPayload.encryption = new EncryptionDto
            {
                    encryptedSymmetricKey = encryptedAesKeyB64,
                    initializationVector = Convert.ToBase64String(iv)
                };

            // 5. Wyślij do KSeF
            var request = new HttpRequestMessage(HttpMethod.Post, "/v2/sessions/online");
            // The path starts with /v2 and is resolved against httpForKsef.BaseAddress. The Bearer
            // header is set per request from the current access_Token.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access_Token);
            // OnlineSessionRequest is serialised with default options, so its lowercase member
            // names such as formCode and encryption are written exactly as declared.
            var json = JsonSerializer.Serialize(requestPayload);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await httpForKsef.SendAsync(request);
            string responseStr = await response.Content.ReadAsStringAsync();
            DebugLog("[SES_OPEN] resonse: " + responseStr);
            // 6. Odczytaj wynik
            using var doc = JsonDocument.Parse(responseStr);
            // Success is decided by the presence of both properties, not by the HTTP status. A
            // JSON body lacking either one is returned verbatim as the error. A body that is not
            // JSON makes JsonDocument.Parse throw, and that exception is not caught here.
            if (doc.RootElement.TryGetProperty("referenceNumber", out var refEl) &&
                doc.RootElement.TryGetProperty("validUntil", out var validEl))
            {
                sessionReferenceNumber = refEl.GetString();
                // validUntil is read as a DateTime and written again in round-trip "o" format, so
                // callers always get an ISO 8601 string in one format.
                sessionValidUntil = validEl.GetDateTime().ToString("o");
                DebugLog("[SES_OPEN] END: sessionReferenceNumber: " + sessionReferenceNumber + " sessionValidUntil: " + sessionValidUntil + responseStr);
                return JsonSerializer.Serialize(new
                {
                    result = "session_open",
                    status = "ok",
                    sessionref = sessionReferenceNumber,
                    sessionvalid = sessionValidUntil
                });
            }
            else
            {
                return JsonSerializer.Serialize(new
                {
                    result = "session_open",
                    status = "error",
                    error = responseStr
                });
            }
        }
        //===============================
        /// CERTYFIKACJA:
        /// 
        //-------
        // POBIERANIE CERTYFIKATÓW MF
        //-------
        private async Task<ICollection<PemCertificateInfo>> FetchPemCertsAsync(HttpClient http, CancellationToken ct)
        {
            // Loader given to CryptographyService: it fetches the public-key certificates and maps
            // each one to PemCertificateInfo. Each usage string becomes a
            // PublicKeyCertificateUsage value through Enum.Parse, which is case-sensitive and
            // throws ArgumentException for a name the enum lacks. A single unknown usage therefore
            // fails the whole load.
            var certs = await FetchPublicKeysAsync(http, ct);

            var result = new List<PemCertificateInfo>();

            foreach (var c in certs)
            {
                result.Add(new PemCertificateInfo
                {
                    Certificate = c.certificate,
                    ValidFrom = c.validFrom,
                    ValidTo = c.validTo,
                    Usage = c.usage.Select(u => Enum.Parse<KSeF.Client.Core.Models.Certificates.PublicKeyCertificateUsage>(u)).ToList()
                });
            }

            return result;
        }
        //======================
        /// <summary>
        /// Wysyła fakturę w sesji online (szyfrowanie AES + metadane).
        /// </summary>
        /// <param name="inv_xml">XML faktury w formacie FA3.</param>
        /// <returns>JSON zawierający wynik operacji (referenceNumber faktury).</returns>
        public async Task<string> send_invAsync(string inv_xml)
        {
            // Sends one invoice into the session opened by ses_openAsync. The UTF-8 XML is
            // encrypted with the session AES key, hash and size metadata are computed for both the
            // plain and the encrypted bytes, and the request goes through the SDK. Every exception
            // is caught and returned as an error JSON with the exception message, including the
            // null access that occurs when no session key exists yet.
            try
            {
                // ========================
                // 1. LOAD INVOICE
                // ========================
                var invBytes = Encoding.UTF8.GetBytes(inv_xml);
                // This byte count is the plain FileSize sent as metadata. Encoding.UTF8.GetBytes
                // adds no byte-order mark, and a Polish letter with a diacritic counts as two
                // bytes.
                DebugLog("[send_invAsync] Wczytano fakturę, rozmiar (bajty): " + invBytes.Length);

                DebugLog($"[send_invAsync] cryptoService is null: {cryptoService == null}");
                DebugLog($"[send_invAsync] encryptionData is null: {encryptionData == null}");
                DebugLog($"[send_invAsync] CipherKey len: {encryptionData?.CipherKey?.Length ?? -1}");
                DebugLog($"[send_invAsync] CipherIv len: {encryptionData?.CipherIv?.Length ?? -1}");

                // ========================
                // 2. ENCRYPT AES
                // ========================
                byte[] encryptedInvoiceBytes = cryptoService
                    .EncryptBytesWithAES256(invBytes, encryptionData.CipherKey, encryptionData.CipherIv);
                // założenie: encryptionData jest ustawione w ses_open

                var plainSha = invBytes.GetMetaDataWithSha1();

                // ========================
                // 3. METADATA
                // ========================
                var encSha = encryptedInvoiceBytes.GetMetaDataWithSha1();

                // The builder takes the plain invoice's hash and size first, then the encrypted
                // document's hash and size, then the Base64 ciphertext. Swapping the two pairs
                // would describe the wrong document to the server.
                var onlineRequest = SendInvoiceOnlineSessionRequestBuilder
                    .Create()
                    .WithInvoiceHash(plainSha.HashSHA, plainSha.FileSize)
                    .WithEncryptedDocumentHash(encSha.HashSHA, encSha.FileSize)
                    .WithEncryptedDocumentContent(Convert.ToBase64String(encryptedInvoiceBytes))
                    .Build();

                // ========================
                // 6. API CALL
                // ========================
                DebugLog("[send_invAsync] sessionReferenceNumber = " + sessionReferenceNumber);
                // Only the first 20 characters of the token are logged. Substring throws for a
                // shorter token, and that exception lands in the catch below as an error result.
                DebugLog("[send_invAsync] access_Token = " + (access_Token?.Substring(0, 20) ?? "<null>"));


                // The session reference comes from the static field set by ses_openAsync, so the
                // invoice goes to the most recently opened session.
                var response = await ksefClient.SendOnlineSessionInvoiceAsync(
                    onlineRequest,
                    sessionReferenceNumber,
                    access_Token,
                    CancellationToken.None);

                // Kept for ses_check_statAsync and get_invoiceStatusAsync, which address the
                // invoice by this reference.
                invoiceReferenceNumber = response.ReferenceNumber;

                // ========================
                // 7. JSON RESPONSE
                // ========================
                string r = JsonSerializer.Serialize(new
                {
                    result = "send_invoice",
                    status = "ok",
                    invoice_ref = invoiceReferenceNumber
                });

                DebugLog("[send_invAsync] OK: " + r);
                return r;
            }
            catch (Exception ex)
            {
                DebugLog("[send_invAsync] ERROR: " + ex?.ToString());

                return JsonSerializer.Serialize(new
                {
                    result = "send_invoice",
                    status = "error",
                    error = ex.Message
                });
            }
        }
        //-------
        // SPRAWDZANIE STATUSU SESJI
        // -------
        /// <summary>
        /// Sprawdza status przetwarzania faktury w sesji online KSeF (timeout po 10 próbach).
        /// </summary>
        /// <returns>JSON z statusem operacji (ok/timeout/error).</returns>
        public async Task<string> ses_check_statAsync()
        {
            // Polls the status of the last invoice sent over raw HTTP, with at most 10 GETs, and
            // returns as soon as an answer is final. It uses its own HttpClient with a default
            // Bearer header, so nothing is left on the shared clients. sessionReferenceNumber and
            // invoiceReferenceNumber from ses_openAsync and send_invAsync must be set.
            DebugLog("[SES_CHECK] START");

            Uri baseAddress = tryb switch
            {
                "D" => new Uri(KsefUrl.DEMO),
                "P" => new Uri(KsefUrl.PROD),
                _ => new Uri(KsefUrl.TEST)
            };
            // Używamy osobnego HttpClient, żeby uniknąć konfliktów nagłówków
            using var httpLocal = new HttpClient
            {
                BaseAddress = baseAddress
            };
            httpLocal.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", access_Token);
            // Both references are inserted into the path as they are, without URL encoding.
            string url =
                $"/v2/sessions/{sessionReferenceNumber}/invoices/{invoiceReferenceNumber}";

            // ======================================================
            // Anulowanie po maksymalnej liczbie prób
            // ======================================================
            const int maxAttempts = 10;
            int attempt = 1;

            // Timing: an empty body waits 1500 ms, a 404 waits 2000 ms, and status 100 or 150
            // waits 1500 ms. The loop therefore lasts at most about 20 s plus request time before
            // the timeout JSON is returned.
            while (attempt <= maxAttempts)
            {
                DebugLog($"[SES_CHECK] Attempt {attempt}: GET {url}");

                HttpResponseMessage response =
                    await httpLocal.GetAsync(url);

                DebugLog("[SES_CHECK] HTTP STATUS: " + response.StatusCode);

                string json =
                    await response.Content.ReadAsStringAsync();
                DebugLog("[SES_CHECK] RESPONSE LENGTH: " + json.Length);
                DebugLog("[SES_CHECK] RESPONSE: " + json);
                // The content is read a second time as bytes, so the hex dump shows exactly the
                // bytes that were decoded into json above.
                var rawBytes = await response.Content.ReadAsByteArrayAsync();
                DebugLog("[SES_CHECK] RAW BYTES: " +
                         BitConverter.ToString(rawBytes));
                // ============================
                // 1) Pusta odpowiedź
                // ============================
                if (string.IsNullOrWhiteSpace(json))
                {
                    // An empty or whitespace body counts as not ready, whatever the HTTP status,
                    // and uses up one attempt.
                    DebugLog("[SES_CHECK] Empty response – retry...");
                    await Task.Delay(1500);
                    attempt++;
                    continue;
                }
                if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // A 404 that has a body is treated as the invoice not being visible yet. It
                    // uses up one attempt and waits 2 s.
                    DebugLog("[SES_CHECK] Empty response – retry...");
                    await Task.Delay(2000);
                    attempt++;
                    continue;
                }

                // ============================
                // 3) Parsowanie JSON jako obiektu
                // ============================
                if (!response.IsSuccessStatusCode)
                {
                    // Any other non-2xx status ends the polling at once and returns the raw body
                    // together with the HTTP code.
                    return JsonSerializer.Serialize(new
                    {
                        result = "check_status",
                        status = "error",
                        http_code = (int)response.StatusCode,
                        error = json
                    });
                }

                // Case-insensitive options let the camelCase response fill the PascalCase DTO
                // below. A missing status or a null result gives code -1, which falls through to
                // the unexpected-status branch.
                var statObj = JsonSerializer.Deserialize<InvoiceStatusResponseDto>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                int code = statObj?.Status?.Code ?? -1;

                // Branch trace: 200 returns ok with the KSeF number and invoicing date, and 100 or
                // 150 waits and retries. 400 to 499 returns the server's description, and 500 and
                // above returns a fixed system-error text. Any other code, such as -1 or 300,
                // returns "Unexpected status".
                if (code == 200)
                {
                    return JsonSerializer.Serialize(new
                    {
                        result = "check_status",
                        status = "ok",
                        status_code = code,
                        ksef = statObj.KsefNumber,
                        invoicing_date = statObj.InvoicingDate,
                        raw = json
                    });
                }
                else if (code == 100 || code == 150)
                {
                    DebugLog("[SES_CHECK] Status 100/150 – retry...");
                    await Task.Delay(1500);
                }
                else if (code >= 400 && code < 500)
                {
                    return JsonSerializer.Serialize(new
                    {
                        result = "check_status",
                        status = "error",
                        status_code = code,
                        description = statObj.Status?.Description,
                        ksef_number = statObj.KsefNumber,
                        raw = json
                    });
                }
                else if (code >= 500)
                {
                    return JsonSerializer.Serialize(new
                    {
                        result = "check_status",
                        status = "error",
                        status_code = code,
                        description = "Błąd systemowy KSeF",
                        ksef_number = statObj.KsefNumber
                    });
                }
                else
                {
                    return JsonSerializer.Serialize(new
                    {
                        result = "check_status",
                        status = "error",
                        http_code = code,
                        error = "Unexpected status",
                    });
                }

                // Reached only after status 100 or 150, because every other branch either returns
                // or continues before this point.
                attempt++;
            }
            // ============================
            // 4) Timeout – nie doszliśmy do 200
            // ============================
            return JsonSerializer.Serialize(new
            {
                result = "check_status",
                status = "timeout",
                error = "Status did not reach 200 in time"
            });
        }
        /// <summary>
        /// Pobiera status sesji online KSeF.
        /// </summary>
        /// <returns>JSON z kodem statusu sesji.</returns>
        public async Task<string> get_sessionStatusAsync()
        {
            // Reads the open session's status through the SDK, using the static session reference
            // and the current access token. The JSON carries the status code as a string under
            // invoicestatus.
            var status = await ksefClient.GetSessionStatusAsync(
                         sessionReferenceNumber,
                         access_Token,
                         CancellationToken.None);

            if (status != null)
            {
                Console.WriteLine("Kod sesji: " + status.Status.Code);

            }
            return JsonSerializer.Serialize(new
            {
                result = "session_status",
                status = "ok",
                invoicestatus = status.Status.Code.ToString(),


            });
        }
        //=============
        /// <summary>
        /// Pobiera status faktury wysłanej w sesji online.
        /// </summary>
        /// <returns>JSON z kodem statusu faktury i numerem KSeF.</returns>
        public async Task<string> get_invoiceStatusAsync()
        {
            // SDK counterpart of ses_check_statAsync: a single status read of the last invoice
            // sent, with no polling.
            var status = await ksefClient.GetSessionInvoiceAsync
            (sessionReferenceNumber, invoiceReferenceNumber,
                access_Token, CancellationToken.None);


            if (status != null)
            {
                Console.WriteLine("Kod statusu: " + status.Status.Code);
                Console.WriteLine("Numer KSeF: " + status.KsefNumber);


            }
            // Stored so that a later UPO request can be given this number as inv_ksef.
            invoiceKsefNumber = status.KsefNumber;
            return JsonSerializer.Serialize(new
            {
                result = "invoice_status",
                status = "ok",
                invoicestatus = status.Status.Code.ToString(),
                invoicenumber = status.KsefNumber

            });
        }
        //=============
        /// <summary>
        /// Pobiera UPO (potwierdzenie odbioru) faktury wysłanej w sesji online za pomocą SDK.
        /// </summary>
        /// <returns>JSON z danymi UPO.</returns>
        public async Task<string> get_invoiceUpoAsync(string ses_ref, string inv_ksef)
        {
            // Fetches the UPO XML through the SDK. The session reference and KSeF number come from
            // the caller rather than from the fields, so the reference of an earlier session can
            // be used.
            Console.WriteLine("referenceNumber dla UPO: " + ses_ref);
            Console.WriteLine("invoiceKsefNumber dla UPO: " + inv_ksef);
            var upo = await ksefClient.GetSessionInvoiceUpoByKsefNumberAsync(
                ses_ref,
                inv_ksef,
                access_Token,
                CancellationToken.None);

            if (upo != null)
            {
                Console.WriteLine("Jest! UPO: " + upo.Length + " bytes XML");
                Console.WriteLine("=============");
            }
            invoiceUPO = upo;
            var opts = new JsonSerializerOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = true
            };
            string str = JsonSerializer.Serialize(new
            {
                result = "invoice_upo",
                status = "ok",
                upodata = upo,

            }, opts);

            Console.WriteLine("Zwrot do funkcji wywołującej invoice_upo na serwerze HTTP: " + str);
            return str;
        }
        //=============
        /// <summary>
        /// Pobiera UPO bezpośrednio przez HTTP dla podanego numeru KSeF.
        /// </summary>
        /// <returns>XML UPO.</returns>
        public async Task<string> get_UpoViaHttpAsync(string ses_ref, string inv_ksef)
        {
            // Raw-HTTP alternative to get_invoiceUpoAsync. It chooses the base from tryb, creates
            // a throwaway HttpClient and returns the UPO XML itself, not wrapped in JSON. The
            // using block disposes the client whether the helper returns or throws.
            Console.WriteLine("invoiceKsefNumber dla UPO via HTTP: "
                 + inv_ksef);
            // TEST unless tryb is D or P, the same mapping the constructor uses.
            Uri baseAddress =
                       new Uri(KsefUrl.TEST);

            if (tryb == "D")
                baseAddress = new Uri(KsefUrl.DEMO);
            else if (tryb == "P")
                baseAddress = new Uri(KsefUrl.PROD);

            using var http = new HttpClient
            {
                BaseAddress = baseAddress
            };
            // The session reference is passed in by the caller, so a UPO can be fetched for a
            // session other than the static one.
            string upo = await GetUpoViaHttpAsync(
                   http,
                   baseAddress.ToString(),
                   inv_ksef,
                   ses_ref, // <-- TO JEST KLUCZOWE (stare session_ref)
                   access_Token);

            invoiceUPO = upo;
            Console.WriteLine("Zwrot do funkcji wywołującej get_upo na serwerze HTTP: " + upo);
            return upo;
        }
        /// <summary>
        /// Pobiera status sesji online i informacje o wysłanych fakturach za pomocą HTTP.
        /// </summary>
        /// <param name="ses_ref">Reference number sesji online</param>
        /// <returns>JSON z danymi sesji i listą faktur</returns>
        public async Task<string> getSessionStatusAsync(string ses_ref)
        {
            // Lists the invoices of a given session over raw HTTP and wraps the result. The DTO is
            // serialised and parsed back into a JsonDocument, so it is embedded under invoices as
            // a JSON object and not as an escaped string.
            Console.WriteLine("SessionReference dla via HTTP: "
                 + ses_ref);
            Uri baseAddress =
                       new Uri(KsefUrl.TEST);

            if (tryb == "D")
                baseAddress = new Uri(KsefUrl.DEMO);
            else if (tryb == "P")
                baseAddress = new Uri(KsefUrl.PROD);

            using var http = new HttpClient
            {
                BaseAddress = baseAddress
            };

            SessionStatResponse status = await GetSessionStatusAsync(
                http,
                baseAddress.ToString(),
                ses_ref,
                access_Token);

            var str = JsonSerializer.Serialize(status);
            JsonDocument doc = JsonDocument.Parse(str);

            return JsonSerializer.Serialize(new
            {
                result = "session_invoices",
                status = "ok",
                invoices = doc.RootElement
            });
        }
        ///---------------------------
        /// <summary>
        /// Zamyka otwartą sesję online w KSeF.
        /// </summary>
        /// <returns>JSON z wynikiem operacji zamknięcia (OK lub błąd).</returns>
        public async Task<string> ses_closeAsync()
        {
            Console.WriteLine("=============");
            Console.WriteLine("Zamykanie sesji online...");

            // Closes the session named in sessionReferenceNumber through httpForKsef. With no
            // reference, it returns an error JSON without sending anything.
            if (string.IsNullOrWhiteSpace(sessionReferenceNumber))
            {
                return JsonSerializer.Serialize(new
                {
                    result = "session_close",
                    status = "error",
                    error = "Brak sessionReferenceNumber"
                });
            }
            var request = new HttpRequestMessage(HttpMethod.Post,
                "/v2/sessions/online/" + sessionReferenceNumber + "/close");

            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", access_Token);

            request.Content = new StringContent(
                "",                            // NA PEWNO PUSTY RAW
                Encoding.UTF8,
                "application/json"            // WYMAGANE przez KSeF
            );

            // Only 204 No Content counts as success; any other status, including 200, returns the
            // raw body as the error. The static session reference is not cleared afterwards, so a
            // second call sends a close for the same session again.
            var resp = await httpForKsef.SendAsync(request);
            string json = await resp.Content.ReadAsStringAsync();

            Log("RAW close_session response: " + json);

            // MF zwraca 204 No Content — NIE próbujemy parsować JSON!
            if (resp.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return JsonSerializer.Serialize(new
                {
                    result = "session_close",
                    status = "ok",
                    error = "session closed"
                });
            }

            return JsonSerializer.Serialize(new
            {
                result = "session_close",
                status = "error",
                error = json
            });
        }
        /// <summary>
        /// Pobiera listę faktur w zadanym zakresie dat za pomocą SDK KSeF i zapisuje ich XML na dysk.
        /// </summary>
        /// <param name="d1">Data początkowa (YYYY-MM-DD)</param>
        /// <param name="d2">Data końcowa (YYYY-MM-DD)</param>
        /// <param name="zkr">Typ subjecta: S - seller, B - buyer</param>
        /// <param name="il">Liczba faktur na stronę (10-250)</param>
        /// <returns>Wynik z JSON z listą faktur</returns>
        //===================
        //===================
        public async Task<InvoiceResult> getInvoicesAsync(string d1, string d2, string zkr, string il)
        {
            //--------------------
            // OUTPUT FOLDER
            //--------------------
            string outputFolder = @"c:\obvavan\ksef_http\faktury_xml";

            // Queries the first page of invoice metadata for a date range and a subject side. It
            // downloads each invoice's XML into the output folder unless a file with that name
            // already exists, and returns the metadata list as JSON. Rate limiting yields
            // RetryLater, an empty answer on both tries yields Empty, and other exceptions are
            // logged and rethrown.
            DateTime dateFrom = Convert.ToDateTime(d1);
            // dateTo is the day after d2, so invoices from all of d2 fall inside the range, and it
            // is capped at tomorrow's midnight. Trace: d2 equal to today gives tomorrow 00:00, a
            // d2 a week ahead is cut back to tomorrow 00:00, and a past d2 gives the following
            // day. Parsing follows the current culture, and text that cannot be parsed throws
            // FormatException.
            DateTime dateTo = Convert.ToDateTime(d2).AddDays(1);
            DateTime tomorrow = DateTime.Today.AddDays(1);

            if (dateTo > tomorrow)
                dateTo = tomorrow;

            // === ILOŚĆ FAKTUR Z APLIKACJI (jak w starym EXE) ===
            int requestedSize = Convert.ToInt32(il);

            // The page size is clamped to 10–250: "5" becomes 10, "100" stays 100 and "400"
            // becomes 250. A null il converts to 0 and so becomes 10, while non-numeric text
            // throws FormatException.
            if (requestedSize < 10) requestedSize = 10;
            if (requestedSize > 250) requestedSize = 250;
            Log($"[GET_INVOICES] START | d1={d1}, d2={d2}, zkr={zkr}, il={il}, ilValidated={requestedSize}");

            //--------------------
            // QUERY FILTERS
            //--------------------
            var query = new KSeF.Client.Core.Models.Invoices.InvoiceQueryFilters
            {
                SubjectType = zkr == "S"
                    ? KSeF.Client.Core.Models.Invoices.InvoiceSubjectType.Subject1
                    : KSeF.Client.Core.Models.Invoices.InvoiceSubjectType.Subject2,

                DateRange = new KSeF.Client.Core.Models.Invoices.DateRange
                {
                    From = dateFrom,
                    To = dateTo,
                    DateType = KSeF.Client.Core.Models.Invoices.DateType.Invoicing
                }
            };

            // The filter above maps zkr S to Subject1 and every other value, B included, to
            // Subject2, and filters by invoicing date. Only page offset 0 is requested, so at most
            // requestedSize invoices come back, in ascending order.
            PagedInvoiceResponse resp = null;

            // obsługa 429
            try
            {
                resp = await ksefClient!.QueryInvoiceMetadataAsync(
                    query,
                    access_Token,
                    pageOffset: 0,
                    pageSize: requestedSize,
                    sortOrder: KSeF.Client.Core.Models.Invoices.SortOrder.Asc
                );
            }
            catch (KsefRateLimitException)
            {
                // Rate limiting is not reported as an error: the result carries only RetryLater,
                // and Json stays null.
                return new InvoiceResult { RetryLater = true };
            }
            catch (Exception ex)
            {
                Log("[GET_INVOICES] ERROR: " + ex?.ToString());
                throw;
            }



            // ostrożność (MF czasem zwraca pustkę chwilowo)
            if (resp?.Invoices == null || resp.Invoices.Count == 0)
            {
                // An empty or missing list is queried once more after 1.5 s. Only when the second
                // answer is also empty does the method report Empty, with a fixed JSON body.
                await Task.Delay(1500);

                try
                {
                    var confirm = await ksefClient!.QueryInvoiceMetadataAsync(
                        query,
                        access_Token,
                        pageOffset: 0,
                        pageSize: requestedSize,
                        sortOrder: KSeF.Client.Core.Models.Invoices.SortOrder.Asc
                    );

                    if (confirm?.Invoices != null && confirm.Invoices.Count > 0)
                        resp = confirm;
                    else
                        return new InvoiceResult
                        {
                            Empty = true,
                            Json = "{\"status\":\"empty\",\"count\":0,\"invoices\":[]}"
                        };
                }
                catch (KsefRateLimitException)
                {
                    return new InvoiceResult { RetryLater = true };
                }
                catch (Exception ex)
                {
                    Log("[GET_INVOICES] Confirm ERROR: " + ex?.ToString());
                    throw;
                }
            }

            // resp here is non-null and holds at least one invoice, from either the first query or
            // the confirming one.
            Log($"[GET_INVOICES] Received {resp.Invoices.Count} invoices");

            if (!Directory.Exists(outputFolder))
                Directory.CreateDirectory(outputFolder);

            //---------------------------------------
            // ZAPIS XML + WYPEŁNIANIE LISTY
            //---------------------------------------
            var finalList = new List<object>();
            // For each invoice the XML file is ensured, the metadata is added with its FilePath,
            // and the loop waits 300 ms. For 250 invoices these waits alone add 75 s.
            foreach (var inv in resp.Invoices)
            {
                // Plik docelowy XML
                string filePath = Path.Combine(outputFolder, inv.KsefNumber + ".xml");





                // Jeżeli plik już istnieje – pomijamy pobieranie
                if (!File.Exists(filePath))
                {
                    // An existing file is kept as it is and not downloaded again, but the invoice
                    // is still listed.
                    string xml = "";
                    bool success = false;

                    // Up to three tries when rate-limited, with waits growing by 1.5 s: 1.5, 3 and
                    // 4.5 s. Any other exception is logged and rethrown, which ends the whole
                    // method. After three rate-limited tries, the invoice gets no file and is left
                    // out of the list.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        try
                        {
                            xml = await ksefClient!.GetInvoiceAsync(inv.KsefNumber, access_Token);
                            success = true;
                            break;
                        }
                        catch (KsefRateLimitException)
                        {
                            Log($"[GET_INVOICES] 429 on XML {inv.KsefNumber}, retry {attempt}");
                            await Task.Delay(attempt * 1500);
                        }
                        catch (Exception ex)
                        {
                            Log($"[GET_INVOICES] ERROR XML {inv.KsefNumber}: {ex}");
                            throw;
                        }
                    }

                    if (!success) continue;

                    // This branch runs only when the file is absent, so nothing existing is
                    // overwritten. File.WriteAllText writes UTF-8 without a byte-order mark.
                    File.WriteAllText(filePath, xml);
                }

                // --- JSON DLA HTTP ---
                finalList.Add(new
                {
                    KsefNumber = inv.KsefNumber,
                    InvoiceNumber = inv.InvoiceNumber,
                    IssueDate = inv.IssueDate,
                    InvoicingDate = inv.InvoicingDate,
                    AcquisitionDate = inv.AcquisitionDate,
                    PermanentStorageDate = inv.PermanentStorageDate,
                    Seller = inv.Seller,
                    Buyer = inv.Buyer,
                    NetAmount = inv.NetAmount,
                    GrossAmount = inv.GrossAmount,
                    VatAmount = inv.VatAmount,
                    Currency = inv.Currency,
                    InvoicingMode = inv.InvoicingMode,
                    InvoiceType = inv.InvoiceType,
                    FormCode = inv.FormCode,
                    IsSelfInvoicing = inv.IsSelfInvoicing,
                    HasAttachment = inv.HasAttachment,
                    InvoiceHash = inv.InvoiceHash,
                    HashOfCorrectedInvoice = inv.HashOfCorrectedInvoice,
                    ThirdSubjects = inv.ThirdSubjects,
                    AuthorizedSubject = inv.AuthorizedSubject,
                    FilePath = filePath
                });

                // minimalny delay
                await Task.Delay(300);
            }

            //---------------------------------------
            // JSON BEZ 429
            //---------------------------------------
            string json = "";
            try
            {
                json = JsonSerializer.Serialize(new
                {
                    status = "ok",
                    count = finalList.Count,
                    invoices = finalList
                });
            }
            catch (Exception ex)
            {
                Log("[GET_INVOICES] JSON SERIALIZATION ERROR: " + ex?.ToString());
                throw;
            }


            // A normal result has Json set and both RetryLater and Empty false.
            return new InvoiceResult
            {
                Json = json
            };
        }

        //=================
        //=================
        //=================

        public async Task<InvoiceResult> getHeadersAsync(string d1, string d2, string zkr, string il)
        {
            //--------------------
            // OUTPUT FOLDER
            //--------------------
            string outputFolder = @"c:\obvavan\ksef_http\faktury_xml";


            // Same date handling, clamping, query, rate-limit and empty handling as
            // getInvoicesAsync, but nothing is downloaded. The output folder is still created.
            DateTime dateFrom = Convert.ToDateTime(d1);
            DateTime dateTo = Convert.ToDateTime(d2).AddDays(1);
            DateTime tomorrow = DateTime.Today.AddDays(1);

            if (dateTo > tomorrow)
                dateTo = tomorrow;

            // === ILOŚĆ FAKTUR Z APLIKACJI (jak w starym EXE) ===
            int requestedSize = Convert.ToInt32(il);

            if (requestedSize < 10) requestedSize = 10;
            if (requestedSize > 250) requestedSize = 250;
            Log($"[GET_HEADERS] START | d1={d1}, d2={d2}, zkr={zkr}, il={il}, ilValidated={requestedSize}");

            //--------------------
            // QUERY FILTERS
            //--------------------
            var query = new KSeF.Client.Core.Models.Invoices.InvoiceQueryFilters
            {
                SubjectType = zkr == "S"
                    ? KSeF.Client.Core.Models.Invoices.InvoiceSubjectType.Subject1
                    : KSeF.Client.Core.Models.Invoices.InvoiceSubjectType.Subject2,

                DateRange = new KSeF.Client.Core.Models.Invoices.DateRange
                {
                    From = dateFrom,
                    To = dateTo,
                    DateType = KSeF.Client.Core.Models.Invoices.DateType.Invoicing
                }
            };

            PagedInvoiceResponse resp = null;

            // obsługa 429
            try
            {
                resp = await ksefClient!.QueryInvoiceMetadataAsync(
                    query,
                    access_Token,
                    pageOffset: 0,
                    pageSize: requestedSize,
                    sortOrder: KSeF.Client.Core.Models.Invoices.SortOrder.Asc
                );
            }
            catch (KsefRateLimitException)
            {
                return new InvoiceResult { RetryLater = true };
            }
            catch (Exception ex)
            {
                Log("[GET_HEADERS] ERROR: " + ex?.ToString());
                throw;
            }



            // ostrożność (MF czasem zwraca pustkę chwilowo)
            if (resp?.Invoices == null || resp.Invoices.Count == 0)
            {
                await Task.Delay(1500);

                try
                {
                    var confirm = await ksefClient!.QueryInvoiceMetadataAsync(
                        query,
                        access_Token,
                        pageOffset: 0,
                        pageSize: requestedSize,
                        sortOrder: KSeF.Client.Core.Models.Invoices.SortOrder.Asc
                    );

                    if (confirm?.Invoices != null && confirm.Invoices.Count > 0)
                        resp = confirm;
                    else
                        return new InvoiceResult
                        {
                            Empty = true,
                            Json = "{\"status\":\"empty\",\"count\":0,\"invoices\":[]}"
                        };
                }
                catch (KsefRateLimitException)
                {
                    return new InvoiceResult { RetryLater = true };
                }
                catch (Exception ex)
                {
                    Log("[GET_HEADERS] Confirm ERROR: " + ex?.ToString());
                    throw;
                }
            }

            Log($"[GET_HEADERS] Received {resp.Invoices.Count} invoices");

            if (!Directory.Exists(outputFolder))
                Directory.CreateDirectory(outputFolder);

            var finalList = new List<object>();
            foreach (var inv in resp.Invoices)
            {
                // Plik docelowy XML
                string filePath = Path.Combine(outputFolder, inv.KsefNumber + ".xml");
                // FilePath is only the name the XML would get in the output folder; the file may
                // not exist, so callers must check before reading it.
                finalList.Add(new
                {
                    KsefNumber = inv.KsefNumber,
                    InvoiceNumber = inv.InvoiceNumber,
                    IssueDate = inv.IssueDate,
                    InvoicingDate = inv.InvoicingDate,
                    AcquisitionDate = inv.AcquisitionDate,
                    PermanentStorageDate = inv.PermanentStorageDate,
                    Seller = inv.Seller,
                    Buyer = inv.Buyer,
                    NetAmount = inv.NetAmount,
                    GrossAmount = inv.GrossAmount,
                    VatAmount = inv.VatAmount,
                    Currency = inv.Currency,
                    InvoicingMode = inv.InvoicingMode,
                    InvoiceType = inv.InvoiceType,
                    FormCode = inv.FormCode,
                    IsSelfInvoicing = inv.IsSelfInvoicing,
                    HasAttachment = inv.HasAttachment,
                    InvoiceHash = inv.InvoiceHash,
                    HashOfCorrectedInvoice = inv.HashOfCorrectedInvoice,
                    ThirdSubjects = inv.ThirdSubjects,
                    AuthorizedSubject = inv.AuthorizedSubject,
                    FilePath = filePath
                });

                // minimalny delay
                await Task.Delay(300);
            }

            //---------------------------------------
            // JSON BEZ 429
            //---------------------------------------
            string json = "";
            try
            {
                json = JsonSerializer.Serialize(new
                {
                    status = "ok",
                    count = finalList.Count,
                    invoices = finalList
                });
            }
            catch (Exception ex)
            {
                Log("[GET_HEADERS] JSON SERIALIZATION ERROR: " + ex?.ToString());
                throw;
            }

            return new InvoiceResult
            {
                Json = json
            };
        }
        //=================
        //=================
        //=================

        public async Task<InvoiceResult> GetOneInvoiceXml(string d1, string d2, string zkr, string il, string ksn)
        {
            //--------------------
            // OUTPUT FOLDER
            //--------------------
            string outputFolder = @"c:\obvavan\ksef_http\faktury_xml";


            // Finds one invoice by its KSeF number within the first page of the same date-range
            // query that getInvoicesAsync uses, and downloads its XML if no file exists yet. The
            // number is matched only within the returned page. An invoice outside the range, or
            // beyond the first requestedSize results, gives status ok with count 0.
            DateTime dateFrom = Convert.ToDateTime(d1);
            DateTime dateTo = Convert.ToDateTime(d2).AddDays(1);
            DateTime tomorrow = DateTime.Today.AddDays(1);

            if (dateTo > tomorrow)
                dateTo = tomorrow;

            // === ILOŚĆ FAKTUR Z APLIKACJI (jak w starym EXE) ===
            int requestedSize = Convert.ToInt32(il);

            if (requestedSize < 10) requestedSize = 10;
            if (requestedSize > 250) requestedSize = 250;
            Log($"[GET_INVOICE_XML] START | d1={d1}, d2={d2}, zkr={zkr}, il={il}, ilValidated={requestedSize}, KSEF={ksn}");

            //--------------------
            // QUERY FILTERS
            //--------------------
            var query = new KSeF.Client.Core.Models.Invoices.InvoiceQueryFilters
            {
                SubjectType = zkr == "S"
                    ? KSeF.Client.Core.Models.Invoices.InvoiceSubjectType.Subject1
                    : KSeF.Client.Core.Models.Invoices.InvoiceSubjectType.Subject2,

                DateRange = new KSeF.Client.Core.Models.Invoices.DateRange
                {
                    From = dateFrom,
                    To = dateTo,
                    DateType = KSeF.Client.Core.Models.Invoices.DateType.Invoicing
                }
            };

            PagedInvoiceResponse resp = null;

            // obsługa 429
            try
            {
                resp = await ksefClient!.QueryInvoiceMetadataAsync(
                    query,
                    access_Token,
                    pageOffset: 0,
                    pageSize: requestedSize,
                    sortOrder: KSeF.Client.Core.Models.Invoices.SortOrder.Asc
                );
            }
            catch (KsefRateLimitException)
            {
                return new InvoiceResult { RetryLater = true };
            }
            catch (Exception ex)
            {
                Log("[GET_INVOICE_XML] ERROR: " + ex?.ToString());
                throw;
            }



            // ostrożność (MF czasem zwraca pustkę chwilowo)
            if (resp?.Invoices == null || resp.Invoices.Count == 0)
            {
                await Task.Delay(1500);

                try
                {
                    var confirm = await ksefClient!.QueryInvoiceMetadataAsync(
                        query,
                        access_Token,
                        pageOffset: 0,
                        pageSize: requestedSize,
                        sortOrder: KSeF.Client.Core.Models.Invoices.SortOrder.Asc
                    );

                    if (confirm?.Invoices != null && confirm.Invoices.Count > 0)
                        resp = confirm;
                    else
                        return new InvoiceResult
                        {
                            Empty = true,
                            Json = "{\"status\":\"empty\",\"count\":0,\"invoices\":[]}"
                        };
                }
                catch (KsefRateLimitException)
                {
                    return new InvoiceResult { RetryLater = true };
                }
                catch (Exception ex)
                {
                    Log("[GET_INVOICE_XML] Confirm ERROR: " + ex?.ToString());
                    throw;
                }
            }

            Log($"[GET_INVOICE_XML] Received {resp.Invoices.Count} invoices");

            if (!Directory.Exists(outputFolder))
                Directory.CreateDirectory(outputFolder);

            //---------------------------------------
            // ZAPIS XML + WYPEŁNIANIE LISTY
            //---------------------------------------
            var finalList = new List<object>();
            foreach (var inv in resp.Invoices)
            {
                // Exact, case-sensitive comparison. A non-matching invoice is skipped with no
                // download and no delay.
                if (inv.KsefNumber != ksn)
                {
                    continue;
                }
                {
                    // Plik docelowy XML
                    string filePath = Path.Combine(outputFolder, inv.KsefNumber + ".xml");





                    // Jeżeli plik już istnieje – pomijamy pobieranie
                    if (!File.Exists(filePath))
                    {
                        string xml = "";
                        bool success = false;

                        // Same rate-limit backoff as getInvoicesAsync: three tries, with waits of
                        // 1.5, 3 and 4.5 s.
                        for (int attempt = 1; attempt <= 3; attempt++)
                        {
                            try
                            {
                                xml = await ksefClient!.GetInvoiceAsync(inv.KsefNumber, access_Token);
                                success = true;
                                break;
                            }
                            catch (KsefRateLimitException)
                            {
                                Log($"[GET_INVOICE_XML] 429 on XML {inv.KsefNumber}, retry {attempt}");
                                await Task.Delay(attempt * 1500);
                            }
                            catch (Exception ex)
                            {
                                Log($"[GET_INVOICE_XML] ERROR XML {inv.KsefNumber}: {ex}");
                                throw;
                            }
                        }

                        // When every try was rate-limited, this skips listing the invoice, so the
                        // result reports count 0.
                        if (!success) continue;

                        File.WriteAllText(filePath, xml);
                    }

                    // --- JSON DLA HTTP ---
                    finalList.Add(new
                    {
                        KsefNumber = inv.KsefNumber,
                        InvoiceNumber = inv.InvoiceNumber,
                        IssueDate = inv.IssueDate,
                        InvoicingDate = inv.InvoicingDate,
                        AcquisitionDate = inv.AcquisitionDate,
                        PermanentStorageDate = inv.PermanentStorageDate,
                        Seller = inv.Seller,
                        Buyer = inv.Buyer,
                        NetAmount = inv.NetAmount,
                        GrossAmount = inv.GrossAmount,
                        VatAmount = inv.VatAmount,
                        Currency = inv.Currency,
                        InvoicingMode = inv.InvoicingMode,
                        InvoiceType = inv.InvoiceType,
                        FormCode = inv.FormCode,
                        IsSelfInvoicing = inv.IsSelfInvoicing,
                        HasAttachment = inv.HasAttachment,
                        InvoiceHash = inv.InvoiceHash,
                        HashOfCorrectedInvoice = inv.HashOfCorrectedInvoice,
                        ThirdSubjects = inv.ThirdSubjects,
                        AuthorizedSubject = inv.AuthorizedSubject,
                        FilePath = filePath
                    });

                    // minimalny delay
                    await Task.Delay(300);
                }
            }

            //---------------------------------------
            // JSON BEZ 429
            //---------------------------------------
            string json = "";
            try
            {
                json = JsonSerializer.Serialize(new
                {
                    status = "ok",
                    count = finalList.Count,
                    invoices = finalList
                });
            }
            catch (Exception ex)
            {
                Log("[GET_INVOICE_XML] JSON SERIALIZATION ERROR: " + ex?.ToString());
                throw;
            }

            return new InvoiceResult
            {
                Json = json
            };
        }
        ///===================
        ///===================
        ///==================
        ///
        private static void PrintXmlToConsole(string xml, string title)
        {
            Console.WriteLine($"----- {title} -----");
            Console.WriteLine(xml);
            Console.WriteLine($"----- KONIEC: {title} -----\n");
        }
        /// <summary>
        /// Pobiera UPO w formacie XML bez zapisywania na dysk.
        /// </summary>
        /// <param name="http">HttpClient skonfigurowany pod KSeF.</param>
        /// <param name="baseUrl">Bazowy adres API KSeF.</param>
        /// <param name="ksefNumber">Numer KSeF faktury.</param>
        /// <param name="sessionReferenceNumber">Reference number sesji online.</param>
        /// <param name="accessToken">Aktualny access token KSeF.</param>
        /// <returns>XML UPO jako string.</returns>
        public static async Task<string> GetUpoViaHttpAsync(
        HttpClient http,
        string baseUrl,               // np. "https://api-test.ksef.mf.gov.pl"
        string ksefNumber,
        string sessionReferenceNumber,
        string accessToken)
        {
            // Autoryzacja
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken);

            // Zadanie GET
            string url =
                $"{new Uri(baseUrl).GetLeftPart(UriPartial.Authority)}/v2/sessions/{sessionReferenceNumber}/invoices/ksef/{ksefNumber}/upo";

            // The absolute URL is built from only the scheme and host of baseUrl, dropping any
            // path, so it works whether or not baseUrl ends in a version segment. The Bearer
            // header is set as a default on the passed client, so it stays there for later
            // requests.
            var resp = await http.GetAsync(url);
            // A non-2xx status throws HttpRequestException, and get_UpoViaHttpAsync does not catch
            // it.
            resp.EnsureSuccessStatusCode();

            // Zwraca surowy XML
            return await resp.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// Pobiera listę faktur sesji online za pomocą API KSeF.
        /// </summary>
        public static async Task<SessionStatResponse> GetSessionStatusAsync(
       HttpClient http,
       string baseUrl,
       string sessionReferenceNumber,
       string accessToken)
        {
            // Same authority-only URL and default-header side effect as GetUpoViaHttpAsync. It
            // lists the session's invoices, throws HttpRequestException on a non-2xx status, and
            // deserialises case-insensitively into SessionStatResponse.
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken);

            string url =
                $"{new Uri(baseUrl).GetLeftPart(UriPartial.Authority)}/v2/sessions/{sessionReferenceNumber}/invoices";

            var resp = await http.GetAsync(url);
            resp.EnsureSuccessStatusCode();

            var json = await resp.Content.ReadAsStringAsync();

            return JsonSerializer.Deserialize<SessionStatResponse>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
        }
        // GLOBALNY GET Z STATUSEM
        public static async Task<SessionStatusResponseDto> GetSessionStatusViaHttpAsync(
            HttpClient http,
            string baseUrl,
            string sessionReferenceNumber,
            string accessToken)
        {
            // Reads the session itself rather than its invoice list, for
            // WaitForSuccessfulInvoiceAsync. It has the same header side effect and non-2xx
            // exception as the other static helpers.
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken);

            string url =
                $"{new Uri(baseUrl).GetLeftPart(UriPartial.Authority)}/v2/sessions/{sessionReferenceNumber}";

            var resp = await http.GetAsync(url);
            resp.EnsureSuccessStatusCode();

            string json = await resp.Content.ReadAsStringAsync();

            return JsonSerializer.Deserialize<SessionStatusResponseDto>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
        }

        /// <summary>
        /// Polluje status sesji online z HTTP aż do osiągnięcia oczekiwanej liczby faktur i zakończenia przetwarzania.
        /// </summary>
        public static async Task<SessionStatusResponseDto> WaitForSuccessfulInvoiceAsync(
        HttpClient http,
        string baseUrl,
        string sessionReferenceNumber,
        string accessToken,
        int expectedInvoiceCount = 1,
        int maxAttempts = 10,
        int delayMs = 2000)
        {
            // Polls the session status until the count of successful invoices equals
            // expectedInvoiceCount while the session code is 100 or 200. With the defaults this is
            // at most 10 requests with 2 s waits, about 20 s plus request time, before it returns
            // null. An exception from a request, such as a non-2xx status, is not caught and ends
            // the polling.
            int attempt = 1;

            while (attempt <= maxAttempts)
            {
                Console.WriteLine($"Próba {attempt}: sprawdzam status sesji...");

                var status = await GetSessionStatusViaHttpAsync(
                    http,
                    baseUrl,
                    sessionReferenceNumber,
                    accessToken);

                Console.WriteLine($"Status: {status?.Status?.Code}, OK: {status?.SuccessfulInvoiceCount}, ERR: {status?.FailedInvoiceCount}");

                // Equality, not "at least": if more invoices succeed than expected, this condition
                // is never met. Failed invoices do not stop the loop.
                if (status != null &&
                    status.SuccessfulInvoiceCount == expectedInvoiceCount &&
                    (status.Status?.Code == 100 || status.Status?.Code == 200))
                {
                    Console.WriteLine("Faktura przetworzona – sesja gotowa do zamknięcia.");
                    return status;
                }

                await Task.Delay(delayMs);
                attempt++;
            }

            Console.WriteLine("Nie udało się uzyskać oczekiwanego statusu sesji w wyznaczonym czasie.");
            return null;
        }


        //=============
        //=============


        // ============================
        // BUDOWA XML AuthTokenRequest
        // ============================
        /// <summary>
        /// Buduje niepodpisany XML AuthTokenRequest zgodny z MF.
        /// </summary>
        private static string BuildAuthTokenRequestXml(string nip, string challenge)
        {
            // Writes the unsigned request: a root AuthTokenRequest in the auth token 2.0 namespace
            // holding Challenge, ContextIdentifier/Nip and SubjectIdentifierType, indented and
            // without an XML declaration. When the output is a StringBuilder, the Encoding setting
            // has no effect on the string; bytes are produced only when the text is later encoded.
            var sb = new StringBuilder();
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                OmitXmlDeclaration = true
            };

            using (var writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement("AuthTokenRequest", "http://ksef.mf.gov.pl/auth/token/2.0");

                // The challenge must be the exact string from get_challengeAsync, because it ties
                // this signed request to that challenge.
                writer.WriteElementString("Challenge", challenge);

                writer.WriteStartElement("ContextIdentifier");
                writer.WriteElementString("Nip", nip);
                writer.WriteEndElement();

                writer.WriteElementString("SubjectIdentifierType", "certificateSubject");

                writer.WriteEndElement();
                // The writer must be flushed or disposed before sb is read, or ToString could
                // return incomplete XML.
                writer.Flush();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Wypisuje XML do konsoli z opisem tytułu (do debugu).
        /// </summary>
        private static void PrintXml(string xml, string title)
        {
            Console.WriteLine("====================================");
            Console.WriteLine(title);
            Console.WriteLine("====================================");
            Console.WriteLine(xml);
            Console.WriteLine();
        }


        /// <summary>
        /// Wykonuje redeemToken – wymiana authToken na accessToken i refreshToken KSeF v2.
        /// </summary>
        private static async Task<(string accessToken, string refreshToken, DateTime validUntil)?> RedeemTokenAsync(HttpClient http, string authToken)
        {
            // Exchanges the authentication token for the access and refresh pair by POSTing an
            // empty JSON body with that token as Bearer. The URL uses the static urlBase rather
            // than any base of the passed client. It returns null on a transport exception, a
            // non-2xx status, or a response missing accessToken.token, refreshToken.token or
            // accessToken.validUntil. The returned expiry is the access token's.
            string url = $"{urlBase}/auth/token/redeem";
            DebugLog("[SESSION_TOKEN-3 - adres wysylki: " + url);
            DebugLog("[SESSION_TOKEN-3 - token: (ukryty)");
            Console.WriteLine("=== REDEEM REQUEST === test_http_konsola2"); Console.WriteLine("URL: " + url);
            Console.WriteLine("Authorization: Bearer " + authToken);
            Console.WriteLine("Body: <empty>");
            Console.WriteLine("======================");

            // A default header on the shared client stays on every later request through http,
            // unless a request sets its own Authorization, as GetAuthStatusAsync does.
            http.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", authToken);
            // The empty content still sends Content-Type application/json, with a zero-length
            // body.
            var content = new StringContent("", Encoding.UTF8, "application/json");
            Console.WriteLine("REAL BaseUrl = " + urlBase);
            DebugLog("[SESSION_TOKEN-3 - REAL BaseUrl = " + urlBase);
            HttpResponseMessage resp;

            try
            {
                resp = await http.PostAsync(url, content);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Błąd HTTP przy redeem:");
                Console.WriteLine(ex);
                DebugLog("[SESSION_TOKEN-3 - błąd: " + ex.Message);
                return null;
            }
            DebugLog("[SESSION_TOKEN-3 - response: " + resp.ToString());

            
            string json = await resp.Content.ReadAsStringAsync();

            Console.WriteLine("Redeem response:");
            Console.WriteLine(json);
            DebugLog("[SESSION_TOKEN-3 - sprawdzam status: " + resp.ToString());
            if (!resp.IsSuccessStatusCode)
            {
                Console.WriteLine($"Redeem HTTP status: {(int)resp.StatusCode} {resp.StatusCode}");
                DebugLog($"[SESSION_TOKEN-3 - Redeem HTTP status: {(int)resp.StatusCode} {resp.StatusCode}");
                return null;
            }
            DebugLog("[SESSION_TOKEN-3 - sprawdzam resp json, długość: " + json.Length);
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                var access = root.GetProperty("accessToken");
                var refresh = root.GetProperty("refreshToken");
                DebugLog("[SESSION_TOKEN - powinno być ok");
                return (
                    access.GetProperty("token").GetString(),
                    refresh.GetProperty("token").GetString(),
                    access.GetProperty("validUntil").GetDateTime()
                );
            }
            catch (Exception ex)
            {
                DebugLog("[SESSION_TOKEN-3 - nie jest ok: " + ex.Message);
                Console.WriteLine("Błąd parsowania JSON:");
                Console.WriteLine(ex);
                return null;
            }
        }
        // ---------------------------------------------------------
        // WYSYŁANIE PODPISANEGO AuthTokenRequest DO KSeF
        // ---------------------------------------------------------
        /// <summary>
        /// Wysyła podpisany XML AuthTokenRequest do KSeF i zwraca referenceNumber + authenticationToken.
        /// </summary>
        private static async Task<AuthTokenResult> SendSignedAuthRequestAsync(HttpClient http, string signedXml)
        {
            // POSTs the signed XML as application/xml with the verifyCertificateChain=false query
            // parameter. A non-2xx status returns null. On success the reference number and
            // authenticationToken's token and validUntil are read; a missing property throws
            // KeyNotFoundException to the caller.
            string url = urlBase +
                "/auth/xades-signature?verifyCertificateChain=false";

            var content = new StringContent(
                signedXml,
                Encoding.UTF8,
                "application/xml");

            var resp = await http.PostAsync(url, content);
            string json = await resp.Content.ReadAsStringAsync();
            Console.WriteLine(json);
            if (!resp.IsSuccessStatusCode)
                return null;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            return new AuthTokenResult
            {
                ReferenceNumber = root.GetProperty("referenceNumber").GetString(),
                Token = root.GetProperty("authenticationToken").GetProperty("token").GetString(),
                ValidUntil = root.GetProperty("authenticationToken").GetProperty("validUntil").GetDateTime()
            };
        }



        /// <summary>
        /// Pobiera listę certyfikatów publicznych MF/KSeF.
        /// </summary>
        /// <param name="http">HttpClient skonfigurowany do komunikacji z KSeF.</param>
        /// <returns>Lista certyfikatów publicznych (MfPublicKey).</returns>
        public async Task<List<MfPublicKey>> FetchPublicKeysAsync(HttpClient http)
        {
            // Overload without cancellation that also prints the raw JSON. The path is relative,
            // so the passed client needs a BaseAddress, and a non-2xx status throws
            // HttpRequestException. Deserialisation uses default, case-sensitive options.
            var resp = await http.GetAsync("/v2/security/public-key-certificates");
            resp.EnsureSuccessStatusCode();

            string json = await resp.Content.ReadAsStringAsync();
            Console.WriteLine(json);
            return JsonSerializer.Deserialize<List<MfPublicKey>>(json);
        }

        /// <summary>
        /// Writes each message to the console and to a per-day server log, creating the directory
        /// first. The inner catch drops file errors without a trace. The outer catch reports
        /// directory or formatting failures on the console, so these failures are not passed to the
        /// caller.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string logDirectory = @"c:\obvavan\KSeF_HTTP\Logs";
                Directory.CreateDirectory(logDirectory);

                string logFile = Path.Combine(logDirectory, $"server_log_{DateTime.Now:yyyy-MM-dd}.txt");
                string output = $"{DateTime.Now:HH:mm:ss} | {message}";

                Console.WriteLine(output);

                try
                {
                    File.AppendAllText(logFile, output + Environment.NewLine, Encoding.UTF8);
                }
                catch
                {
                    // nie przerywaj pracy HttpListenera
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Błąd zapisu logu: " + ex.Message);
            }
        }

        //========================
        // Open Online Session:
        //========================
        /// <summary>
        /// Otwiera sesję online w KSeF z użyciem modeli SDK KSeF.
        /// </summary>
        public async Task<OpenOnlineSessionResponse> OpenOnlineSessionAsync(
            HttpClient httpForKsef,
            OpenOnlineSessionRequest requestPayload,
            string accessToken,
            CancellationToken cancellationToken = default)
        {
            // 🔸 Walidacje klasy odpowiedzialności
            if (requestPayload == null)
                throw new ArgumentNullException(nameof(requestPayload));
            // SDK-model variant of opening a session: the caller supplies the request and token,
            // and the method adds encryption from the key and IV already in encryptionData.
            // ses_openAsync must therefore have run first; with encryptionData still null, reading
            // CipherKey throws NullReferenceException. A non-2xx status prints the error and
            // returns null; otherwise the response is deserialised with default options.
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new ArgumentException("Brak accessToken", nameof(accessToken));

            // 1) Pobranie certyfikatów MF i obsługa szyfrowania AES
            var publicKeys = await FetchPublicKeysAsync(httpForKsef, cancellationToken);
            string symmetricCert = GetSymmetricEncryptionCert(publicKeys);
            // Encrypts the existing session key again for the newest key-encryption certificate,
            // so this request declares the same key that send_invAsync uses.
            string encryptedAesKeyB64 = EncryptAesKeyWithMfCert(symmetricCert, encryptionData.CipherKey);

            // 2) Dopisanie szyfrowania do payloadu
            requestPayload.Encryption = new EncryptionInfo
            {
                EncryptedSymmetricKey = encryptedAesKeyB64,
                InitializationVector = Convert.ToBase64String(encryptionData.CipherIv)
            };

            // 3) Wysłanie requestu do KSeF (czysty HTTP, bez "wiedzy" o App.API)
            var request = new HttpRequestMessage(HttpMethod.Post, "/v2/sessions/online");

            // Uwaga: używamy dokładnie tego accessToken, który został przekazany jako parametr
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", accessToken);

            // The SDK model is serialised with default options, so its property names are written
            // as declared unless the model carries naming attributes.
            string json = JsonSerializer.Serialize(requestPayload);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // 4) Odbiór odpowiedzi
            var response = await httpForKsef.SendAsync(request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                string err = await response.Content.ReadAsStringAsync();
                Console.WriteLine("Błąd otwarcia sesji online:");
                Console.WriteLine(err);
                return null;
            }

            string responseJson = await response.Content.ReadAsStringAsync();

            return JsonSerializer.Deserialize<OpenOnlineSessionResponse>(responseJson);
        }

        /// <summary>
        /// Pobiera certyfikaty publiczne MF/KSeF używane m.in. do szyfrowania klucza AES.
        /// </summary>
        public async Task<List<MfPublicKey>> FetchPublicKeysAsync(HttpClient http, CancellationToken ct)
        {
            // Used by ses_openAsync, OpenOnlineSessionAsync and FetchPemCertsAsync. The relative
            // path needs a client with BaseAddress, a non-2xx status throws HttpRequestException,
            // and the token cancels both the request and the body read.
            var resp = await http.GetAsync("/v2/security/public-key-certificates", ct);
            resp.EnsureSuccessStatusCode();

            string json = await resp.Content.ReadAsStringAsync(ct);
            return JsonSerializer.Deserialize<List<MfPublicKey>>(json);
        }

        //------
        // PRZYGOTOWANIE SZYFROWANIA AES + MF SymmetricKeyEncryption
        //------
        /// <summary>
        /// Wybiera certyfikat MF z usage=SymmetricKeyEncryption (najnowszy).
        /// </summary>
        public string GetSymmetricEncryptionCert(List<MfPublicKey> certs)
        {
            // Keeps the certificates whose usage list contains exactly the string
            // SymmetricKeyEncryption and takes the one with the latest validFrom; validTo is not
            // consulted. Trace: with two matching certificates starting on different days, the
            // later one is chosen. If none match, an exception is thrown, which aborts
            // ses_openAsync.
            var c = certs
              .Where(c => c.usage.Contains("SymmetricKeyEncryption"))
              .OrderByDescending(c => c.validFrom)
              .FirstOrDefault();

            if (c == null)
                throw new Exception("Brak certyfikatu MF z usage=SymmetricKeyEncryption");

            return c.certificate;
        }

        /// <summary>
        /// Szyfruje klucz AES certyfikatem MF przy użyciu RSA-OAEP-SHA256.
        /// </summary>
        /// <param name="base64Cert">Certyfikat MF w formacie Base64 (DER).</param>
        /// <param name="aesKey">Bajty klucza AES do zaszyfrowania.</param>
        /// <returns>Zaszyfrowany klucz AES jako string Base64.</returns>
        public string EncryptAesKeyWithMfCert(string base64Cert, byte[] aesKey)
        {
            // Decodes the Base64 DER certificate, takes its RSA public key and encrypts the AES
            // key with OAEP padding using SHA-256, returning Base64. With a 2048-bit RSA key, the
            // 32-byte AES key becomes 256 bytes of ciphertext, which is 344 Base64 characters.
            byte[] certBytes = Convert.FromBase64String(base64Cert);
            var x509 = new X509Certificate2(certBytes);
            using (RSA rsa = x509.GetRSAPublicKey())
            {
                byte[] encrypted = rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256);
                return Convert.ToBase64String(encrypted);
            }
        }

        /// <summary>
        /// Shape of one invoice's status as read by ses_check_statAsync, where names are matched
        /// case-insensitively. InvoicingDate is not nullable, so a missing value deserialises as
        /// the default DateTimeOffset.
        /// </summary>
        public class InvoiceStatusResponseDto
        {
            public int OrdinalNumber { get; set; }

            public string InvoiceNumber { get; set; }
            public string KsefNumber { get; set; }

            public string ReferenceNumber { get; set; }
            public string InvoiceReferenceNumber { get; set; }

            public string InvoiceHash { get; set; }
            public string InvoiceFileName { get; set; }

            public DateTimeOffset? AcquisitionDate { get; set; }
            public DateTimeOffset InvoicingDate { get; set; }
            public DateTimeOffset? PermanentStorageDate { get; set; }

            public string UpoDownloadUrl { get; set; }
            public DateTimeOffset? UpoDownloadUrlExpirationDate { get; set; }

            public string InvoicingMode { get; set; }

            public InvoiceStatusDto Status { get; set; }
        }
        /// <summary>
        /// Code and description that ses_check_statAsync branches on: 200 done, 100 or 150 pending,
        /// 400 and above failed.
        /// </summary>
        public class InvoiceStatusDto
        {
            public int Code { get; set; }
            public string Description { get; set; }
        }
        /// <summary>
        /// Three outcomes of the invoice queries: RetryLater with Json null after rate limiting,
        /// Empty with a fixed empty-list JSON, or neither flag set with the serialised list in
        /// Json.
        /// </summary>
        public class InvoiceResult
        {
            public bool RetryLater { get; set; }
            public bool Empty { get; set; }
            public string Json { get; set; }
        }
    }
}
