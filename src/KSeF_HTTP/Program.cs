/*
 * Runs a console host that either serves a local JSON-over-HTTP endpoint or, when started without
 * arguments, runs a fixed test sequence, and both modes drive a KSeF_lib instance. Main reads a
 * JSON start record, picks the base address from its Tryb, then starts an HttpListener on a free
 * localhost port. ListenLoop hands each request to ProcessRequest on the thread pool.
 * ProcessRequest copies request fields into static fields (and some into ksef_Lib), then calls one
 * wrapper that awaits the library, parses its JSON text and returns a new JSON string. All state
 * lives in static fields shared by every request, and challenge must run first because
 * get_challengeAsync is the only place ksef_Lib is created.
 */
using KSeF_HTTP;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static KSeF_HTTP.KSeF_lib;

namespace KSeF_HTTP
{
    /// <summary>
    /// Keeps all server state in static fields, so one process has one listener, one current set of
    /// tokens and at most one library instance at a time.
    /// </summary>
    internal class Program 
    {
        public static string Version = "1.1.66"; // wersja programu, używana do logowania i informacji o aktualizacji
        private static int? lastResult = null; // przechowuje rózne wyniki np. kod ksef
        /// <summary>
        /// Set only by StopServer; Main's HTTP branch polls it every 200 ms and leaves its wait
        /// loop once it is true.
        /// </summary>
        private static bool shuttingDown = false;
        private static bool is_running=false;
        /// <summary>
        /// Mode letter from the start record: "D" selects the DEMO address and "P" the PROD
        /// address, while any other value keeps TEST. It is also the first argument of the KSeF_lib
        /// constructor.
        /// </summary>
        private static string akt_tryb = string.Empty;
        private static HttpListener listener;
        private static string baseUrl = "";
        private static string accessToken = string.Empty;
        /// <summary>
        /// These start-record values (NIP, PFX path and password, token) are passed to the KSeF_lib
        /// constructor on every challenge, so Main must set them before the first request arrives.
        /// </summary>
        private static string akt_nip = "";
        private static string certificatePath = "";
        private static string certificatePassword = "";
        private static string token_MF = "";
        /// <summary>
        /// Copies of the library's challenge results, cleared and refilled by get_challengeAsync
        /// and echoed back in its reply.
        /// </summary>
        private static string ksef_challenge=string.Empty;
        private static string ksef_timestamp = string.Empty;
        private static long ksef_timestampMs = 0;
        /// <summary>
        /// Session reference and token as returned by redeem; session_token, check_status,
        /// session_status and session_close requests overwrite the reference with a value from
        /// their own body.
        /// </summary>
        private static string ksef_ses_reference=string.Empty;
        private static string ksef_ses_token=string.Empty;
        private static string ksef_ses_valid = string.Empty;
        /// <summary>
        /// Current access and refresh tokens. Redeem and session_token set both, refresh_token
        /// replaces only the access token, and several requests overwrite the access token from
        /// their body.
        /// </summary>
        private static string ksef_token=string.Empty;
        private static string ksef_ref_token=string.Empty;
        /// <summary>
        /// Reference and validity from ses_openAsync. ksef_session_valid is also set by redeem, so
        /// it holds the value from whichever of the two ran last.
        /// </summary>
        private static string ksef_session_reference=string.Empty;
        private static string ksef_session_valid = string.Empty;
        /// <summary>
        /// Public key file path given to the KSeF_lib constructor; it is fixed here and is not
        /// taken from the start record.
        /// </summary>
        private static string pkeyPath = @"c:\obvavan\ksef_cert\T_ksef_public_2.pem";
        /// <summary>
        /// Session reference for UPO and session-invoice requests, taken from the
        /// sessionReferenceNumber of invoice_upo, get_upo and session_invoices bodies.
        /// </summary>
        private static string invoice_session_reference = string.Empty;
        private static string ksef_invoice_reference = string.Empty;
        private static string ksef_invoice_number = string.Empty;
        private static string ksef_invoice_UPO = string.Empty;
        /// <summary>
        /// Status text read from the library by get_sessionStatusAsync and get_invoiceStatusAsync.
        /// </summary>
        private static string stat_code="";
        /// <summary>
        /// Form identifiers with defaults. A session_open request replaces all three and pushes
        /// them into ksef_Lib only if it already exists, so a library created by a later challenge
        /// needs another session_open to receive them.
        /// </summary>
        private static string sys_code="FA (3)";
        private static string sch_ver="1-0E";
        private static string frm_val="FA";
        /// <summary>
        /// Invoice XML from the last send_invoice request.
        /// </summary>
        private static string fak_xml="";
        /// <summary>
        /// Read from the start record and only printed in Main.
        /// </summary>
        private static int user_kod = 0;
        /// <summary>
        /// Query parameters for listing calls, overwritten by each get_invoices, get_headers and
        /// get_invoice_xml request. The page value stays a string and is passed through unchanged.
        /// </summary>
        private static string dateFrom=string.Empty;
        private static string dateTo=string.Empty;
        private static string zakres="Z";
        private static string page="50";
        /// <summary>
        /// Used only by the test sequence in Main; ProcessRequest declares a local of the same
        /// name, which hides this field.
        /// </summary>
        private static object responseObj=null;
        /// <summary>
        /// Null until the first challenge. Every wrapper below except get_challengeAsync
        /// dereferences it, so calling one earlier throws NullReferenceException. Each new
        /// challenge replaces it and drops whatever the previous instance held.
        /// </summary>
        private static KSeF_lib ksef_Lib=null;

        /// <summary>
        /// Exits early when there are no arguments and no input file, when the start record is not
        /// JSON or its Operation is not START, or when the listener cannot start.
        /// </summary>
        static async Task Main(string[] args) // asynchroniczny punkt wejścia programu, obsługuje zarówno start serwera HTTP, jak i tryb SSZ
        {
            // Makes console output use UTF-8 so non-ASCII characters in messages print as written.
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            // =======  NOWY SYSTEM LOGOWANIA     //
            string logFolder = @"c:\obvavan\ksef_http\Logs";
            string logFile = Path.Combine(logFolder, $"server_log_{DateTime.Now:yyyy-MM-dd}.txt");

            // Log also calls CreateDirectory before every write, so a failure here only leaves an
            // error message and does not stop start-up.
            if (!Directory.Exists(logFolder)) 
            {
                Log("Tworzenie foldera logów w "+logFolder);
                try
                {
                    Directory.CreateDirectory(logFolder);
                }
                catch (Exception e) 
                {
                    Log("Błąd tworzenia foldera: "+logFolder+" "+e.Message);
                }
            }
            // ==========================================

            Log("=======================================");
            Log("Uruchamianie serwera KSeF_HTTP wersja: "+Version);

            // zapisuje numer wersji do pliku
            string versionPath = Path.Combine(@"c:\obvavan\KSeF_HTTP", "version.txt");
            // The version is written only when it differs from the file text. Read and write
            // errors are ignored, so an unreadable file counts as a different version and a
            // rewrite is attempted.
            string versionItem = Version ?? "";
            string oldVersion = "";
            if (File.Exists(versionPath))
            { try { oldVersion = File.ReadAllText(versionPath); } 
                catch { }
            }

            if (versionItem != oldVersion)
            { try { File.WriteAllText(versionPath, versionItem); } catch { }
              Log("Zapis numeru wersji: "+Version);
            }

            Log("Argumenty wiersza polecenia: " + (args.Length > 0 ? "są dostępne" : "nie są zdefiniowane"));

            // is_ssz becomes true only when no command-line arguments were given and the input
            // file exists. The whole file text then becomes args[0].
            bool is_ssz = false;
            if (args.Length==0)
            {
                if (File.Exists(@"c:\obvavan\input_args.json"))
                {
                    Log("Odczyt argumentów z pliku c:\\obvavan\\ksef_http\\input_args.json");
                    string inputText = File.ReadAllText(@"c:\obvavan\input_args.json");
                    args = new[] { inputText };
                    is_ssz = true; // tryb SSZ, uruchamiany z pliku input_args.json
                }
                else
                {
                    // With neither arguments nor the file, waits for a key press before exiting.
                    Console.WriteLine("Brak argumentów wejściowych. Naciśnij dowolny klawisz aby zakończyć...");
                    Console.ReadKey();
                    return;
                }
            }
            else
            {
                Log("Odczyt argumentów z linii poleceń.");
            }
            //BLOK ZALOGOWANIA PARAMETRÓW
            if (is_ssz)
            {
                Log("=== ARGUMENTY Z PLIKU lub Z LINII POLECEŃ ===");
                try
                {
                    // In SSZ mode the file's JSON is pretty-printed into the log. A parse error
                    // here is only logged, because the typed parse below fails in the same case
                    // and ends the program.
                    var jd = JsonSerializer.Deserialize<JsonElement>(args[0]);
                    Log(JsonSerializer.Serialize(jd, new JsonSerializerOptions { WriteIndented = true }));
                }
                catch (Exception ex)
                {
                    Log("Błąd podczas parsowania JSON:");
                    Log(ex.ToString());
                }
                Log("=== KONIEC ARGUMENTÓW ===");
            }
            //KONIEC BLOKU ZALOGOWANIA

            // ======= TRYB AUTOMATYCZNY (z C# start.cs) =======
            Console.WriteLine("Odczyt argumentów wejściowych...");

            // Only the first argument is read, and it must be a JSON start record; any further
            // arguments are ignored.
            var argJson = args[0];

            InitArgs initArgs;
            try
            {
                // Deserializing the JSON literal null yields null, so initArgs.Operation then
                // throws inside this try and ends the program the same way bad JSON does.
                initArgs = JsonSerializer.Deserialize<InitArgs>(argJson);

                if (initArgs.Operation != "START")
                {
                    Log("Nieobsługiwany tryb uruchomienia: " + initArgs.Operation);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log("Błąd odczytu JSON: " + ex.Message);
                return;
            }

            // --- Dane z start.cs ---
            akt_tryb = initArgs.Tryb;
            akt_nip = initArgs.NIP;
            certificatePath = initArgs.CertPFX;
            certificatePassword = initArgs.CertPFXPass;
            token_MF = initArgs.TokenMF;
            user_kod = initArgs.UserKod;

            // baseUrl wybierany na podstawie trybu
            baseUrl = KsefUrl.TEST;
            // The comparison is exact. For example, Tryb "P" gives KsefUrl.PROD and "D" gives
            // DEMO, while "", "T" or a lowercase "p" all keep TEST.
            if (akt_tryb == "D")
                baseUrl = KsefUrl.DEMO;
            else if (akt_tryb == "P")
                baseUrl = KsefUrl.PROD;
            // inicjalizacja kryptografii
            CryptoConfig.AddAlgorithm(
                typeof(EcdsaSha256SignatureDescription),
                "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");

            // By this point the ECDSA-SHA256 signature description is registered in CryptoConfig,
            // which has to happen before any library signing in either mode.
            Log("=== LISTA ARGUMENTÓW ===");
            // The password and the token are left out of this line; only mode, NIP, certificate
            // path, user code and address are printed.
            Console.WriteLine($"Tryb: {akt_tryb}, NIP: {akt_nip}, Cert: {certificatePath}, UserKod: {user_kod}, BaseURL: {baseUrl}");
            Log($"Tryb: {akt_tryb}, NIP: {akt_nip}, Cert: {certificatePath}, UserKod: {user_kod}, BaseURL: {baseUrl}");
            Log("is_ssz: " + is_ssz.ToString()); 

            // Standardowy tryb serwera HTTP (taki jak wcześniej)
            if (!is_ssz)
            {
                // A missing or non-positive Port falls back to 8080, and FindFreePort may then
                // move it upward.
                int port = initArgs.Port > 0 ? initArgs.Port : 8080;

                listener = new HttpListener();
                // With IgnoreWriteExceptions set, errors while sending a reply to a client that
                // has gone away are not raised from the response stream.
                listener.IgnoreWriteExceptions = true;
                listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
                listener.UnsafeConnectionNtlmAuthentication = false;
                // For example, if 8080 has an active TCP or UDP listener, 8081 is tried next, and
                // so on.
                port = FindFreePort(port);

                // Only a localhost prefix is registered on the chosen port.
                string address = $"http://localhost:{port}/";
                listener.Prefixes.Add(address);

                try
                {
                    listener.Start();
                    // PORT:n goes to standard output on its own line because the port can differ
                    // from the one requested.
                    Console.WriteLine($"PORT:{port}");
                    Console.WriteLine("Serwer HTTP uruchomiony na " + address);
                    is_running = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Błąd uruchamiania listenera: " + ex.Message);
                    return;
                }

                // ListenLoop runs on the thread pool and is not awaited; the main thread keeps the
                // process alive by polling shuttingDown.
                Task.Run(() => ListenLoop());

                while (!shuttingDown)
                {
                    Thread.Sleep(200);
                }

                Console.WriteLine("Serwer zakończył pracę.");
            }
            else
            {
                //SZYBKI TEST PIERWSZYCH TRZECH KROKÓW Z API (tryb SSZ, bez uruchamiania serwera HTTP)
                Log("SSZ MODE: Serwer nie jest uruchamiany.");
                //1-challenge
                responseObj = await get_challengeAsync();
                if(responseObj == null)
                {
                   Log("BŁĄD: get_challengeAsync zwrócił null.");
                    Console.WriteLine("SSZ MODE: get_challengeAsync zwrócił null.");
                    return;
                }
                
                Log("2-challenge jako odpowiedź z biblioteki: "+responseObj.ToString());
                Console.WriteLine("SSZ MODE: 2 - challenge jako odpowiedź z biblioteki: "+responseObj.ToString());

                // The wrapper's JSON text is parsed again to check status and read the challenge
                // fields. When status is not ok the sequence stops, and a missing property throws
                // KeyNotFoundException out of Main.
                using (JsonDocument doc = JsonDocument.Parse(responseObj.ToString()))
                {
                    JsonElement root = doc.RootElement;
                    if (root.GetProperty("status").GetString() != "ok")
                    {
                        Console.WriteLine("SSZ MODE: challenge nieudany: " + responseObj.ToString());
                        return;
                    }

                    // challenge
                    string challenge = root.GetProperty("challenge").GetString();

                    // timestamp
                    string timestamp = root.GetProperty("timestamp").GetString();

                    // timestampMs
                    long timestampMs = root.GetProperty("timestampMs").GetInt64();

                    Console.WriteLine("SSZ MODE: Otrzymany challenge: " + challenge);
                    Console.WriteLine("SSZ MODE: Otrzymany timestamp: " + timestamp+"  timestampMs: "+timestampMs);
                    Console.WriteLine("Enter aby kontynuować...");

                    //Kontynuacja testu - pobieranie authToken i refreshToken
                    responseObj = await get_ses_RefTokAsync();
                    if (responseObj == null)
                    {
                        Log("BŁĄD: get_ses_RefTokAsync zwrócił null (Redeem nieudany).");
                        Console.WriteLine("SSZ MODE: get_ses_RefTokAsync zwrócił null.");
                        Console.ReadKey();
                        return;
                    }

                    Log("2-init_session jako odpowiedź z biblioteki: " + responseObj.ToString());
                    Console.WriteLine("SSZ MODE: 2-init_session jako odpowiedź z biblioteki: " + responseObj.ToString());
                    Console.WriteLine("SSZ MODE: Zakończono uwierzytelnianie. Teraz otwarcie sesji...");

                    // Open and close results are only logged inside the wrappers, and exceptions
                    // from them are not caught here.
                    await ses_openAsync();
                    Console.WriteLine("SSZ MODE: Teraz zamknięcie sesji...");
                    await ses_close();
                    Console.WriteLine("SSZ MODE: Testy zakończone. Naciśnij dowolny klawisz aby zakończyć...");
                    Console.ReadKey();
                }
            }
        }

        //========================================  Funkcje serwera =============================================
        //
        //
        //szuka wolnego portu
        public static int FindFreePort(int startPort)
        {
            // Checks ports upward from startPort, and the port == startPort test makes the start
            // port itself get tried even when it is 9000 or more. For example, start 8080 tries
            // 8080 to 8999 and throws if all are taken; start 9100 tries only 9100, then 9101
            // fails the condition and the exception is thrown.
            for (int port = startPort; port < 9000 || port == startPort; port++)
            {
                if (IsPortFree(port))
                    return port;
            }
            throw new Exception("Brak wolnych portów w zakresie 8080–9000.");
        }

        public static bool IsPortFree(int port)
        {
            // Each check is true when no active listener of that protocol uses the port on any
            // local address.
            var tcpInUse = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveTcpListeners()
                .All(p => p.Port != port);

            var udpInUse = IPGlobalProperties.GetIPGlobalProperties()
                .GetActiveUdpListeners()
                .All(p => p.Port != port);

            // A port counts as free only if it is unused by both TCP and UDP listeners.
            return tcpInUse && udpInUse;
        }

        //============================  nasłuch serwera HTTP ==============
        private static void ListenLoop()
        {
            try
            {
                // is_running goes false before the first accept and becomes true each time the
                // loop is about to wait for a request.
                is_running = false;
                while (listener.IsListening)
                {
                    is_running = true;
                    // GetContext blocks until a request arrives. After StopServer stops the
                    // listener, it throws HttpListenerException, which ends the loop.
                    var context = listener.GetContext();
                    context.Response.KeepAlive = false;
                    context.Response.Headers["Connection"] = "close";
                    // Each request runs on its own task and the loop returns to GetContext without
                    // waiting. Requests can overlap, and all of them read and write the same
                    // static fields.
                    Task.Run(async () =>
                    {
                        try { await ProcessRequest(context); }
                        catch (Exception ex)
                        {
                            Log("Server: Błąd obsługi żądania: " + ex.Message);
                            // Any exception from ProcessRequest, such as malformed JSON or a
                            // missing property, becomes a JSON error reply carrying the exception
                            // message.
                            WriteResponse(context, JsonSerializer.Serialize(new { status = "error", message = ex.Message }));
                        }
                    });
                }
            }
            catch (HttpListenerException)
            {
                is_running = false;
            }
        }


        //===========================  obsługa HTTP ======================
        private static async Task ProcessRequest(HttpListenerContext context)
        {
            string body;
            // The body is decoded with the request's declared encoding and read completely before
            // parsing.
            using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            {
                body = reader.ReadToEnd();
            }

            Log("Otrzymano request: " + body);

            // The JsonDocument is not disposed here, so root stays usable for the whole method,
            // and the switch below reads properties from it again.
            var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // A missing operation property throws KeyNotFoundException, which ListenLoop answers
            // with an error; only a JSON null or an empty string reaches this branch.
            string operation = root.GetProperty("operation").GetString();
            if (operation == null || operation == "")
            {
                WriteResponse(context, JsonSerializer.Serialize(new { status = "error", message = "Brak operacji" })); 
                Log("Server: Brak operacji w żądaniu.");
                return;
            }
            
            // This chain only copies request fields into static fields and some into ksef_Lib; the
            // actual calls happen in the switch below. shutdown and session_invoices have no
            // branch here and pass through the final else, which only logs.
            if (operation=="challenge")
            {
                Log("Server_1: Odczyt challenge...");
            }
            else if (operation=="init_session")
            {
                Log("Server_2: Odczyt inicjalizacji sesji...");
            }
            else if (operation == "session_token")
            {
                Log("Server_3: Pobranie tokenu sesji...");
                 // The body must carry sessionReference and sessionToken, or GetProperty throws
                 // and the request gets an error reply.
                 ksef_ses_reference = root.GetProperty("sessionReference").GetString();
                 ksef_ses_token = root.GetProperty("sessionToken").GetString();
            }
            else if (operation == "refresh_token")
            {
                Log("Server_4: Pobranie odświeżenia tokenu...");
                 ksef_token = root.GetProperty("accessToken").GetString();
                 ksef_ref_token = root.GetProperty("refreshToken").GetString();
            }

            else if (operation == "session_open")
            {
                Log("Server_5: Otwarcie sesji...");
                 ksef_token = root.GetProperty("accessToken").GetString();
                 sys_code = root.GetProperty("systemCode").GetString();
                 sch_ver = root.GetProperty("schemaVersion").GetString();
                 frm_val = root.GetProperty("formCode").GetString(); 
                
                // ================================
                //  PRZEKAZANIE DANYCH DO KSeF_lib
                // ================================
                if (ksef_Lib != null)
                {
                    // Pushed only to an instance that already exists; the library constructor does
                    // not take these values.
                    ksef_Lib.systemCode = sys_code;
                    ksef_Lib.schemaVersion = sch_ver;
                    ksef_Lib.formCode = frm_val;
                }
            }
            else if (operation == "send_invoice")
            {
                Log("Server: Wysłanie faktury XML, odczyt statusu...");
                // The XML is kept in fak_xml and set on the library as well, and send_invAsync
                // receives it again as an argument.
                fak_xml = root.GetProperty("invoice_XML").GetString();
                
                // PRZEKAZANIE DANYCH DO LIB
                if (ksef_Lib!=null)
                {
                    ksef_Lib.inv_XML=fak_xml;
                }
                
            }
            else if (operation == "check_status")
            {
                //czyta status sesji po wysyłce faktury
                Log("Server: Odczyt statusu sesji...");
                // check_status needs both sessionReferenceNumber and accessToken in the body; the
                // token is masked in the log line below.
                ksef_ses_reference = root.GetProperty("sessionReferenceNumber").GetString(); // przekazujemy numer referencyjny sesji do funkcji ksef_Lib
                ksef_token = root.GetProperty("accessToken").GetString(); 
                Log("Dane z wywołania check_status: accessToken: ***   sessionReferenceNumber: "+ksef_ses_reference);   
            }
            else if (operation == "session_status")
            {
                Log("Server: Odczyt statusu sesji...");
                ksef_ses_reference = root.GetProperty("sessionReferenceNumber").GetString(); // przekazujemy numer referencyjny sesji do funkcji ksef_Lib
                ksef_token = root.GetProperty("accessToken").GetString(); 
            }
            else if (operation == "invoice_status")
            {
                Log("Server: Odczyt statusu faktury...");
                ksef_invoice_reference = root.GetProperty("invoiceReferenceNumber").GetString();
                ksef_token = root.GetProperty("accessToken").GetString(); // przekazujemy numer referencyjny sesji do funkcji ksef_Lib   
            }
            else if (operation == "invoice_upo")
            {
                Log("Server: Odczyt UPO faktury - invoice_upo");
                invoice_session_reference = root.GetProperty("sessionReferenceNumber").GetString();
                ksef_invoice_number = root.GetProperty("invoiceKsefNumber").GetString();
                // ================================
                //  PRZEKAZANIE DANYCH DO KSeF_lib
                // ================================
                if (ksef_Lib != null)
                {
                    ksef_Lib.invoiceSessionReferenceNumber = invoice_session_reference;
                    // The KSeF number is percent-encoded with EscapeDataString for the library, so
                    // a "/" becomes %2F. The static field keeps the raw value.
                    ksef_Lib.invoiceKsefNumber = Uri.EscapeDataString(ksef_invoice_number);  // trzeba uciec w URLEncode
                }
                Log("Server: Przekazanie do biblioteki KSeF danych do invoice_upo: numer ksef: " + Uri.EscapeDataString(ksef_invoice_number));
            }
            else if (operation == "get_upo")
            {
                Log("Server: Odczyt UPO faktury przez HTTP - get_upo");
                invoice_session_reference = root.GetProperty("sessionReferenceNumber").GetString();
                ksef_invoice_number = root.GetProperty("invoiceKsefNumber").GetString();
                // ================================
                //  PRZEKAZANIE DANYCH DO KSeF_lib
                // ================================
                if (ksef_Lib != null)
                {
                    ksef_Lib.invoiceSessionReferenceNumber = invoice_session_reference;
                    ksef_Lib.invoiceKsefNumber = Uri.EscapeDataString(ksef_invoice_number);  // trzeba uciec w URLEncode
                }
                Log("Server: Pobranie UPO jako string XML");
            }
            else if (operation == "get_invoice_xml")
            {
                Log("Server: Odczyt XML faktury przez HTTP - get_invoice_xml");
                // get_invoice_xml needs dateFrom, dateTo, range, page and ksefNumber, all as JSON
                // strings, because GetString throws on other value kinds.
                dateFrom = root.GetProperty("dateFrom").GetString();
                dateTo = root.GetProperty("dateTo").GetString();
                zakres = root.GetProperty("range").GetString();
                page = root.GetProperty("page").GetString();
                ksef_invoice_number = root.GetProperty("ksefNumber").GetString();

                Log($"Dane z wywołania get_invoice_xml: od dnia: {dateFrom}, do dnia: {dateTo}, zakres: {zakres}, ilość: {page}, KSeF: {ksef_invoice_number} ");
            }
            else if (operation == "session_close")
            {
                Log("Server: Zamykanie sesji...");
                ksef_ses_reference = root.GetProperty("sessionReferenceNumber").GetString(); // przekazujemy numer referencyjny sesji do funkcji ksef_Lib
                ksef_token = root.GetProperty("accessToken").GetString(); 
            }
            else if (operation == "get_invoices")
            {
                Log("Server: Odczyt faktur zakupowych...");
                dateFrom = root.GetProperty("dateFrom").GetString();
                dateTo = root.GetProperty("dateTo").GetString();
                zakres = root.GetProperty("range").GetString();
                page = root.GetProperty("page").GetString();
                Log($"Dane z wywołania get_invoices: od dnia: {dateFrom}, do dnia: {dateTo}, zakres: {zakres}, ilość: {page} ");
            }
            else if (operation == "get_headers")
            {
                Log("Server: Odczyt listy nagłówków faktur zakupowych...");
                dateFrom = root.GetProperty("dateFrom").GetString();
                dateTo = root.GetProperty("dateTo").GetString();
                zakres = root.GetProperty("range").GetString();
                page = root.GetProperty("page").GetString();
                Log($"Dane z wywołania get_headers: od dnia: {dateFrom}, do dnia: {dateTo}, zakres: {zakres}, ilość: {page} ");
            }
            else { Log("Server: Nieznana operacja."); }            

            // Logged for every request, including unknown operations, before dispatch.
            Log("Bieżąca operacja: "+operation+" ");
            //tutaj kod obsługi poszczególnej operacji z użyciem HTTP-HTTPS komunikacji z MF
            object responseObj = null;
            string resultTxt =string.Empty;

            switch (operation)
            {
                // The reply is written before StopServer because stopping closes the listener. The
                // return skips the common write at the end, so the response is not written twice.
                case "shutdown":
                    // 1. Przygotowanie odpowiedzi    
                    responseObj = new {operation="shutdown",status = "ok", txt = "shutddown ended"};
                    Log("Polecenie shutdown – kończę pracę.");
                    WriteResponse(context, JsonSerializer.Serialize(responseObj));

                    StopServer();
                    is_running = false;
                    return;

                case "challenge":
                    responseObj = await get_challengeAsync();
                    Log("2-challenge jako odpowiedź z biblioteki: " + responseObj.ToString());
                    break;

                case "init_session":
                    // A null result from redeem is replaced by an error JSON, so the ToString
                    // calls below always have a value.
                    responseObj = await get_ses_RefTokAsync() ?? JsonSerializer.Serialize(new { operation = "init_session", status = "error", message = "Uwierzytelnianie w KSeF nie powiodło się" });
                    Log("2-init_session jako odpowiedź z biblioteki: " + responseObj.ToString());
                    break;

                case "session_token":
                    // Each case below stores the wrapper's JSON string and logs it.
                    responseObj = await get_access_tokenAsync();
                    Log("2-session_token jako odpowiedź z biblioteki: " + responseObj.ToString());
                    break;

                case "refresh_token":
                    responseObj = await get_refresh_tokenAsync();
                    Log("2-refreshed session_token jako odpowiedź z biblioteki: " + responseObj.ToString());
                    break;

                case "session_open":
                    responseObj = await ses_openAsync();
                    Log("2-Session reference number: jako odpowiedź z biblioteki: "+ responseObj.ToString());
                    break;

                case "send_invoice":
                    responseObj = await send_invAsync(fak_xml);
                    Log("2-Invoice reference: jako odpowiedź z biblioteki: " + responseObj.ToString());
                    break;

                case "check_status":
                    responseObj = await ses_check_statAsync();
                    Log("2-First session status: jako odpowiedź z biblioteki: " + responseObj.ToString());
                    break;

                case "session_status":
                    responseObj = await get_sessionStatusAsync();
                    Log("2-Session status: jako odpowiedź z biblioteki: "+ responseObj.ToString());
                    break;

                case "invoice_status":
                    responseObj =await get_invoiceStatusAsync();
                    Log("2-Invoice status (KSeF numer): jako odpowiedź z biblioteki: "+responseObj.ToString());
                    break;

                case "invoice_upo":
                    // These values are read from the body again, so the wrapper gets the raw
                    // request values, while the library already received the encoded number in the
                    // earlier branch.
                    ksef_invoice_number = root.GetProperty("invoiceKsefNumber").GetString();
                    invoice_session_reference = root.GetProperty("sessionReferenceNumber").GetString();
                    responseObj =await get_invoiceUpoAsync(invoice_session_reference, ksef_invoice_number);
                    Log("2-invoice_upo: jako odpowiedź z biblioteki: "+responseObj.ToString());
                    break;

                case "get_upo":
                    ksef_invoice_number = root.GetProperty("invoiceKsefNumber").GetString();
                    invoice_session_reference = root.GetProperty("sessionReferenceNumber").GetString();
                    responseObj = await get_UpoViaHttpAsync(invoice_session_reference, ksef_invoice_number);
                    Log("2-get_upo: jako odpowiedź z biblioteki: "+responseObj.ToString());
                    break;

                case "get_invoice_xml":
                    dateFrom = root.GetProperty("dateFrom").GetString();
                    dateTo = root.GetProperty("dateTo").GetString();
                    zakres = root.GetProperty("range").GetString();
                    page = root.GetProperty("page").GetString();
                    ksef_invoice_number = root.GetProperty("ksefNumber").GetString();
                    Log("[HTTP] Wywołuję GetOneInvoiceXml...");
                    // The five values are passed in order: start date, end date, range, page, KSeF
                    // number.
                    responseObj =await GetOneInvoiceXml(dateFrom, dateTo, zakres, page, ksef_invoice_number);
                    Log("2-get_invoice_xml: jako odpowiedź z biblioteki: "+responseObj.ToString());
                    break;

                case "session_invoices":
                    invoice_session_reference= root.GetProperty("sessionReferenceNumber").GetString();
                    // Passes the session reference from the body. The wrapper returns the library
                    // text unchanged inside its own JSON.
                    responseObj = await getSessionStatusAsync(invoice_session_reference);
                    Log("2-session_invoices: jako odpowiedź z biblioteki: " + responseObj.ToString());
                    break;

                case "get_invoices":
                    dateFrom = root.GetProperty("dateFrom").GetString();
                    dateTo = root.GetProperty("dateTo").GetString();
                    zakres = root.GetProperty("range").GetString();
                    page = root.GetProperty("page").GetString();
                    // page comes from the request, so the wrapper's default of "15" does not apply
                    // here.
                    responseObj = await getInvoicesAsync(dateFrom, dateTo, zakres, page);
                    Log("2-get_invoices: jako odpowiedź z biblioteki: " + responseObj.ToString());
                    break;

                case "get_headers":
                    dateFrom = root.GetProperty("dateFrom").GetString();
                    dateTo = root.GetProperty("dateTo").GetString();
                    zakres = root.GetProperty("range").GetString();
                    page = root.GetProperty("page").GetString();
                    responseObj = await getHeadersAsync(dateFrom, dateTo, zakres, page);
                    Log("2-get_headers: jako odpowiedź z biblioteki: "+responseObj.ToString());
                    break;

                case "session_close":
                    responseObj = await ses_close();
                        Log("2-Session closed: jako odpowiedź z biblioteki: " + responseObj.ToString());
                    break;

                default:
                    // Unknown operations get an error status in the same JSON string form as every
                    // other reply.
                    responseObj = JsonSerializer.Serialize(new { status = "error", message = "Nieznana operacja" });
                    Log("Server: Nieznana operacja.");
                    break;
            }

            Console.WriteLine("[HTTP] Response ready");
            Log("Do wysłania jako odpowiedź serwera HTTP: "+responseObj.ToString());
            // Every case assigns a JSON string, and string.ToString returns the same text, so the
            // reply is sent unchanged.
            WriteResponse(context, responseObj.ToString());
        }


        //=======================  FUNKCJE dla biblioteki KSeF_lib ===========================================
        //funkcje pobierane są z biblioteki KSeF_lib

        //pobranie challenge z MF
        public static async Task<string> get_challengeAsync()
        {
            ksef_challenge = string.Empty;
            // A new library instance is built on every challenge from the start-record values,
            // replacing any earlier instance together with its tokens.
            ksef_Lib = new KSeF_lib(akt_tryb, akt_nip, token_MF, certificatePath, certificatePassword, pkeyPath);

            // When init() returns false, the reply has status error; Main's test path checks that
            // status before going on.
            if (!ksef_Lib.init())
            {
                Log("Błąd inicjalizacji KSeF_Lib");
                return JsonSerializer.Serialize(new { operation="challenge",status = "error", message = "Błąd inicjalizacji KSeF_Lib" });
            }

            string txt = await ksef_Lib.get_challengeAsync();

            Log("LOG: challenge otrzymany z biblioteki, która pobrała go z KSeF: "+txt);

            // This parse only confirms that the text is JSON and throws JsonException otherwise.
            // The values are read from the library's properties, not from this document.
            var challengeDoc = JsonDocument.Parse(txt);

            // odbieranie wyników z challenge
            ksef_challenge = ksef_Lib.challenge;
            ksef_timestamp = ksef_Lib.timestamp;    
            ksef_timestampMs = ksef_Lib.timestampMs;
            Log($"LOG: Oficjalne wyniki: challenge: {ksef_challenge}, timestamp: {ksef_timestamp}, timestampMs: {ksef_timestampMs}");

            // Replies with status ok, the challenge, its timestamp text and timestampMs as a
            // number.
            return JsonSerializer.Serialize(new { operation="challenge",status = "ok", challenge = ksef_challenge, timestamp=ksef_timestamp, timestampMs=ksef_timestampMs });
        }

        //Token inicjowania sesji połączony z challenge
        public static async Task<string> get_ses_RefTokAsync()
        {
            // używamy funkcji Redeem z biblioteki KSeF_lib
            var result = await ksef_Lib.get_ses_RefTokAsync();

            // Null signals a failed redeem. Both callers turn it into an error reply or stop
            // instead of parsing it.
            if (result == null)
            {
                Log("BŁĄD: brak odpowiedzi z Redeem. Sprawdź token MF, podpis challenge i payload JSON.");
                return null;
            }

            Log("LOG: reference i token otrzymany z biblioteki, która pobrała go z KSeF: " + result.ToString());

            // Ustawiamy zmienne globalne
            ksef_token = result.AccessToken;
            ksef_ref_token = result.RefreshToken;
            // ValidUntil is written with the round-trip "o" pattern, so the text keeps fractional
            // seconds and zone information.
            ksef_session_valid = result.ValidUntil.ToString("o");

            ksef_ses_reference = result.SessionRefNumber;
            ksef_ses_token = result.SessionToken;
            ksef_ses_valid = result.SessionValid;

            // The reply is labelled session_token and carries both the access and refresh tokens
            // and the session reference, token and validity.
            return JsonSerializer.Serialize(new {operation="session_token",status="ok",accessToken = ksef_token,refreshToken=ksef_ref_token,accessValid=ksef_session_valid,sessionReference=ksef_ses_reference,sessionToken=ksef_ses_token,sessionValidData=ksef_ses_valid });
        }


        //pobranie tokenu komunikacji z KSeF (uwierzytelnienie)
        public static async Task<string> get_access_tokenAsync()
        {
            // Expects the library text to be JSON with access and refresh string properties; a
            // missing one throws, and ListenLoop answers with an error.
            string txt = await ksef_Lib.get_access_tokenAsync();
            Log("LOG: token sesji otrzymany z biblioteki, która pobrała go z KSeF: "+txt);

            var tokenDoc = JsonDocument.Parse(txt);
            ksef_token = tokenDoc.RootElement.GetProperty("access").GetString();
            ksef_ref_token = tokenDoc.RootElement.GetProperty("refresh").GetString();

            return JsonSerializer.Serialize(new { operation="session_token",status = "ok", accessToken = ksef_token,refreshToken=ksef_ref_token });
        }

        //odświeżenie access_token przez refresh_token
        public static async Task<string> get_refresh_tokenAsync()
        {
            string txt = await ksef_Lib.get_refresh_tokenAsync();
            Log("LOG: odświeżony access token sesji otrzymany z biblioteki, która pobrała go z KSeF: "+txt);

            var tokenDoc = JsonDocument.Parse(txt);

            // Only the access token is replaced, so the refreshToken in the reply is the value
            // stored earlier.
            ksef_token = tokenDoc.RootElement.GetProperty("access").GetString();

            return JsonSerializer.Serialize(new { operation="refresh_token", status = "ok", accessToken = ksef_token, refreshToken=ksef_ref_token });
        }

        //Otwarcie sesji interaktywnej z podpisem challenge'a
        public static async Task<string> ses_openAsync()
        {
            string txt = await ksef_Lib.ses_openAsync();

            Log("LOG: numer referencyjny sesji po jej otwarciu otrzymany z biblioteki, która pobrała go z KSeF: "+txt);
            Log("RAW ses_openAsync response: " + txt);
            Console.WriteLine("RAW ses_openAsync response: " + txt);

            var sesDoc = JsonDocument.Parse(txt);
            // Expects sessionref and sessionvalid properties; ksef_session_valid set by redeem is
            // overwritten here.
            ksef_session_reference = sesDoc.RootElement.GetProperty("sessionref").GetString();
            ksef_session_valid = sesDoc.RootElement.GetProperty("sessionvalid").GetString();

            string json = JsonSerializer.Serialize(new{ operation="session_open", status = "ok", sessionReference = ksef_session_reference, sessionValid = ksef_session_valid});

            Console.WriteLine("LOG: json do zwrotu jako return po otwarciu sesji: " + json);
            Log("LOG: json do zwrotu jako return: " + json);
            return json;
        }

        //wysyłka faktury zadanej jako string XML
        public static async Task<string> send_invAsync(string f_xml)
        {
            string txt = await ksef_Lib.send_invAsync(f_xml);

            Log("LOG: numer referencyjny faktury po jej otwarciu otrzymany z biblioteki, która pobrała go z KSeF: "+txt);

            var invDoc = JsonDocument.Parse(txt);
            // Expects an invoice_ref property; the value is kept for later invoice_status calls.
            ksef_invoice_reference = invDoc.RootElement.GetProperty("invoice_ref").GetString();

            return JsonSerializer.Serialize(new { operation="send_invoice", status = "ok", invoiceReference = ksef_invoice_reference});
        }

        // odczyt statusu sesji po wysłaniu faktury
        public static async Task<string> ses_check_statAsync()
        {
            var result = await ksef_Lib.ses_check_statAsync();
            Log("LOG: status sesji otrzymany z biblioteki: " + result);

            // Deserializacja pełnego DTO, żeby zwrócić dodatkowe pola
            var raw = JsonDocument.Parse(result).RootElement.TryGetProperty("raw", out var rawEl) ? rawEl.GetString() : "{}"; // odpowiedź KSeF
            // Case-insensitive matching lets camelCase keys in the raw text fill the DTO's
            // PascalCase properties, and the null-conditional chain below turns a missing Status
            // or DTO into null fields.
            var statusDto = System.Text.Json.JsonSerializer.Deserialize<KSeF_lib.InvoiceStatusResponseDto>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // status is always ok here; the outcome reported by KSeF is in statusCode and
            // statusDescription.
            string json = System.Text.Json.JsonSerializer.Serialize(new
            {operation = "check_status",status = "ok",statusCode = statusDto?.Status?.Code,statusDescription = statusDto?.Status?.Description,ksefNumber = statusDto?.KsefNumber,invoiceNumber=statusDto?.InvoiceNumber,invoicingDate=statusDto?.InvoicingDate,acquisitionDate=statusDto?.AcquisitionDate,permanentStorageDate=statusDto?.PermanentStorageDate,upoDownloadUrl=statusDto?.UpoDownloadUrl,upoDownloadUrlExpirationDate=statusDto?.UpoDownloadUrlExpirationDate});

            return json;
        }
        

        // statusu sesji - sprawdza czy dokument został odebrany i przetworzony w poprawny sposób
        public static async Task<string> get_sessionStatusAsync()
        {
            string txt = await ksef_Lib.get_sessionStatusAsync();

            Log("LOG: status sesji otrzymany z biblioteki, która pobrała go z KSeF: "+txt);

            var statusDoc = JsonDocument.Parse(txt);
            // Expects an invoicestatus string property in the library text.
            stat_code = statusDoc.RootElement.GetProperty("invoicestatus").GetString();
            
            return JsonSerializer.Serialize(new { operation="session_status",status = "ok", txt = stat_code});
        }

        //zwraca status faktury
        public static async Task<string> get_invoiceStatusAsync()
        {
            string txt = await ksef_Lib.get_invoiceStatusAsync();

            Log("LOG: KSeF number faktury otrzymany z biblioteki, która pobrała go z KSeF: "+txt);

            // Parsowanie odpowiedzi z KSeF_lib
            var statusDoc = JsonDocument.Parse(txt);

            // Odczyt wszystkich pól
            ksef_invoice_number = statusDoc.RootElement.GetProperty("invoicenumber").GetString();
            // Both invoicenumber and invoicestatus must be present; the KSeF number read here
            // replaces ksef_invoice_number.
            stat_code = statusDoc.RootElement.GetProperty("invoicestatus").GetString();

            return JsonSerializer.Serialize(new {operation = "invoice_status",status = "ok",statusCode = stat_code.ToString(),invoiceNumber = ksef_invoice_number});
        }


        //zwraca UPO faktury (w otrzymanej na start lokalizacji)
        public static async Task<string> get_invoiceUpoAsync(string ses_ref,string inv_ksef)
        {
            string txt = await ksef_Lib.get_invoiceUpoAsync(ses_ref,inv_ksef);

            Log("LOG: invoice UPO faktury otrzymany z biblioteki, która pobrała go z KSeF: "+txt);
            var invoiceUpoDoc = JsonDocument.Parse(txt);
            ksef_invoice_UPO = invoiceUpoDoc.RootElement.GetProperty("upodata").GetString();

            // BLOK bezpieczeństwa JSON — zapobiega problemom przy ścieżkach temp
            var options = new JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = true
            };
            // Replies with status ok and the UPO text under invoiceUPO.
            string json= JsonSerializer.Serialize(new { operation="invoice_upo",status = "ok", invoiceUPO = ksef_invoice_UPO },options);

            Log("LOG: json dla invoice_upo do zwrotu jako return: " + json);
            return json;
        }

        //Czyta UPO z KSeF i dekoduje z base64 do poprawnego xml
        public static async Task<string> get_UpoViaHttpAsync(string ses_ref, string inv_ksef)
        {
            string txt = await ksef_Lib.get_UpoViaHttpAsync(ses_ref,inv_ksef);

            Log("LOG: get UPO faktury otrzymany z biblioteki, która pobrała go z KSeF: "+txt);

            // The library text is stored and returned as is, without parsing, under invoiceUPO.
            ksef_invoice_UPO = txt;

            Log("LOG: UPO-1: "+ksef_invoice_UPO+" z funkcji ksef_Lib");

            var options = new JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = true
            };

            // Zwracamy dokładnie dane o pliku
            var respObj = new 
            {
                operation = "get_upo",
                status = "ok",
                invoiceUPO = ksef_invoice_UPO
            };

            // ToString on an anonymous type prints name = value pairs, which is the format the
            // second pattern in UkryjTokeny masks for names ending in Token.
            Log("LOG: UPO-2: " + respObj.ToString());

            // Serialized with the relaxed encoder and indentation, so XML inside invoiceUPO keeps
            // its angle brackets.
            string json = JsonSerializer.Serialize(respObj, options);

            Log("LOG: json dla get_upo do zwrotu jako return: " + json);
            return json;
        }

        //Funkcja pobiera XML dla 1 faktury (na początek)
        public static async Task<string> GetOneInvoiceXml(string date_from, string date_to, string zkr, string pg, string ksn)
        {
            Log("LOG: próbuję pobrać XML do "+ksn);
                    
            // The result exposes Empty and Json; when Empty is true the reply is built with count
            // 0 and Json is not read.
            var result = await ksef_Lib.GetOneInvoiceXml(date_from, date_to, zkr, pg, ksn);

            Log("LOG: result empty?: " + result.Empty.ToString());


            // Brak faktur
            if (result.Empty)
                return JsonSerializer.Serialize(new{operation = "get_invoice_xml",status = "empty",count = 0,data = new object[0]},
            new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true});
            Log($"LOG: result !empty");

            // invoicesElement points into docX, so serialization must finish before the using
            // declaration disposes the document at method exit. Serializing in the return
            // expression meets that.
            using var docX = JsonDocument.Parse(result.Json);

            var rootEl = docX.RootElement;

            // count is taken from the library's JSON, not from the array length, and both count
            // and invoices must exist or GetProperty throws.
            int count = rootEl.GetProperty("count").GetInt32();

            var invoicesElement =rootEl.GetProperty("invoices");
            Log($"LOG: ilość: {count}");

            // Budujemy obiekt tymczasowy — BEZ POWROTU DO String
            var returnInv = new
            {
                operation="get_invoice_xml",
                status="ok",
                count=count,
                invoices=invoicesElement
            };
            Log("LOG: return: "+returnInv.ToString());
            // A JsonElement is written as its original JSON, so the invoices array is nested as
            // JSON rather than as an escaped string.
            return JsonSerializer.Serialize(returnInv,new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true});
        }

       // Funkcja pobiera UPO faktury wybranej z listy, który otrzymuje z ksef_Lib
       public static async Task<string> getSessionStatusAsync(string ses_ref)
        {
            // The library text for the given session reference is passed through without parsing.
            string txt = await ksef_Lib.getSessionStatusAsync(ses_ref);

            Log("LOG: get UPO faktury otrzymany z biblioteki, która pobrała go z KSeF: "+txt);

            // The text is stored in ksef_invoice_UPO and returned under invoiceUPO with operation
            // session_invoices.
            ksef_invoice_UPO = txt;

            Log("LOG: Status-1: "+ksef_invoice_UPO+" z funkcji ksef_Lib");

            var options = new JsonSerializerOptions
            {
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = true
            };

            // Zwracamy dokładnie dane o pliku
            var respObj = new 
            {
                operation = "session_invoices",
                status = "ok",
                invoiceUPO = ksef_invoice_UPO
            };

            Log("LOG: UPO-2: " + respObj.ToString());

            string json = JsonSerializer.Serialize(respObj, options);

            Log("LOG: json dla get_upo do zwrotu jako return: " + json);
            return json;
        }


        //pobiera li faktur wystawionych (zwraca listę faktur)
        public static async Task<string> getInvoicesAsync(string date_from, string date_to, string zkr, string pg="15")
        {
            // pg defaults to "15" only for direct calls; ProcessRequest always passes the page
            // string from the request.
            var result = await ksef_Lib.getInvoicesAsync(date_from, date_to, zkr, pg);

            // RetryLater is checked before Empty, so a result with both set gives status retry.
            // Both short replies use a data key with an empty array, while the ok reply uses
            // invoices, so clients should check status first.
            if (result.RetryLater)
                return JsonSerializer.Serialize(new {operation = "get_invoices",status = "retry",count = 0,data = new object[0] },
                    new JsonSerializerOptions
                    {
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                        WriteIndented = true
                    });

            if (result.Empty)
                return JsonSerializer.Serialize(new{operation = "get_invoices",status = "empty",count = 0,data = new object[0]
                    },
                    new JsonSerializerOptions
                    {Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                        WriteIndented = true
                    });

            // The document is disposed only at method exit, after the return expression has
            // serialized invoicesElement.
            using var doc = JsonDocument.Parse(result.Json);

            var rootEl = doc.RootElement;

            // count comes from the library JSON; a missing count or invoices property throws.
            int count = rootEl.GetProperty("count").GetInt32();

            var invoicesElement = rootEl.GetProperty("invoices");

            // Budujemy obiekt tymczasowy — BEZ POWROTU DO string
            var returnInv = new
            {
                operation="get_invoices",
                status="ok",
                count=count,
                invoices=invoicesElement
            };

            // The relaxed encoder leaves non-ASCII and markup characters in the invoice data
            // unescaped.
            return JsonSerializer.Serialize(returnInv,
                new JsonSerializerOptions
                {Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    WriteIndented = true});
        }


        // ============================================
        // GET INVOICE LIST - LISTA NAGŁÓWKÓW FAKTUR
        // ============================================
        public static async Task<string> getHeadersAsync(string date_from, string date_to, string zkr, string pg = "15")
        {
            // Same flow as getInvoicesAsync: retry, then empty, then the parsed list under
            // invoices.
            var result = await ksef_Lib.getHeadersAsync(date_from, date_to, zkr, pg);

            if (result.RetryLater)
                return JsonSerializer.Serialize(new
                {
                    operation = "get_headers",
                    status = "retry",
                    count = 0,
                    data = new object[0]
                },
                new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true });

            // The empty reply is only reached when RetryLater is false.
            if (result.Empty)
                return JsonSerializer.Serialize(new
                {
                    operation = "get_headers",
                    status = "empty",
                    count = 0,
                    data = new object[0]
                },
                new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true });

            using var doc = JsonDocument.Parse(result.Json);

            var rootEl = doc.RootElement;

            int count = rootEl.GetProperty("count").GetInt32();

            var invoicesElement = rootEl.GetProperty("invoices");

            var returnInv = new
            {
                operation = "get_headers",
                status = "ok",
                count = count,
                invoices = invoicesElement
            };

            // invoicesElement is written as nested JSON while doc is still undisposed.
            return JsonSerializer.Serialize(returnInv,new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true });
        }

        //zamknięcie sesji interaktywnej
        public static async Task<string> ses_close()
        {
            // The library text is only logged. The reply is a fixed ok whatever the library
            // returned, unless the call throws.
            string txt = await ksef_Lib.ses_closeAsync();

            Log("LOG: json: "+txt);

            return JsonSerializer.Serialize(new { operation="session_close",status = "ok", txt = "session closed" });
        }

        // ================================== UTIL =======================================================

        // Zwraca dane w formacie JSON do serwera HTTP
        private static void WriteResponse(HttpListenerContext context, string json) 
        {
            var resp = context.Response;

            // KeepAlive and Connection: keep-alive are set on each reply here, replacing the
            // values ListenLoop set on the same response.
            resp.KeepAlive = true;
            resp.SendChunked = false;
            resp.ContentType = "application/json";

            // The "R" format gives the RFC 1123 form used in HTTP Date headers.
            resp.Headers["Date"] = DateTime.UtcNow.ToString("R");
            resp.Headers["Connection"] = "keep-alive";
            resp.Headers["Server"] = "KSEF_HTTP";

            // konwersja na bajty BEZ BOM UTF-8
            byte[] buffer = Encoding.UTF8.GetBytes(json);

            // Encoding.UTF8.GetBytes emits no byte order mark, so the body starts directly with
            // the JSON. Content-Length is the byte count, not the character count: "ą" counts as 2
            // bytes. It is set before writing because chunking is off.
            resp.ContentLength64 = buffer.Length;
            resp.OutputStream.Write(buffer, 0, buffer.Length);
            // Close sends the response and ends the context, so writing to this context again
            // afterwards throws.
            resp.Close();
        }


        private static void StopServer()
        {
            try
            {
                // Stop and Close run only for a listener that is still listening; a second
                // shutdown skips them.
                if (listener != null && listener.IsListening)
                {
                    Console.WriteLine("Server: Zatrzymywanie serwera...");
                    // Raised before stopping so Main's wait loop can end as soon as the listener
                    // is gone.
                    shuttingDown=true;
                    listener.Stop();
                    listener.Close();
                    Console.WriteLine("Server: Serwer został zamknięty.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Server: Błąd podczas zatrzymywania serwera: " + ex.Message);
            }
            finally
            {
                // Set again in finally so Main's wait loop ends even if Stop or Close throws or
                // the listener was not running.
                shuttingDown = true; // zakończ pętlę oczekiwania
            }

            Log("Server: Serwer zatrzymany.");
        }
        private static int GetFreePort()
        {
            // Binding to port 0 makes the operating system pick a free loopback port, which is
            // read back and released right away.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Writes lastResult only when it has a value; write errors are ignored.
        /// </summary>
        private static void SaveState()
        {
            // przykładowa funkcja – można zapisać np. ostatni wynik do pliku
            if (lastResult != null)
            {
                try
                {
                    File.WriteAllText(@"c:\temp_cv\lastResult.txt", lastResult.Value.ToString());
                    Console.WriteLine($"Stan zapisany: {lastResult.Value}");
                }
                catch { }
            }
        }

        //Logi programu

        // tokeny i hasła nie trafiają do pliku logu (JSON: "accessToken":"…", rekord: AccessToken = …)
        private static string UkryjTokeny(string txt) =>
            Regex.Replace(Regex.Replace(txt, @"(""(?:\w*[Tt]oken\w*|access|refresh|CertPFXPass)""\s*:\s*)""(?:[^""\\]|\\.)*""", "$1\"***\""),
                @"(\b\w*Token = )[^,}\s]+", "$1***");

        /// <summary>
        /// Writes each message to the console and appends it to a per-day file named by the local
        /// date, so a new file starts after midnight.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string folder = @"c:\obvavan\KSeF_HTTP\Logs";
                // CreateDirectory is called on every write and does nothing when the folder
                // already exists.
                Directory.CreateDirectory(folder);

                string file = Path.Combine(folder, $"server_log_{DateTime.Now:yyyy-MM-dd}.txt");

                // Each line is prefixed with the local time as HH:mm:ss and a separator.
                string fullLine = $"{DateTime.Now:HH:mm:ss} | {message}";

                // Wyświetlenie w konsoli
                Console.WriteLine(fullLine);

                // Zapis do pliku (append)
                try
                {
                    // Only the file copy goes through UkryjTokeny; the console line above is
                    // written unmasked. The first pattern replaces JSON string values whose key
                    // contains Token or token, or is access, refresh or CertPFXPass, so
                    // "accessToken":"abc" becomes "accessToken":"***". The second handles name =
                    // value text, so "sessionToken = abc," becomes "sessionToken = ***,".
                    // Non-string JSON values are left as they are.
                    File.AppendAllText(file, UkryjTokeny(fullLine) + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
            catch (Exception ex)
            {
                // The outer catch only reports to the console; file write errors are already
                // swallowed by the inner catch.
                Console.WriteLine("Błąd zapisu logu: " + ex.Message);
            }
        }



    }
}
