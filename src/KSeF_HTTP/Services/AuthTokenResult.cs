/*
 * Mutable holder for a reference number, a token and the time it is valid until; both strings
 * start empty instead of null.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Net.Http.Json;

namespace KSeF_HTTP
{
    public sealed class AuthTokenResult
    {
        public string ReferenceNumber { get; set; } = "";
        public string Token { get; set; } = "";
        public DateTime ValidUntil { get; set; }
    }
}
