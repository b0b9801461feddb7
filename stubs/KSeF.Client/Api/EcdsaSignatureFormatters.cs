// Stand-in for the MF's KSeF.Client SDK: the ECDSA formatter and deformatter that
// KSeF_HTTP's EcdsaSha256SignatureDescription hands to SignedXml (signature as IEEE P1363, r||s).
using System.Security.Cryptography;

namespace KSeF.Client.Extensions;

public class ECDsaSignatureFormatter(ECDsa key) : AsymmetricSignatureFormatter
{
    private ECDsa key = key;

    public override void SetKey(AsymmetricAlgorithm key) => this.key = (ECDsa)key;

    public override void SetHashAlgorithm(string strName) { } // the hash comes computed

    public override byte[] CreateSignature(byte[] rgbHash) => key.SignHash(rgbHash);
}

public class ECDsaSignatureDeformatter(ECDsa key) : AsymmetricSignatureDeformatter
{
    private ECDsa key = key;

    public override void SetKey(AsymmetricAlgorithm key) => this.key = (ECDsa)key;

    public override void SetHashAlgorithm(string strName) { }

    public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature) => key.VerifyHash(rgbHash, rgbSignature);
}
