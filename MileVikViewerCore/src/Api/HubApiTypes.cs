using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MileVik.Viewer.Core.Api;

/// <summary>Response shape for POST <c>api/auth/login</c>. Either a session token is returned, or a 2FA challenge is pending.</summary>
public sealed record LoginResponse(string? Token, bool RequiresTwoFactor, string? PendingToken);

/// <summary>Request body for POST <c>api/auth/2fa/verify</c>.</summary>
public sealed record TwoFactorVerifyRequest(string PendingToken, string Code);

/// <summary>Request body for POST <c>api/auth/2fa/email-code</c>.</summary>
public sealed record TwoFactorEmailCodeRequest(string PendingToken);

/// <summary>The operator's persisted multi-camera workstation layout (<c>GET api/layout</c>).</summary>
public sealed record HubLayout(string Layout, int[] SlotCameraIds);

/// <summary>An API call failed with a non-success HTTP status. Carries the status so callers can distinguish auth failures (401/403) from transport errors without parsing message text.</summary>
public sealed class HubApiException : Exception
{
    /// <summary>The HTTP status code the server returned.</summary>
    public int StatusCode { get; }

    /// <summary><c>true</c> when the server rejected the operator's session (401) — the viewer must prompt re-login.</summary>
    public bool IsUnauthorized => StatusCode == 401;

    /// <summary><c>true</c> when the operator is authenticated but lacks the capability for the request (403).</summary>
    public bool IsForbidden => StatusCode == 403;

    /// <summary>Builds an exception from an HTTP status code and a human-readable message.</summary>
    public HubApiException(int statusCode, string message) : base(message) => StatusCode = statusCode;
}

/// <summary>The outcome of a clip export download (<c>GET api/clips/{id}/export</c>), streamed to a file on this PC.</summary>
/// <param name="FilePath">Path on this PC where the download was saved.</param>
/// <param name="Sha256Hex">Hex SHA-256 of the file contents, as the Hub reported it.</param>
/// <param name="AuditId">The id of the audit record the server kept for this export.</param>
public sealed record ExportResult(string FilePath, string Sha256Hex, string AuditId);
