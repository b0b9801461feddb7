namespace KSeF_HTTP
{
    public static class KsefUrl
    {
        public const string TEST = "https://api-test.ksef.mf.gov.pl/v2";
        public const string DEMO = "https://api-demo.ksef.mf.gov.pl/v2";
        public const string PROD = "https://api.ksef.mf.gov.pl/v2";
    }
}
