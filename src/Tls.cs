using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SynergyClone;

// Transport security between the two devices.
//
// Neither side has a CA the other can verify, so each side has its own self-signed server cert and
// the client reads its sha256. Identity rides on top: once the TLS stream is up, client and server
// exchange HMAC proofs over nonces, keyed by the shared pairing secret and bound to a cert hash.
internal static class Tls
{
    public const string SniName = "synergyclone";
    private const string AuthLabelClient = "SynergyClone-auth-client-v1";
    private const string AuthLabelServer = "SynergyClone-auth-server-v1";

    public static X509Certificate2 NewServerCert()
    {
        using RSA rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=SynergyClone", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        // Exported to PFX and reloaded so the private key is held in a form SslStream can present
        // as a server credential.
        var pfx = cert.Export(X509ContentType.Pfx);
        return new X509Certificate2(pfx, (string)null, X509KeyStorageFlags.Exportable);
    }

    public static SslStream AuthenticateServer(Stream inner, X509Certificate2 cert)
    {
        // Disposing the returned stream also closes inner.
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false);
        // ClientCertificateRequired=false, no revocation (offline).
        ssl.AuthenticateAsServer(cert, clientCertificateRequired: false, checkCertificateRevocation: false);
        return ssl;
    }

    /// <summary>
    /// Connect, require TLS, and hand back the peer's cert sha256 (read INSIDE the validity
    /// callback - .NET's cert objects are disposable and the validator is the right place to look).
    /// No cert presented → an empty hash is returned.
    /// </summary>
    public static SslStream AuthenticateClient(Stream inner, out byte[] serverCertHash)
    {
        // The callback runs inside AuthenticateAsClient, so hash is filled before it is copied
        // out; it stays empty when no cert came.
        var hash = Array.Empty<byte>();
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false,
            (_, cert, _, _) =>
            {
                if (cert != null)
                    hash = SHA256.HashData(cert.GetRawCertData());
                return true;  // we authenticate by cert hash + paired HMAC, not the PKI
            });
        ssl.AuthenticateAsClient(SniName);   // no hostname validation - our "pin" is the cert hash
        serverCertHash = hash;
        return ssl;
    }

    public static byte[] CertHash(X509Certificate2 cert) => SHA256.HashData(cert.GetRawCertData());

    public static byte[] ClientProof(string key, byte[] certHash, byte[] nonce) => Proof(AuthLabelClient, key, certHash, nonce);
    public static byte[] ServerProof(string key, byte[] certHash, byte[] nonce) => Proof(AuthLabelServer, key, certHash, nonce);
    /// <summary>
    /// Message is label bytes, then certHash, then nonce: 27 + 32 + 16 = 75 bytes for a SHA-256
    /// hash and a 16-byte nonce. Sizing by label.Length holds because the labels are ASCII.
    /// Separate labels keep a client proof from matching a server proof.
    /// </summary>
    private static byte[] Proof(string label, string key, byte[] certHash, byte[] nonce)
    {
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(key ?? ""));
        var buf = new byte[label.Length + certHash.Length + nonce.Length];
        Encoding.ASCII.GetBytes(label).CopyTo(buf, 0);
        certHash.CopyTo(buf, label.Length);
        nonce.CopyTo(buf, label.Length + certHash.Length);
        return h.ComputeHash(buf);
    }

    /// <summary>
    /// Time does not depend on where the bytes differ; arrays of different length give false.
    /// </summary>
    public static bool Verify(byte[] expected, byte[] actual) => CryptographicOperations.FixedTimeEquals(expected, actual);
    public static byte[] Nonce() { var n = new byte[16]; RandomNumberGenerator.Fill(n); return n; }
}
