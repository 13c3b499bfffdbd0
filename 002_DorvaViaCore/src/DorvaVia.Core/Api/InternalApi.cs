/*
 * Wraps the internal services endpoints as typed async calls, and every method issues a POST
 * through the base class's SendAsync with a request record built from its arguments.
 * Session-scoped calls put the numeric session id into the route. The clock and end calls carry
 * paused seconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace DorvaVia.Core.Api;

/// <summary>Typed client for the internal services API.</summary>
public sealed class InternalApiClient : ApiClientBase
{
    public const string KeyHeader = "X-Internal-Key";
    public InternalApiClient(HttpClient http) : base(http) { }

    /// <summary>
    /// Returns the server's UserDto for the token; the optional device travels in the request body
    /// next to the token.
    /// </summary>
    public Task<UserDto> ValidateTokenAsync(string token, CancellationToken ct = default, string? device = null)
        => SendAsync<UserDto>(HttpMethod.Post, "api/internal/validate-token",
            new ValidateTokenRequest(token, device), ct);

    public Task<ValidateAccountsResponse> ValidateAccountsAsync(ValidateAccountsRequest request,
        CancellationToken ct = default)
        => SendAsync<ValidateAccountsResponse>(HttpMethod.Post, "api/internal/validate-accounts", request, ct);

    public Task AuditAsync(AuditRequest request, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "api/internal/audit", request, ct);

    public Task SyncPresenceAsync(PresenceSyncRequest request, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "api/internal/presence", request, ct);

    /// <summary>
    /// Takes the guest by username, whereas StartSessionAsync takes numeric user ids.
    /// </summary>
    public Task<AuthorizeSessionResponse> AuthorizeSessionAsync(int supportUserId, string guestUsername, CancellationToken ct = default)
        => SendAsync<AuthorizeSessionResponse>(HttpMethod.Post, "api/internal/sessions/authorize",
            new AuthorizeSessionRequest(supportUserId, guestUsername), ct);

    /// <summary>
    /// The cancellation token comes before the optional device parameters, so a caller passing
    /// devices positionally must also pass a token, or use named arguments.
    /// </summary>
    public Task<StartSessionResponse> StartSessionAsync(int supportUserId, int guestUserId, CancellationToken ct = default,
        string? hostDevice = null, string? viewerDevice = null)
        => SendAsync<StartSessionResponse>(HttpMethod.Post, "api/internal/sessions/start",
            new StartSessionRequest(supportUserId, guestUserId, hostDevice, viewerDevice), ct);

    /// <summary>
    /// pausedSeconds comes before the token, so a positional token must follow it; when omitted, 0
    /// paused seconds is sent.
    /// </summary>
    public Task EndSessionAsync(long sessionId, string? reason, int pausedSeconds = 0, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"api/internal/sessions/{sessionId}/end", new EndSessionRequest(reason, pausedSeconds), ct);

    /// <summary>
    /// Both overloads post to the same clock route; a call without observedUtc binds here and
    /// leaves it out of the request, while the revision is passed through unchanged.
    /// </summary>
    public Task SyncSessionClockAsync(long sessionId, int pausedSeconds, bool paused, long revision, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"api/internal/sessions/{sessionId}/clock",
            new SessionClockRequest(pausedSeconds, paused, revision), ct);

    public Task SyncSessionClockAsync(long sessionId, int pausedSeconds, bool paused, long revision,
        DateTime observedUtc, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"api/internal/sessions/{sessionId}/clock",
            new SessionClockRequest(pausedSeconds, paused, revision, observedUtc), ct);

    public Task<ResumeSessionResponse> AuthorizeResumeAsync(long sessionId, int supportUserId, int guestUserId,
        CancellationToken ct = default)
        => SendAsync<ResumeSessionResponse>(HttpMethod.Post, $"api/internal/sessions/{sessionId}/resume",
            new ResumeSessionRequest(supportUserId, guestUserId), ct);

    public Task SaveChatAsync(long sessionId, int senderUserId, string text, DateTime sentUtc,
        CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"api/internal/sessions/{sessionId}/chat",
            new SaveChatRequest(senderUserId, text, sentUtc), ct);

    /// <summary>
    /// Sends a null body, so the route alone identifies the request.
    /// </summary>
    public Task CloseOrphanSessionsAsync(CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "api/internal/sessions/close-orphans", null, ct);
}
