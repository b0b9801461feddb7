using System.Security.Cryptography;
using KSeF.Client.Extensions;

namespace KSeF_HTTP;

/// <summary>
/// Opis algorytmu podpisu ECDSA z SHA256.
/// </summary>
public class EcdsaSha256SignatureDescription : SignatureDescription
{
    /// <summary>
    /// Inicjalizuje nową instancję klasy <see cref="EcdsaSha256SignatureDescription" />.
    /// </summary>
    public EcdsaSha256SignatureDescription()
    {
        KeyAlgorithm = typeof(ECDsa).FullName;
        DigestAlgorithm = "SHA256";
        FormatterAlgorithm = typeof(ECDsaSignatureFormatter).FullName;
        DeformatterAlgorithm = typeof(ECDsaSignatureDeformatter).FullName;
    }

    /// <summary>
    /// Tworzy formater podpisu.
    /// </summary>
    /// <param name="key">Klucz asymetryczny.</param>
    /// <returns>Formater podpisu.</returns>
    public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
    {
        var sig = new ECDsaSignatureFormatter((key as ECDsa) ?? throw new ArgumentException("Key must be of type ECDsa", nameof(key)));
        sig.SetHashAlgorithm(DigestAlgorithm);
        return sig;
    }

    /// <summary>
    /// Tworzy deformater podpisu.
    /// </summary>
    /// <param name="key">Klucz asymetryczny.</param>
    /// <returns>Deformater podpisu.</returns>
    public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
    {
        var sig = new ECDsaSignatureDeformatter((key as ECDsa) ?? throw new ArgumentException("Key must be of type ECDsa", nameof(key)));
        sig.SetHashAlgorithm(DigestAlgorithm);
        return sig;
    }
}
