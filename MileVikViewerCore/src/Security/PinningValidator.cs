using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MileVik.Viewer.Core.Security;

public sealed class CertificateMismatchException : Exception
{
    /// <summary>Builds the exception for the hub, keyed as in <see cref="CertificatePinStore.Key"/>, whose certificate changed.</summary>
    public CertificateMismatchException(string hubKey)
        : base($"The Hub at {hubKey} presented a different certificate from the one this PC trusted before.")
        => HubKey = hubKey;

    public string HubKey { get; } = "";
}

/// <summary>
/// Trust-on-first-use pinning against the hub's self-signed certificate: ignore the
/// CA-trust judgement for that host, pin the SHA-256 fingerprint of the certificate's
/// public key on first connect, and reject any later certificate that does not match.
/// </summary>
public sealed class PinningValidator
{
    private readonly CertificatePinStore _store;
    private readonly string _key;

    public PinningValidator(CertificatePinStore store, string host, int port)
    {
        _store = store;
        _key = CertificatePinStore.Key(host, port);
    }

    /// <summary>True when the last handshake's certificate did not match the pinned fingerprint.</summary>
    public bool LastHandshakeMismatched { get; private set; }

    public static string Fingerprint(X509Certificate certificate)
    {
        using var cert = new X509Certificate2(certificate);
        var publicKeyInfo = cert.PublicKey.ExportSubjectPublicKeyInfo();
        var digest = SHA256.HashData(publicKeyInfo);
        return Convert.ToHexString(digest);
    }

    public bool Validate(X509Certificate? certificate, SslPolicyErrors sslPolicyErrors)
    {
        if (certificate is null) return false;

        var fingerprint = Fingerprint(certificate);
        var pinned = _store.PinFor(_key);
        if (pinned is null)
        {
            // First contact with this host: trust on first use and record the certificate.
            _store.Pin(_key, fingerprint);
            LastHandshakeMismatched = false;
            return true;
        }

        LastHandshakeMismatched = !string.Equals(pinned, fingerprint, StringComparison.OrdinalIgnoreCase);
        return !LastHandshakeMismatched;
    }

    public void ForgetPin() => _store.Forget(_key);
}
