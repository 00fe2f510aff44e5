/*
 * Exception for a failed lifeline API call that keeps the HTTP status and the raw reply body.
 */
using System;
using System.Net;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>HTTP-Fehler der Lifeline-API; enthält den Antwort-Body.</summary>
public sealed class LifelineApiHttpException : Exception
{
    public HttpStatusCode StatusCode { get; }

    public string ResponseBody { get; }

    /// <summary>
    /// Without a message, status 404 yields "HTTP 404 (NotFound)"; a null body is stored as an
    /// empty string.
    /// </summary>
    public LifelineApiHttpException(HttpStatusCode statusCode, string responseBody, string? message = null, Exception? inner = null)
        : base(message ?? $"HTTP {(int)statusCode} ({statusCode})", inner)
    {
        StatusCode = statusCode;
        ResponseBody = responseBody ?? "";
    }
}
