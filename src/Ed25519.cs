using System;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

/// <summary>RFC 8032 Ed25519 signature check, handed on to BouncyCastle.</summary>
internal static class Ed25519
{
    /// <summary>False, never an exception, for a key or signature that does not verify.</summary>
    internal static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        try
        {
            Ed25519Signer verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception) { return false; }
    }
}
