/*
 * Keeps the current license access token in static state and attaches it to HTTP requests.
 * LicenseAccessContext stores the token and its expiry, reports validity with a one-minute margin
 * and leaves renewal to a refresh callback. LicensedHttp sends each request with the token both as
 * a Bearer header and as an access_token query parameter. On a first 401 it drops the token, calls
 * the refresh callback and retries once. GET helpers dispose the response, while PostJsonAsync
 * hands it to the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WerWirdMillionaer.Licensing
{
    /// <summary>
    /// Active license access token for client→server API calls.
    /// </summary>
    public static class LicenseAccessContext
    {
        public static string? AccessToken { get; private set; }
        /// <summary>
        /// MinValue means no known expiry, so HasValidToken is false.
        /// </summary>
        public static DateTimeOffset AccessTokenExpiresUtc { get; private set; } = DateTimeOffset.MinValue;

        /// <summary>
        /// A null state or a blank token leaves the current token and expiry unchanged; otherwise
        /// the token is stored trimmed together with its expiry.
        /// </summary>
        public static void Apply(LicenseState state)
        {
            if (state == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(state.AccessToken))
            {
                return;
            }

            AccessToken = state.AccessToken.Trim();
            AccessTokenExpiresUtc = state.AccessTokenExpiresUtc;
        }

        public static void Clear()
        {
            AccessToken = null;
            AccessTokenExpiresUtc = DateTimeOffset.MinValue;
        }

        public static void InvalidateToken() => Clear();

        /// <summary>
        /// Valid only while the expiry is more than a minute ahead, so a token that expires in 45
        /// seconds already counts as invalid.
        /// </summary>
        public static bool HasValidToken =>
            !string.IsNullOrWhiteSpace(AccessToken) &&
            AccessTokenExpiresUtc > DateTimeOffset.UtcNow.AddMinutes(1);

        /// <summary>
        /// Renewal callback used by EnsureValidTokenAsync and the 401 retry. Its result is read as
        /// success or failure, and without it no renewal happens.
        /// </summary>
        public static Func<Task<bool>>? RefreshAccessTokenAsync { get; set; }

        public static void TryApplyFromState(LicenseState? state)
        {
            if (state == null || string.IsNullOrWhiteSpace(state.AccessToken))
            {
                return;
            }

            Apply(state);
        }

        /// <summary>
        /// Returns true at once for a valid token and false when there is no callback; otherwise it
        /// returns the callback's result.
        /// </summary>
        public static async Task<bool> EnsureValidTokenAsync()
        {
            if (HasValidToken)
            {
                return true;
            }

            Func<Task<bool>>? refresh = RefreshAccessTokenAsync;
            if (refresh == null)
            {
                return false;
            }

            return await refresh().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// HTTP calls to the licensed API with the current access token.
    /// </summary>
    public static class LicensedHttp
    {
        public static void ApplyAuthorization(HttpRequestMessage request)
        {
            if (!string.IsNullOrWhiteSpace(LicenseAccessContext.AccessToken))
            {
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", LicenseAccessContext.AccessToken);
            }
        }

        /// <summary>
        /// Throws on a non-success status before reading the body.
        /// </summary>
        public static async Task<string> GetStringAsync(
            HttpClient http,
            string url,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await SendAuthorizedAsync(http, HttpMethod.Get, url, null, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Never throws for a status code and returns it with the body, such as 404 with the error
        /// text.
        /// </summary>
        public static async Task<(int StatusCode, string Body)> GetStringWithStatusAsync(
            HttpClient http,
            string url,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response =
                await SendAuthorizedAsync(http, HttpMethod.Get, url, null, cancellationToken).ConfigureAwait(false);
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            return ((int)response.StatusCode, body);
        }

        public static async Task<byte[]> GetBytesAsync(
            HttpClient http,
            string url,
            CancellationToken cancellationToken = default)
        {
            using HttpResponseMessage response = await SendAuthorizedAsync(http, HttpMethod.Get, url, null, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The response is returned undisposed, so the caller must dispose it. The content factory
        /// builds a fresh body for each attempt, because each request message is disposed after its
        /// try.
        /// </summary>
        public static Task<HttpResponseMessage> PostJsonAsync(
            HttpClient http,
            string url,
            string json,
            CancellationToken cancellationToken = default)
        {
            return SendAuthorizedAsync(
                http,
                HttpMethod.Post,
                url,
                () => new StringContent(json, Encoding.UTF8, "application/json"),
                cancellationToken);
        }

        private static async Task<HttpResponseMessage> SendAuthorizedAsync(
            HttpClient http,
            HttpMethod method,
            string url,
            Func<HttpContent>? contentFactory,
            CancellationToken cancellationToken)
        {
            // A 401 on the first attempt disposes that response, drops the token and asks for a
            // refresh. After a successful refresh, the second response is returned whatever its
            // status.
            int attempt = 0;
            while (attempt < 2)
            {
                string requestUrl = WithAccessToken(url);
                using var request = new HttpRequestMessage(method, requestUrl);
                if (contentFactory != null)
                {
                    request.Content = contentFactory();
                }

                ApplyAuthorization(request);

                HttpResponseMessage response = await http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken).ConfigureAwait(false);

                if (response.StatusCode != HttpStatusCode.Unauthorized || attempt > 0)
                {
                    return response;
                }

                response.Dispose();
                LicenseAccessContext.InvalidateToken();

                Func<Task<bool>>? refresh = LicenseAccessContext.RefreshAccessTokenAsync;
                bool refreshed = refresh != null && await refresh().ConfigureAwait(false);
                if (!refreshed)
                {
                    // No callback or a failed refresh leaves the loop for the one extra request
                    // below.
                    break;
                }

                attempt++;
            }

            // Carries whatever token remains after the invalidation, which is none unless the
            // callback set one.
            using var finalRequest = new HttpRequestMessage(method, WithAccessToken(url));
            if (contentFactory != null)
            {
                finalRequest.Content = contentFactory();
            }

            ApplyAuthorization(finalRequest);
            return await http.SendAsync(
                finalRequest,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Appends the escaped token as a query parameter: "/api/state" becomes
        /// "/api/state?access_token=…" and "/api/state?x=1" gets "&amp;access_token=…". With no
        /// token, or when the URL already has access_token=, the URL is returned unchanged.
        /// </summary>
        private static string WithAccessToken(string url)
        {
            string? token = LicenseAccessContext.AccessToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                return url;
            }

            // URL already carries a token.
            if (url.Contains("access_token=", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            char sep = url.Contains('?', StringComparison.Ordinal) ? '&' : '?';
            return $"{url}{sep}access_token={Uri.EscapeDataString(token)}";
        }

        /// <summary>
        /// Gives callers outside these helpers the same token-bearing URL form.
        /// </summary>
        public static string AppendAccessToken(string url) => WithAccessToken(url);
    }
}
