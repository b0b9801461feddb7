namespace KSeF_HTTP
{
    public static class KsefUrl
    {
        public static readonly string TEST = Environment.GetEnvironmentVariable("KSEF_TEST_URL") ?? "https://api-test.ksef.mf.gov.pl/v2"; // KSEF_TEST_URL: adres testowy (np. serwer zastępczy z stubs/)
        public const string DEMO = "https://api-demo.ksef.mf.gov.pl/v2";
        public const string PROD = "https://api.ksef.mf.gov.pl/v2";
    }
}
