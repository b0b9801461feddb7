// Stand-in for the MF's KSeF.Client SDK: the cryptography (AES-256 of invoices) and the XML signature
// of the AuthTokenRequest, with only the members that KSeF_HTTP calls.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using KSeF.Client.Core.Models.Certificates;

namespace KSeF.Client.Api.Services;

public class CryptographyService(Func<CancellationToken, Task<ICollection<PemCertificateInfo>>> fetchCertificates)
{
    private ICollection<PemCertificateInfo> certificates = [];

    // fetches and keeps KSeF's public key certificates
    public async Task WarmupAsync(CancellationToken ct = default) => certificates = await fetchCertificates(ct);

    // AES-256-CBC, PKCS#7
    public byte[] EncryptBytesWithAES256(byte[] content, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptCbc(content, iv, PaddingMode.PKCS7);
    }
}

public class SignatureService
{
    // Enveloped XML signature (RSA or ECDSA, SHA-256) of the whole document, carrying the signer's certificate.
    public string Sign(string xml, X509Certificate2 certificate)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        var signedXml = new SignedXml(doc);
        if (certificate.GetRSAPrivateKey() is RSA rsa)
        {
            signedXml.SigningKey = rsa;
            signedXml.SignedInfo!.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        }
        else
        {
            signedXml.SigningKey = certificate.GetECDsaPrivateKey() ?? throw new CryptographicException("Certyfikat bez klucza prywatnego RSA/ECDSA");
            signedXml.SignedInfo!.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256";
        }
        var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(reference);
        signedXml.KeyInfo = new KeyInfo();
        signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
        signedXml.ComputeSignature();
        doc.DocumentElement!.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
        return doc.OuterXml;
    }
}
