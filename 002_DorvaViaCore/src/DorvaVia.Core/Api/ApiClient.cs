/*
 * Turns a user-typed server address into an absolute base URI, then builds one HttpClient on it
 * with a handler from Transport.DirectRoute and an infinite client-level timeout. Every endpoint
 * method builds a relative path, and often a query string, then passes the HTTP method, path,
 * optional body and cancellation token to the inherited SendAsync. Each method returns SendAsync's
 * task without awaiting it. The query builders share the same rules: a key appears only when its
 * value is set, text is trimmed and percent-escaped, times use round-trip "o"/"O" text, and the
 * '?' appears only when at least one pair exists. The Token setter changes a default header on the
 * shared client, so it affects every request sent after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using DorvaVia.Core.Compat;

namespace DorvaVia.Core.Api
{
    /// <summary>
    /// Each public call is a one-line wrapper, so the endpoint path and the DTO type named in
    /// SendAsync&lt;T&gt; are what bind the client to the server. Changing either one changes the
    /// contract for every caller of that method.
    /// </summary>
    public sealed class ApiClient : ApiClientBase, IDisposable
    {
        // accept a bare hostname as well as a full URI: the scheme and
        // the trailing slash are optional.  A typed scheme is taken
        // literally; a bare host gets https://, or http:// when
        // TransportFactory says the host does not require TLS.
        public ApiClient(string baseUrl) : this(Normalize(baseUrl)) { }

        /// <summary>
        /// The public constructor runs Normalize as the argument to this(...). A malformed or
        /// rejected address therefore throws before any handler or HttpClient exists, and nothing
        /// is left to dispose. An HttpClient built from a handler disposes that handler along with
        /// itself by default.
        /// </summary>
        private ApiClient(Uri address) : base(new HttpClient(Transport.DirectRoute.CreateHandler())
        {
            BaseAddress = address,
            // per-request deadlines come from RequestTimeout, not from
            // the HttpClient itself
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        })
        {
        }

        /// <summary>
        /// Disposes the shared Http client. Don't call any endpoint method after this.
        /// </summary>
        public void Dispose() => Http.Dispose();

        // Plain request/response calls get a hard deadline: without one, one
        // hung connection (a wake-from-sleep, a server that accepted but never
        // answered, a stalled DNS lookup) would freeze the UI forever.
        protected override TimeSpan? RequestTimeout => TimeSpan.FromSeconds(20);

        // bearer token sent with every request
        public string? Token
        {
            // Passing null removes the Authorization header instead of sending an empty bearer
            // value. There is no getter, so the token can't be read back from this class. A new
            // value replaces the previous header.
            set => Http.DefaultRequestHeaders.Authorization = value == null
                ? null : new AuthenticationHeaderValue("Bearer", value);
        }

        private static Uri Normalize(string baseUrl)
        {
            // A null baseUrl throws NullReferenceException here, before any URI parsing happens.
            var s = baseUrl.Trim();
            // a typed scheme is an explicit choice and is taken literally.
            bool typed = s.Contains("://", StringComparison.Ordinal);
            if (!typed)
                s = "https://" + s;          // scheme is optional
            if (!s.EndsWith('/'))
                s += "/";                    // so "api/..." joins correctly
            var uri = new Uri(s, UriKind.Absolute);
            // a BARE host that doesn't require TLS is reached over http://.
            bool httpFallback = !Transport.TransportFactory.RequiresTls(uri.IdnHost);
            if (httpFallback && !typed)
                return new Uri("http://" + s.Substring("https://".Length), UriKind.Absolute);
            // Only two cases pass here: https for any host, or an explicitly typed http for a host
            // where RequiresTls is false. Typed http to a host that requires TLS is rejected, and
            // so is any other scheme.
            if (uri.Scheme != Uri.UriSchemeHttps && !(httpFallback && uri.Scheme == Uri.UriSchemeHttp))
                throw new UriFormatException("The public API requires HTTPS.");
            // The URI is returned as parsed, so a typed https or allowed http address keeps its
            // path, port and the trailing slash added above.
            return uri;
        }

        // --- calls ---------------------------------------------------

        public Task<LoginResponse?> LoginAsync(string username, string password,
            CancellationToken ct = default, string? device = null)
            => SendAsync<LoginResponse>(HttpMethod.Post, "api/auth/login",
                new LoginRequest(username, password, device), ct);

        /// <summary>
        /// Calls with no response body use the non-generic SendAsync overload. The body is a
        /// request record built here from the two strings.
        /// </summary>
        public Task ChangePasswordAsync(string current, string next, CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, "api/auth/change-password",
                new ChangePasswordRequest(current, next), ct);

        public Task<List<GuestDto>?> GetGuestsAsync(CancellationToken ct = default)
            => SendAsync<List<GuestDto>>(HttpMethod.Get, "api/guests", null, ct);

        public Task<NextGuestIdDto?> GetNextGuestIdAsync(CancellationToken ct = default)
            => SendAsync<NextGuestIdDto>(HttpMethod.Get, "api/guests/next-id", null, ct);

        /// <summary>
        /// Create uses POST on the collection path, while update further down uses PUT on the item
        /// path with the numeric id.
        /// </summary>
        public Task<GuestDto?> CreateGuestAsync(CreateGuestRequest request, CancellationToken ct = default)
            => SendAsync<GuestDto>(HttpMethod.Post, "api/guests", request, ct);

        public Task<GuestDto?> UpdateGuestAsync(int id, UpdateGuestRequest request,
            CancellationToken ct = default)
            => SendAsync<GuestDto>(HttpMethod.Put, $"api/guests/{id}", request, ct);

        public Task ResetGuestPasswordAsync(int id, string newPassword, CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, $"api/guests/{id}/reset-password",
                new ResetPasswordRequest(newPassword), ct);

        public Task<GuestDto?> GrantMinutesAsync(int guestId, GrantMinutesRequest request,
            CancellationToken ct = default)
            => SendAsync<GuestDto>(HttpMethod.Post, $"api/guests/{guestId}/grant-minutes",
                request, ct);

        /// <summary>
        /// DELETE passes null as the body, the same way the GET calls do.
        /// </summary>
        public Task DeleteGuestAsync(int id, CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, $"api/guests/{id}", null, ct);

        public Task<ChatHistory?> GetGuestChatsAsync(int id, CancellationToken ct = default)
            => SendAsync<ChatHistory>(HttpMethod.Get, $"api/guests/{id}/chats", null, ct);

        // companies for the manage screen, optionally over a date range
        public Task<List<CompanyDto>?> GetCompaniesAsync(DateTime? fromUtc = null,
            DateTime? toUtc = null, CancellationToken ct = default)
            => SendAsync<List<CompanyDto>>(HttpMethod.Get,
                $"api/companies{RangeQuery(fromUtc, toUtc, null, null)}", null, ct);

        // one company's usage
        public Task<CompanyUsageDto?> GetCompanyUsageAsync(int id,
            CancellationToken ct = default)
            => SendAsync<CompanyUsageDto>(HttpMethod.Get,
                $"api/companies/{id}/usage", null, ct);

        // per-guest report; an optional range and the caller's UTC
        // offset (minutes east of UTC) ride along when given
        public Task<GuestReportDto?> GetGuestReportAsync(
            DateTimeOffset? from = null, DateTimeOffset? to = null,
            int? utcOffsetMinutes = null,
            CancellationToken ct = default)
        {
            // Keys are emitted in a fixed order (from, to, utcOffsetMinutes), and only for the
            // arguments that are set. With no arguments, the path stays bare "api/guest-report".
            var parts = new List<string>();
            // The "o" format gives round-trip ISO 8601 text with the offset. EscapeDataString
            // turns ':' into %3A and '+' into %2B, so a positive offset isn't read back as a
            // space.
            if (from is { } f) parts.Add("from=" + Uri.EscapeDataString(f.ToString("o")));
            if (to is { } t) parts.Add("to=" + Uri.EscapeDataString(t.ToString("o")));
            // The offset is sent as a plain integer in minutes. UTC+2 gives 120, and UTC-5 gives
            // -300.
            if (utcOffsetMinutes is { } o) parts.Add("utcOffsetMinutes=" + o);
            // The '?' is added only when at least one pair exists, so "api/guest-report?" is never
            // sent.
            return SendAsync<GuestReportDto>(HttpMethod.Get,
                "api/guest-report" + (parts.Count == 0 ? "" : "?" + string.Join("&", parts)),
                null, ct);
        }

        public Task<CompanyDto?> CreateCompanyAsync(SaveCompanyRequest request,
            CancellationToken ct = default)
            => SendAsync<CompanyDto>(HttpMethod.Post, "api/companies", request, ct);

        public Task<CompanyDto?> UpdateCompanyAsync(int id, SaveCompanyRequest request,
            CancellationToken ct = default)
            => SendAsync<CompanyDto>(HttpMethod.Put, $"api/companies/{id}", request, ct);

        public Task DeleteCompanyAsync(int id, CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, $"api/companies/{id}", null, ct);

        // per-company membership
        public Task<CompanyMembersDto?> GetCompanyMembersAsync(int id,
            CancellationToken ct = default)
            => SendAsync<CompanyMembersDto>(HttpMethod.Get,
                $"api/companies/{id}/members", null, ct);

        public Task<CompanyMembersDto?> SetCompanyMembersAsync(int id,
            CompanyMembersDto members, CancellationToken ct = default)
            => SendAsync<CompanyMembersDto>(HttpMethod.Put,
                $"api/companies/{id}/members", members, ct);

        // canned replies: quick answers for support users
        public Task<List<CannedReplyDto>?> GetCannedRepliesAsync(CancellationToken ct = default)
            => SendAsync<List<CannedReplyDto>>(HttpMethod.Get, "api/canned-replies", null, ct);

        // call outcome categories
        public Task<OutcomeCategoriesDto?> GetOutcomeCategoriesAsync(
            CancellationToken ct = default)
            => SendAsync<OutcomeCategoriesDto>(HttpMethod.Get, "api/outcome-categories", null, ct);

        public Task<OutcomeCategoriesDto?> SaveOutcomeCategoriesAsync(
            SaveOutcomeCategoriesRequest request, CancellationToken ct = default)
            => SendAsync<OutcomeCategoriesDto>(HttpMethod.Put, "api/outcome-categories", request, ct);

        public Task<CannedReplyDto?> CreateCannedReplyAsync(SaveCannedReplyRequest request,
            CancellationToken ct = default)
            => SendAsync<CannedReplyDto>(HttpMethod.Post, "api/canned-replies", request, ct);

        public Task<CannedReplyDto?> UpdateCannedReplyAsync(int id, SaveCannedReplyRequest request,
            CancellationToken ct = default)
            => SendAsync<CannedReplyDto>(HttpMethod.Put, $"api/canned-replies/{id}", request, ct);

        public Task DeleteCannedReplyAsync(int id, CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, $"api/canned-replies/{id}", null, ct);

        // session history; `text` is sent as the search term
        public Task<SessionListDto?> GetSessionsAsync(string? text = null,
            DateTime? fromUtc = null, DateTime? toUtc = null, int? limit = null,
            CancellationToken ct = default)
        {
            // This builds the same shape of query as the other builders, but uses the short key
            // "q" for the search text and an optional numeric limit.
            var parts = new List<string>();
            // Whitespace-only text is dropped entirely. Otherwise it is trimmed before escaping,
            // so "  abc " is sent as q=abc.
            if (!string.IsNullOrWhiteSpace(text))
                parts.Add("q=" + Uri.EscapeDataString(text.Trim()));
            // A DateTime formatted with "O" is not converted. A Utc-kind value ends in "Z", a
            // Local one carries its offset, and an Unspecified one has no zone suffix at all.
            if (fromUtc is { } f) parts.Add("from=" + Uri.EscapeDataString(f.ToString("O")));
            if (toUtc is { } t) parts.Add("to=" + Uri.EscapeDataString(t.ToString("O")));
            // A limit of zero or below is still sent when given, because only null is skipped.
            if (limit is { } l) parts.Add("limit=" + l);
            return SendAsync<SessionListDto>(HttpMethod.Get,
                "api/sessions" + (parts.Count == 0 ? "" : "?" + string.Join("&", parts)),
                null, ct);
        }

        // structured session search for the report screen
        public Task<SessionListDto?> GetFilteredSessionsAsync(ReportFilter filter,
            CancellationToken ct = default)
            => SendAsync<SessionListDto>(HttpMethod.Get,
                "api/sessions" + FilterQuery(filter), null, ct);

        /// <summary>
        /// Session ids are long, while guest and company ids in this class are int.
        /// </summary>
        public Task<SessionDetailDto?> GetSessionAsync(long id, CancellationToken ct = default)
            => SendAsync<SessionDetailDto>(HttpMethod.Get, $"api/sessions/{id}", null, ct);

        // colleague list for the transfer picker
        public Task<List<ColleagueDto>?> GetColleaguesAsync(CancellationToken ct = default)
            => SendAsync<List<ColleagueDto>>(HttpMethod.Get, "api/team/colleagues", null, ct);

        // favorite guests
        public Task<List<FavoriteGuestDto>?> GetFavoriteGuestsAsync(CancellationToken ct = default)
            => SendAsync<List<FavoriteGuestDto>>(HttpMethod.Get, "api/favorites/guests", null, ct);

        /// <summary>
        /// Adding takes the guest id string in a JSON body, while removal below puts the int
        /// guestUserId in the path. The two calls use different identifiers for the same favorite.
        /// </summary>
        public Task<FavoriteGuestDto?> AddFavoriteGuestAsync(string guestId,
            CancellationToken ct = default)
            => SendAsync<FavoriteGuestDto>(HttpMethod.Post, "api/favorites/guests",
                new AddFavoriteGuestRequest(guestId), ct);

        /// <summary>
        /// The int goes straight into the path, so the value must be the numeric guest user id, not
        /// the string used to add the favorite.
        /// </summary>
        public Task RemoveFavoriteGuestAsync(int guestUserId, CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, $"api/favorites/guests/{guestUserId}", null, ct);

        public Task<MyChatsDto?> GetMyChatsAsync(CancellationToken ct = default)
            => SendAsync<MyChatsDto>(HttpMethod.Get, "api/chats/mine", null, ct);

        // pending rating, optionally for a given support user
        public Task<PendingRatingResponse?> GetPendingRatingAsync(string? supportUsername = null,
            CancellationToken ct = default)
            => SendAsync<PendingRatingResponse>(HttpMethod.Get,
                "api/ratings/pending" + (string.IsNullOrWhiteSpace(supportUsername) ? ""
                    : "?supportUsername=" + Uri.EscapeDataString(supportUsername!)),
                null, ct);

        /// <summary>
        /// A null reason is still passed into the request record. Whether it appears in the JSON
        /// depends on how the body is serialized.
        /// </summary>
        public Task SubmitRatingAsync(long sessionId, decimal rating, string? reason = null,
            CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, "api/ratings",
                new SubmitRatingRequest(sessionId, rating, reason), ct);

        // pending call outcome, optionally for one guest
        public Task<PendingOutcomeResponse?> GetPendingOutcomeAsync(string? guestId = null,
            CancellationToken ct = default)
            => SendAsync<PendingOutcomeResponse>(HttpMethod.Get,
                "api/sessions/pending-outcome" + (string.IsNullOrWhiteSpace(guestId) ? ""
                    : "?guestId=" + Uri.EscapeDataString(guestId!)),
                null, ct);

        public Task SetSessionOutcomeAsync(long sessionId, SetOutcomeRequest request,
            CancellationToken ct = default)
            => SendAsync(HttpMethod.Put, $"api/sessions/{sessionId}/outcome", request, ct);

        /// <summary>
        /// This builder is shared by the offline-work list and report. Callers use named arguments
        /// to skip the middle parameters, and every unset value is left out of the query.
        /// </summary>
        private static string Query(DateTimeOffset? from, DateTimeOffset? to,
            int? supportUserId, int? guestUserId = null, string? text = null,
            int? utcOffsetMinutes = null)
        {
            var parts = new List<string>();
            // Times are formatted as "o" and escaped, following the same rule as the other
            // DateTimeOffset builders.
            if (from is { } f) parts.Add("from=" + Uri.EscapeDataString(f.ToString("o")));
            if (to is { } t) parts.Add("to=" + Uri.EscapeDataString(t.ToString("o")));
            if (supportUserId is { } s) parts.Add("supportUserId=" + s);
            if (guestUserId is { } g) parts.Add("guestUserId=" + g);
            // As in GetSessionsAsync, blank text is omitted and non-blank text is trimmed and sent
            // as q.
            if (!string.IsNullOrWhiteSpace(text))
                parts.Add("q=" + Uri.EscapeDataString(text.Trim()));
            if (utcOffsetMinutes is { } o) parts.Add("utcOffsetMinutes=" + o);
            // Example: only supportUserId 4 and text " x " set gives "?supportUserId=4&q=x". With
            // nothing set, the result is an empty string.
            return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
        }

        public Task<OfflineWorkListDto?> GetOfflineWorkAsync(
            DateTimeOffset? from = null, DateTimeOffset? to = null,
            int? supportUserId = null, int? guestUserId = null, string? text = null,
            CancellationToken ct = default)
            => SendAsync<OfflineWorkListDto>(HttpMethod.Get,
                "api/offline-work" + Query(from, to, supportUserId, guestUserId, text),
                null, ct);

        /// <summary>
        /// The report passes utcOffsetMinutes by name, so guestUserId and text stay null and never
        /// reach the query.
        /// </summary>
        public Task<OfflineWorkReport?> GetOfflineWorkReportAsync(DateTimeOffset? from = null,
            DateTimeOffset? to = null, int? supportUserId = null, int? utcOffsetMinutes = null,
            CancellationToken ct = default)
            => SendAsync<OfflineWorkReport>(HttpMethod.Get,
                "api/offline-work/report" + Query(from, to, supportUserId, utcOffsetMinutes: utcOffsetMinutes),
                null, ct);

        public Task<OfflineWorkItemDto?> CreateOfflineWorkAsync(CreateOfflineWorkRequest request,
            CancellationToken ct = default)
            => SendAsync<OfflineWorkItemDto>(HttpMethod.Post, "api/offline-work", request, ct);

        public Task<OfflineWorkItemDto?> UpdateOfflineWorkAsync(long id, UpdateOfflineWorkRequest request,
            CancellationToken ct = default)
            => SendAsync<OfflineWorkItemDto>(HttpMethod.Put, $"api/offline-work/{id}", request, ct);

        public Task DeleteOfflineWorkAsync(long id, CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, $"api/offline-work/{id}", null, ct);

        // --- referrals ------------------------------------------------
        private static string ReferralQuery(DateTimeOffset? from, DateTimeOffset? to,
            string? status, int? assignedToUserId, int? guestUserId, string? text,
            int? utcOffsetMinutes = null)
        {
            // This is the referral version of Query. It adds status and assignedToUserId and uses
            // the same skip-if-unset rule for each key.
            var parts = new List<string>();
            if (from is { } f) parts.Add("from=" + Uri.EscapeDataString(f.ToString("o")));
            if (to is { } t) parts.Add("to=" + Uri.EscapeDataString(t.ToString("o")));
            // Status is escaped but not trimmed, unlike the q text two lines below, so surrounding
            // spaces in a status reach the server encoded.
            if (!string.IsNullOrWhiteSpace(status)) parts.Add("status=" + Uri.EscapeDataString(status!));
            if (assignedToUserId is { } u) parts.Add("assignedToUserId=" + u);
            if (guestUserId is { } g) parts.Add("guestUserId=" + g);
            if (!string.IsNullOrWhiteSpace(text)) parts.Add("q=" + Uri.EscapeDataString(text.Trim()));
            if (utcOffsetMinutes is { } o) parts.Add("utcOffsetMinutes=" + o);
            return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
        }

        /// <summary>
        /// The list call never passes utcOffsetMinutes, so that key only appears in the report
        /// query.
        /// </summary>
        public Task<ReferralListDto?> GetReferralsAsync(DateTimeOffset? from = null,
            DateTimeOffset? to = null, string? status = null, int? assignedToUserId = null,
            int? guestUserId = null, string? text = null,
            CancellationToken ct = default)
            => SendAsync<ReferralListDto>(HttpMethod.Get,
                "api/referrals" + ReferralQuery(from, to, status, assignedToUserId, guestUserId, text),
                null, ct);

        /// <summary>
        /// The report fills status, guestUserId and text with null, so only the range, assignee and
        /// offset can appear in its query.
        /// </summary>
        public Task<ReferralReport?> GetReferralReportAsync(DateTimeOffset? from = null,
            DateTimeOffset? to = null, int? assignedToUserId = null,
            int? utcOffsetMinutes = null, CancellationToken ct = default)
            => SendAsync<ReferralReport>(HttpMethod.Get,
                "api/referrals/report" + ReferralQuery(from, to, null, assignedToUserId, null, null, utcOffsetMinutes),
                null, ct);

        public Task<List<ReferralAssigneeDto>?> GetReferralAssigneesAsync(CancellationToken ct = default)
            => SendAsync<List<ReferralAssigneeDto>>(HttpMethod.Get, "api/referrals/assignees",
                null, ct);

        public Task<ReferralDto?> CreateReferralAsync(CreateReferralRequest request,
            CancellationToken ct = default)
            => SendAsync<ReferralDto>(HttpMethod.Post, "api/referrals", request, ct);

        public Task<ReferralDto?> UpdateReferralAsync(long id, UpdateReferralRequest request,
            CancellationToken ct = default)
            => SendAsync<ReferralDto>(HttpMethod.Put, $"api/referrals/{id}", request, ct);

        /// <summary>
        /// Status changes use POST to a sub-path, separate from the PUT that updates the whole
        /// referral.
        /// </summary>
        public Task<ReferralDto?> SetReferralStatusAsync(long id, SetReferralStatusRequest request,
            CancellationToken ct = default)
            => SendAsync<ReferralDto>(HttpMethod.Post, $"api/referrals/{id}/status", request, ct);

        public Task DeleteReferralAsync(long id, CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, $"api/referrals/{id}", null, ct);

        // recording permission
        public Task<RecordingPermissionDto?> GetRecordingPermissionAsync(CancellationToken ct = default)
            => SendAsync<RecordingPermissionDto>(HttpMethod.Get, "api/recordings/permission", null, ct);

        // start recording for a guest
        public Task StartRecordingAsync(string guestId, CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, "api/recordings/start",
                new RecordingStartRequest(guestId), ct);

        // --- admin audit log -------------------------------------------
        public Task<AuditListDto?> GetAuditAsync(DateTimeOffset? from = null,
            DateTimeOffset? to = null, string? actor = null, string? action = null,
            string? text = null, int? limit = null, CancellationToken ct = default)
        {
            // Actor, action and text are each trimmed and dropped when blank. Example: actor " ann
            // " with nothing else set gives "api/admin/audit?actor=ann".
            var parts = new List<string>();
            if (from is { } f) parts.Add("from=" + Uri.EscapeDataString(f.ToString("o")));
            if (to is { } t) parts.Add("to=" + Uri.EscapeDataString(t.ToString("o")));
            if (!string.IsNullOrWhiteSpace(actor)) parts.Add("actor=" + Uri.EscapeDataString(actor!.Trim()));
            if (!string.IsNullOrWhiteSpace(action)) parts.Add("action=" + Uri.EscapeDataString(action!.Trim()));
            if (!string.IsNullOrWhiteSpace(text)) parts.Add("q=" + Uri.EscapeDataString(text!.Trim()));
            if (limit is { } l) parts.Add("limit=" + l);
            return SendAsync<AuditListDto>(HttpMethod.Get,
                "api/admin/audit" + (parts.Count == 0 ? "" : "?" + string.Join("&", parts)), null, ct);
        }

        // --- access grants ----------------------------------------------
        public Task<List<GrantRowDto>?> GetGuestGrantsAsync(int guestId,
            CancellationToken ct = default)
            => SendAsync<List<GrantRowDto>>(HttpMethod.Get,
                $"api/guests/{guestId}/grants", null, ct);

        // the current user's grants
        public Task<List<GrantRowDto>?> GetMyGrantsAsync(CancellationToken ct = default)
            => SendAsync<List<GrantRowDto>>(HttpMethod.Get, "api/grants/mine", null, ct);

        public Task<GrantsReportDto?> GetGrantsReportAsync(DateTimeOffset? from = null,
            DateTimeOffset? to = null, int? supportUserId = null,
            CancellationToken ct = default)
        {
            // This builds only the from, to and supportUserId keys, in that order, for the grants
            // report.
            var parts = new List<string>();
            if (from is { } f) parts.Add("from=" + Uri.EscapeDataString(f.ToString("o")));
            if (to is { } t) parts.Add("to=" + Uri.EscapeDataString(t.ToString("o")));
            if (supportUserId is { } u) parts.Add("supportUserId=" + u);
            return SendAsync<GrantsReportDto>(HttpMethod.Get,
                "api/admin/grants" + (parts.Count == 0 ? "" : "?" + string.Join("&", parts)), null, ct);
        }

        public Task<List<LiveSessionDto>?> GetLiveSessionsAsync(CancellationToken ct = default)
            => SendAsync<List<LiveSessionDto>>(HttpMethod.Get, "api/admin/live-sessions", null, ct);

        // system settings ------------------------------------------------
        public Task<SystemSettingsDto?> GetSystemSettingsAsync(CancellationToken ct = default)
            => SendAsync<SystemSettingsDto>(HttpMethod.Get, "api/admin/settings", null, ct);

        public Task<SystemSettingsDto?> UpdateSystemSettingsAsync(
            UpdateSystemSettingsRequest request, CancellationToken ct = default)
            => SendAsync<SystemSettingsDto>(HttpMethod.Put, "api/admin/settings", request, ct);

        // support users
        public Task<List<SupportUserDto>?> GetSupportUsersAsync(CancellationToken ct = default)
            => SendAsync<List<SupportUserDto>>(HttpMethod.Get, "api/admin/support-users", null, ct);

        public Task<SupportUserDto?> CreateSupportUserAsync(CreateSupportUserRequest request, CancellationToken ct = default)
            => SendAsync<SupportUserDto>(HttpMethod.Post, "api/admin/support-users", request, ct);

        public Task<SupportUserDto?> UpdateSupportUserAsync(int id, UpdateSupportUserRequest request, CancellationToken ct = default)
            => SendAsync<SupportUserDto>(HttpMethod.Put, $"api/admin/support-users/{id}", request, ct);

        public Task ResetSupportPasswordAsync(int id, string newPassword, CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, $"api/admin/support-users/{id}/reset-password",
                new ResetPasswordRequest(newPassword), ct);

        public Task DeleteSupportUserAsync(int id, CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, $"api/admin/support-users/{id}", null, ct);

        // company-admin accounts
        public Task<List<AdminAccountDto>?> GetAdminsAsync(CancellationToken ct = default)
            => SendAsync<List<AdminAccountDto>>(HttpMethod.Get, "api/superadmin/admins", null, ct);

        public Task<AdminAccountDto?> CreateAdminAsync(CreateAdminRequest request, CancellationToken ct = default)
            => SendAsync<AdminAccountDto>(HttpMethod.Post, "api/superadmin/admins", request, ct);

        public Task<AdminAccountDto?> UpdateAdminAsync(int id, UpdateAdminRequest request, CancellationToken ct = default)
            => SendAsync<AdminAccountDto>(HttpMethod.Put, $"api/superadmin/admins/{id}", request, ct);

        public Task ResetAdminPasswordAsync(int id, string newPassword, CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, $"api/superadmin/admins/{id}/reset-password",
                new ResetPasswordRequest(newPassword), ct);

        public Task DeleteAdminAsync(int id, CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, $"api/superadmin/admins/{id}", null, ct);

        // --- updates ------------------------------------------------
        public Task<UpdateCheckDto?> CheckForUpdateAsync(string version, CancellationToken ct = default)
            => SendAsync<UpdateCheckDto>(HttpMethod.Get,
                "api/updates/check?version=" + Uri.EscapeDataString(version), null, ct);

        public Task<List<ReleaseNoteDto>?> GetReleaseHistoryAsync(CancellationToken ct = default)
            => SendAsync<List<ReleaseNoteDto>>(HttpMethod.Get, "api/updates/history", null, ct);

        public Task AcknowledgeReleaseAsync(int releaseId, CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, $"api/updates/{releaseId}/ack", null, ct);

        public Task ReportUpdatedAsync(string fromVersion, string toVersion, CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, "api/updates/applied",
                new ClientUpdatedRequest(fromVersion, toVersion), ct);

        // --- client fault reports -----------------------------------
        public Task ReportErrorsAsync(ClientErrorBatch batch, CancellationToken ct = default)
            => SendAsync(HttpMethod.Post, "api/diagnostics/errors", batch, ct);

        /// <summary>
        /// Unlike the other builders, days and text are always present. A null text becomes "text="
        /// with an empty value, and days is sent even when zero.
        /// </summary>
        public Task<ClientErrorListDto?> GetClientErrorsAsync(int days, string? text = null,
            CancellationToken ct = default)
            => SendAsync<ClientErrorListDto>(HttpMethod.Get,
                $"api/superadmin/errors?days={days}&text={Uri.EscapeDataString(text ?? "")}", null, ct);

        public Task ClearClientErrorsAsync(CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, "api/superadmin/errors", null, ct);

        /// <summary>
        /// The ids are copied into a list here, so the sequence is enumerated once at call time.
        /// Later changes to the source collection don't affect the request.
        /// </summary>
        public Task<ClientErrorDeleteResult?> DeleteClientErrorsAsync(
            IEnumerable<string> ids, CancellationToken ct = default)
            => SendAsync<ClientErrorDeleteResult>(HttpMethod.Post, "api/superadmin/errors/delete",
                new ClientErrorDeleteRequest(ids.ToList()), ct);

        public Task<List<ReleaseDto>?> GetReleasesAsync(CancellationToken ct = default)
            => SendAsync<List<ReleaseDto>>(HttpMethod.Get, "api/superadmin/releases", null, ct);

        public Task<ReleaseDto?> CreateReleaseAsync(CreateReleaseRequest request, CancellationToken ct = default)
            => SendAsync<ReleaseDto>(HttpMethod.Post, "api/superadmin/releases", request, ct);

        // edit a release in place; publish makes it live
        public Task<ReleaseDto?> UpdateReleaseAsync(int id, UpdateReleaseRequest request,
            CancellationToken ct = default)
            => SendAsync<ReleaseDto>(HttpMethod.Put, $"api/superadmin/releases/{id}", request, ct);

        public Task<ReleaseDto?> PublishReleaseAsync(int id, CancellationToken ct = default)
            => SendAsync<ReleaseDto>(HttpMethod.Post, $"api/superadmin/releases/{id}/publish", null, ct);

        public Task DeleteReleaseAsync(int id, CancellationToken ct = default)
            => SendAsync(HttpMethod.Delete, $"api/superadmin/releases/{id}", null, ct);

        // --- guest access policy (per support user) -----------------
        public Task<GuestAccessDto?> GetGuestAccessAsync(int supportUserId, CancellationToken ct = default)
            => SendAsync<GuestAccessDto>(HttpMethod.Get, $"api/admin/support-users/{supportUserId}/guest-access", null, ct);

        // --- usage / turnover reports -------------------------------
        public Task<SupportUsageReport?> GetSupportUsageAsync(DateTime? fromUtc, DateTime? toUtc,
            CancellationToken ct = default)
        {
            // This is the range-only overload. A missing bound simply leaves out that key, so
            // passing both as null requests the bare report path.
            var parts = new List<string>();
            if (fromUtc is { } f) parts.Add("from=" + Uri.EscapeDataString(f.ToString("O")));
            if (toUtc is { } t) parts.Add("to=" + Uri.EscapeDataString(t.ToString("O")));
            var path = "api/admin/reports/support-usage" + (parts.Count > 0 ? "?" + string.Join("&", parts) : "");
            return SendAsync<SupportUsageReport>(HttpMethod.Get, path, null, ct);
        }

        /// <summary>
        /// utcOffsetMinutes is not nullable in this overload, so RangeQuery always receives a value
        /// and the offset key is always sent.
        /// </summary>
        public Task<SupportActivityReport?> GetSupportActivityAsync(DateTime? fromUtc, DateTime? toUtc,
            int? supportUserId, int utcOffsetMinutes, CancellationToken ct = default)
            => SendAsync<SupportActivityReport>(HttpMethod.Get,
                "api/admin/reports/support-activity" + RangeQuery(fromUtc, toUtc, supportUserId, utcOffsetMinutes), null, ct);

        /// <summary>
        /// Passing null for the offset keeps this query to from, to and supportUserId.
        /// </summary>
        public Task<SessionLogReport?> GetSessionLogAsync(DateTime? fromUtc, DateTime? toUtc,
            int? supportUserId, CancellationToken ct = default)
            => SendAsync<SessionLogReport>(HttpMethod.Get,
                "api/admin/reports/sessions" + RangeQuery(fromUtc, toUtc, supportUserId, null), null, ct);

        // client ratings report
        public Task<RatingReport?> GetRatingReportAsync(DateTime? fromUtc, DateTime? toUtc,
            int? supportUserId, CancellationToken ct = default)
            => SendAsync<RatingReport>(HttpMethod.Get,
                "api/admin/reports/ratings" + RangeQuery(fromUtc, toUtc, supportUserId, null), null, ct);

        // --- structured report filters (agent / remote / duration /
        // outcome / rating / has-chat), keys omitted when unset --------
        public Task<SupportUsageReport?> GetSupportUsageAsync(ReportFilter filter,
            CancellationToken ct = default)
            => SendAsync<SupportUsageReport>(HttpMethod.Get,
                "api/admin/reports/support-usage" + FilterQuery(filter), null, ct);

        // the caller's UTC offset decides which local day each instant lands in
        public Task<SupportActivityReport?> GetSupportActivityAsync(ReportFilter filter,
            int utcOffsetMinutes, CancellationToken ct = default)
            => SendAsync<SupportActivityReport>(HttpMethod.Get,
                "api/admin/reports/support-activity"
                + FilterQuery(filter, ("utcOffsetMinutes", utcOffsetMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture))), null, ct);

        /// <summary>
        /// A set limit becomes one extra pair. Otherwise an empty array goes to the params
        /// argument, and FilterQuery adds nothing.
        /// </summary>
        public Task<SessionLogReport?> GetSessionLogAsync(ReportFilter filter, int? limit = null,
            CancellationToken ct = default)
            => SendAsync<SessionLogReport>(HttpMethod.Get,
                "api/admin/reports/sessions" + FilterQuery(filter,
                    limit is { } l ? new[] { ("limit", l.ToString(System.Globalization.CultureInfo.InvariantCulture)) } : Array.Empty<(string, string)>()), null, ct);

        // --- customer and management reports ----------------------------
        public Task<CustomerReport?> GetCustomerReportAsync(ReportFilter filter,
            CancellationToken ct = default)
            => SendAsync<CustomerReport>(HttpMethod.Get,
                "api/admin/reports/customers" + FilterQuery(filter), null, ct);

        /// <summary>
        /// Like the filter-based activity call, this always adds utcOffsetMinutes as an
        /// invariant-culture integer after the filter keys.
        /// </summary>
        public Task<ManagementReport?> GetManagementReportAsync(ReportFilter filter,
            int utcOffsetMinutes, CancellationToken ct = default)
            => SendAsync<ManagementReport>(HttpMethod.Get,
                "api/admin/reports/management" + FilterQuery(filter,
                    ("utcOffsetMinutes", utcOffsetMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture))), null, ct);

        public Task<RatingReport?> GetRatingReportAsync(ReportFilter filter,
            CancellationToken ct = default)
            => SendAsync<RatingReport>(HttpMethod.Get,
                "api/admin/reports/ratings" + FilterQuery(filter), null, ct);

        /// <summary>
        /// The limit is handled the same way as in GetSessionLogAsync, so an unset limit leaves
        /// only the filter keys.
        /// </summary>
        public Task<OfflineWorkListDto?> GetOfflineLogAsync(ReportFilter filter, int? limit = null,
            CancellationToken ct = default)
            => SendAsync<OfflineWorkListDto>(HttpMethod.Get,
                "api/admin/reports/offline" + FilterQuery(filter,
                    limit is { } l ? new[] { ("limit", l.ToString(System.Globalization.CultureInfo.InvariantCulture)) }
                        : Array.Empty<(string, string)>()), null, ct);

        /// <summary>
        /// Example: SupportUserId 7, Text " abc ", Rated true, all else unset, and extra
        /// ("limit","50") gives "?supportUserId=7&amp;q=abc&amp;rated=true&amp;limit=50". Keys
        /// appear in the order written below, and extra pairs always come last.
        /// </summary>
        public static string FilterQuery(ReportFilter filter,
            params (string Key, string Value)[] extra)
        {
            // Numbers are formatted with the invariant culture, so the digits and any decimal
            // separator don't depend on the user's locale settings.
            var c = System.Globalization.CultureInfo.InvariantCulture;
            var q = new List<string>();
            // Values pass through Add, which trims and escapes them. The round-trip time text
            // therefore has its ':' and '+' percent-encoded like every other value.
            if (filter.FromUtc is { } f) Add("from", f.ToString("O"));
            if (filter.ToUtc is { } t) Add("to", t.ToString("O"));
            if (filter.SupportUserId is { } s) Add("supportUserId", s.ToString(c));
            if (filter.GuestUserId is { } g) Add("guestUserId", g.ToString(c));
            if (filter.CompanyId is { } cid) Add("companyId", cid.ToString(c));
            // String fields are passed to Add unconditionally, because Add itself drops null or
            // blank text.
            Add("q", filter.Text);
            Add("endReason", filter.EndReason);
            if (filter.MinMinutes is { } mi) Add("minMinutes", mi.ToString(c));
            if (filter.MaxMinutes is { } ma) Add("maxMinutes", ma.ToString(c));
            if (filter.MinRating is { } mr) Add("minRating", mr.ToString(c));
            if (filter.MaxRating is { } xr) Add("maxRating", xr.ToString(c));
            // Booleans are written as lowercase literals, because bool.ToString would produce
            // "True" and "False".
            if (filter.Rated is { } rat) Add("rated", rat ? "true" : "false");
            if (filter.HasChat is { } hc) Add("hasChat", hc ? "true" : "false");
            if (filter.Running is { } rn) Add("running", rn ? "true" : "false");
            Add("outcome", filter.Outcome);
            Add("outcomeGroup", filter.OutcomeGroup);
            Add("outcomeSub", filter.OutcomeSub);
            // Extra pairs go through the same Add, so an extra pair with a blank value is dropped.
            // A key that duplicates a filter key is emitted a second time and does not replace the
            // first.
            foreach (var (key, value) in extra) Add(key, value);
            return q.Count == 0 ? "" : "?" + string.Join("&", q);

            // This local function appends to q, which is declared above the return. Declaring it
            // after the return is legal C#.
            void Add(string name, string? value)
            {
                // Only null, empty or whitespace values are skipped. Anything else is trimmed,
                // then escaped, so "a b" becomes "a%20b".
                if (!string.IsNullOrWhiteSpace(value))
                    q.Add(name + "=" + Uri.EscapeDataString(value!.Trim()));
            }
        }

        // one builder for the ?from&to[&supportUserId][&utcOffsetMinutes]
        // reports
        private static string RangeQuery(DateTime? fromUtc, DateTime? toUtc,
            int? supportUserId, int? utcOffsetMinutes)
        {
            // This is used by the DateTime-based report overloads and by GetCompaniesAsync, which
            // passes null for both the support user and the offset.
            var parts = new List<string>();
            if (fromUtc is { } f) parts.Add("from=" + Uri.EscapeDataString(f.ToString("O")));
            if (toUtc is { } t) parts.Add("to=" + Uri.EscapeDataString(t.ToString("O")));
            if (supportUserId is { } u) parts.Add("supportUserId=" + u);
            if (utcOffsetMinutes is { } o) parts.Add("utcOffsetMinutes=" + o);
            // Keys are only ever added in the order from, to, supportUserId, utcOffsetMinutes. An
            // empty list gives an empty string, so no stray '?' is appended.
            return parts.Count > 0 ? "?" + string.Join("&", parts) : "";
        }

        // set a support user's guest access policy
        public Task<GuestAccessDto?> SetGuestAccessAsync(int supportUserId, GuestAccessDto access, CancellationToken ct = default)
            => SendAsync<GuestAccessDto>(HttpMethod.Put, $"api/admin/support-users/{supportUserId}/guest-access", access, ct);
    }
}
