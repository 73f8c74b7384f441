using System;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace SmartThrottleControllerSetup.Stub;

/// <summary>
/// Stub verify CHỮ KÝ Ed25519 của setup.zip (BouncyCastle) bằng public key gắn cứng.
/// </summary>
public static class StubTokenVerifier
{
    /// <summary>
    /// Verify chữ ký Ed25519 của `sha256(setup.zip)` — thông điệp verify là chuỗi
    /// lowercase hex SHA-256. Public key Ed25519 được GẮN CỨNG vào assembly
    /// (<see cref="StubConfig.ReleasePublicKeyBase64"/>) — KHÔNG lấy từ API manifest.
    /// </summary>
    public static bool VerifyPackageSignature(string sha256Hex, string signatureBase64)
    {
        var publicKeyBytes = Convert.FromBase64String(StubConfig.ReleasePublicKeyBase64);
        // Ed25519 public keys are exactly 32 bytes; a wrong length is a configuration error and
        // throws instead of returning false.
        if (publicKeyBytes.Length != 32)
        {
            throw new InvalidOperationException(
                "Public key cấu hình không đúng độ dài Ed25519 (32 bytes) — kiểm tra StubConfig.ReleasePublicKeyBase64.");
        }

        var publicKey = new Ed25519PublicKeyParameters(publicKeyBytes, 0);
        // Trim plus lowercase make the message canonical, so hex that differs only in case or
        // surrounding spaces verifies the same; the signer must sign this exact form.
        var message = Encoding.UTF8.GetBytes(sha256Hex.Trim().ToLowerInvariant()); // ASCII-only: lowercase hex SHA-256
        // Badly formed base64 throws FormatException, which surfaces as an "unknown error", not as
        // an invalid signature.
        var signature = Convert.FromBase64String(signatureBase64);

        var verifier = new Ed25519Signer();
        verifier.Init(false, publicKey);
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }
}
