/*
 * Sends GET and JSON POST requests that carry the current access token both as a Bearer header and
 * as an access_token query parameter. Every public call goes through SendAuthorizedAsync, which on
 * a first 401 drops the token, runs the refresh callback from LicenseAccessContext and sends the
 * request again. GetStringAsync and GetBytesAsync throw on a non-success status, while
 * GetStringWithStatusAsync returns the code and the body. PostJsonAsync hands the open response to
 * the caller, who has to dispose it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace WerWirdMillionaer.Licensing;

/// <summary>
/// HTTP helpers for gameplay/resource routes after license activation.
/// </summary>
public static class LicensedHttp
{
    public static void ApplyAuthorization(HttpRequestMessage request)
    {
        // Without a token the request goes out with no Authorization header.
        if (!string.IsNullOrWhiteSpace(LicenseAccessContext.AccessToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                LicenseAccessContext.AccessToken);
        }
    }

    public static async Task<string> GetStringAsync(HttpClient http, string url,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The response is disposed when the method returns, after its body has been read.
        using var response = await SendAuthorizedAsync(http, HttpMethod.Get, url, null, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<(int StatusCode, string Body)> GetStringWithStatusAsync(HttpClient http, string url,
        System.Threading.CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(http, HttpMethod.Get, url, null, cancellationToken)
            .ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        return ((int)response.StatusCode, body);
    }

    public static async Task<byte[]> GetBytesAsync(HttpClient http, string url,
        System.Threading.CancellationToken cancellationToken = default)
    {
        using var response = await SendAuthorizedAsync(http, HttpMethod.Get, url, null, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public static Task<HttpResponseMessage> PostJsonAsync(HttpClient http, string url, string json,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The content is passed as a factory because each attempt disposes its request message
        // together with its content, so every send builds fresh content from the same json string.
        return SendAuthorizedAsync(http, HttpMethod.Post, url,
            () => new StringContent(json, Encoding.UTF8, "application/json"), cancellationToken);
    }

    private static async Task<HttpResponseMessage> SendAuthorizedAsync(
        HttpClient http,
        HttpMethod method,
        string url,
        Func<HttpContent>? contentFactory,
        System.Threading.CancellationToken cancellationToken)
    {
        // Example: the first send returns 401, the token is invalidated, refresh succeeds, attempt
        // becomes 1 and the loop sends again; that second response is returned whatever its
        // status, so the loop sends at most twice.
        var attempt = 0;
        while (attempt < 2)
        {
            // The URL is rebuilt on every pass so that a refreshed token is the one appended.
            var requestUrl = WithAccessToken(url);
            using var request = new HttpRequestMessage(method, requestUrl);
            if (contentFactory != null)
                request.Content = contentFactory();

            ApplyAuthorization(request);
            // ResponseHeadersRead completes once the headers arrive; the body is read later from
            // the open response.
            var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (response.StatusCode != System.Net.HttpStatusCode.Unauthorized || attempt > 0)
                return response;

            // The 401 response is disposed here because it is not returned.
            response.Dispose();
            LicenseAccessContext.InvalidateToken();
            if (LicenseAccessContext.RefreshAccessTokenAsync is { } refresh)
            {
                var refreshed = await refresh().ConfigureAwait(false);
                if (refreshed)
                {
                    attempt++;
                    continue;
                }
            }

            // Refresh missing or failed: send the request once more with the current token state.
            using var finalRequest = new HttpRequestMessage(method, WithAccessToken(url));
            if (contentFactory != null)
                finalRequest.Content = contentFactory();
            ApplyAuthorization(finalRequest);
            // InvalidateToken has cleared the token above, so this send carries one only if the
            // refresh callback stored a new token before reporting failure.
            return await http.SendAsync(finalRequest, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }

        throw new InvalidOperationException("Authorized request failed.");
    }

    private static string WithAccessToken(string url)
    {
        var token = LicenseAccessContext.AccessToken;
        if (string.IsNullOrWhiteSpace(token))
            return url;

        // A URL that already contains access_token is returned unchanged, so no second parameter
        // is added.
        if (url.Contains("access_token=", StringComparison.OrdinalIgnoreCase))
            return url;

        var separator = url.Contains('?', StringComparison.Ordinal) ? '&' : '?';
        // Example: "/rules?lang=de" becomes "/rules?lang=de&access_token=" followed by the escaped
        // token, while "/rules" gets '?' instead.
        return url + separator + "access_token=" + Uri.EscapeDataString(token);
    }

    /// <summary>
    /// Declarative/binary URLs (e.g. Rules shell) cannot set Authorization headers.
    /// </summary>
    public static string AppendAccessToken(string url) => WithAccessToken(url);
}
