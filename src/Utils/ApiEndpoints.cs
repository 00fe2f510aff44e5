/*
 * Resolves the game server's API base URL and the site origin used for media files. Outside the
 * development channel, the API base comes from the runtime value set by ApplyFromServer, then
 * ServerOriginStore, then App.config, then the built-in default. In the development channel,
 * BaseUrl always resolves to the development URL. ApplyFromServer and ApplyDevelopmentBackend set
 * the runtime fields and persist them, so later BaseUrl, SiteBaseUrl and Combine calls see the new
 * origin. API base values pass through NormalizeBaseUrl, so they end in "/api" with no trailing
 * slash.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;

namespace WerWirdMillionaer.Utils
{
    /// <summary>
    /// Zentrale API-Basis fuer Host und Spieler.
    ///
    /// Reihenfolge:
    ///   1. Laufzeit-Origin (<see cref="ApplyFromServer"/>)
    ///   2. Gespeicherter Origin (ServerOriginStore)
    ///   3. App.config ApiBaseUrl
    ///   4. Hardcodierter Default (letzter Notanker)
    ///
    /// Mit Update-Kanal <c>development</c> liest die App ausschliesslich
    /// <see cref="DevelopmentBaseUrl"/>.
    /// </summary>
    public static class ApiEndpoints
    {
        private const string DefaultBaseUrl = "https://quiz-server.example/wwm/api";

        /// <summary>
        /// Basis-URL der Entwicklungsumgebung inkl. /wwm/api.
        /// </summary>
        public const string DevelopmentBaseUrl = "https://dev.quiz-server.example/wwm/api";

        /// <summary>
        /// Site-Origin der Entwicklungsumgebung ohne /wwm/api.
        /// </summary>
        public const string DevelopmentSiteBaseUrl = "https://dev.quiz-server.example";

        /// <summary>
        /// Both fields stay null until ApplyFromServer or ApplyDevelopmentBackend runs, so
        /// resolution falls through to the stored origin.
        /// </summary>
        private static string _runtimeApiBaseUrl;
        private static string _runtimeSiteBaseUrl;

        /// <summary>
        /// Detection is by substring: any URL containing "://dev." counts, as does the fixed
        /// development host.
        /// </summary>
        public static bool IsDevelopmentEndpoint(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;
            return url.Contains("dev.quiz-server.example",
                       StringComparison.OrdinalIgnoreCase)
                || url.Contains("://dev.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Normalisierte Default-URL.</summary>
        public static string FactoryApiBaseUrl => NormalizeBaseUrl(DefaultBaseUrl);

        /// <summary>
        /// Aufgeloester API-Basispfad fuer den aktuellen Update-Kanal.
        /// Standard (production): Laufzeit-/gespeicherter Origin, App.config oder DefaultBaseUrl.
        /// development: DevelopmentBaseUrl.
        /// </summary>
        public static string BaseUrl => NormalizeBaseUrl(ResolveBaseUrl());

        /// <summary>True, wenn die Entwicklungs-API verwendet wird.</summary>
        public static bool UsesDevelopmentBackend =>
            UpdateChannelStore.Resolve() == "development"
            || IsDevelopmentEndpoint(ReadConfigSeed());

        private static string ResolveBaseUrl()
        {
            // The channel check comes first, so a runtime or stored production origin never
            // overrides the development URL.
            if (UpdateChannelStore.Resolve() == "development")
                return DevelopmentBaseUrl;

            // Null-coalescing only skips null values. An empty but non-null value stops the chain
            // here, and NormalizeBaseUrl then replaces it with DefaultBaseUrl.
            return _runtimeApiBaseUrl
                ?? ServerOriginStore.LoadApiBaseUrl()
                ?? ReadConfigSeed()
                ?? DefaultBaseUrl;
        }

        /// <summary>
        /// Wendet den Kanal an: in development sofort die Entwicklungs-API.
        /// </summary>
        public static void ApplyForUpdateChannel()
        {
            if (UpdateChannelStore.Resolve() != "development")
                return;
            ApplyDevelopmentBackend();
        }

        public static void ApplyDevelopmentBackend()
        {
            _runtimeApiBaseUrl = DevelopmentBaseUrl;
            _runtimeSiteBaseUrl = DevelopmentSiteBaseUrl;
            // The origin is saved as well as set, keeping ServerOriginStore consistent with the
            // runtime fields.
            ServerOriginStore.Save(DevelopmentBaseUrl, DevelopmentSiteBaseUrl);

            try { Log.Info("ApiEndpoints: Entwicklungs-Kanal aktiv → {0}", DevelopmentBaseUrl); }
            catch { }
        }

        /// <summary>
        /// Site-Origin ohne /wwm/api.
        /// </summary>
        public static string SiteBaseUrl
        {
            get
            {
                // Priority for the site origin: runtime value, then stored value, then a value
                // derived from BaseUrl by cutting "/wwm/api". The first two are trimmed of
                // whitespace and trailing slashes.
                if (!string.IsNullOrWhiteSpace(_runtimeSiteBaseUrl))
                    return _runtimeSiteBaseUrl!.Trim().TrimEnd('/');

                var storedSite = ServerOriginStore.LoadSiteBaseUrl();
                if (!string.IsNullOrWhiteSpace(storedSite))
                    return storedSite!.Trim().TrimEnd('/');

                return DeriveSiteBaseUrl(BaseUrl);
            }
        }

        /// <summary>
        /// Uebernimmt die gemeldete API- und Site-Basis und speichert sie.
        /// </summary>
        public static void ApplyFromServer(string apiBaseUrl, string? siteBaseUrl = null)
        {
            // In the development channel, the reported values are ignored and the development
            // origin is applied instead.
            if (UpdateChannelStore.Resolve() == "development")
            {
                ApplyDevelopmentBackend();
                return;
            }

            // A blank API base leaves the current runtime and stored values untouched.
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
                return;

            var normalized = NormalizeBaseUrl(apiBaseUrl);
            // Without a reported site, the site is derived from the normalized API base, e.g. a
            // base ending ".../quiz/wwm/api" gives ".../quiz".
            var site = !string.IsNullOrWhiteSpace(siteBaseUrl)
                ? siteBaseUrl!.Trim().TrimEnd('/')
                : DeriveSiteBaseUrl(normalized);

            _runtimeApiBaseUrl = normalized;
            _runtimeSiteBaseUrl = site;
            ServerOriginStore.Save(normalized, site);
        }

        /// <summary>
        /// Basis-URLs für Auto-Erkennung:
        /// Laufzeit- und gespeicherter Origin, Wert aus App.config und
        /// der Default des aktuellen Kanals als letzter Notanker.
        /// </summary>
        public static IReadOnlyList<string> DiscoveryApiBaseUrls()
        {
            var seeds = new List<string>();
            // Add normalizes each candidate, skips blanks and drops case-insensitive duplicates,
            // so the list keeps resolution order with each base listed once.
            void Add(string? value)
            {
                if (string.IsNullOrWhiteSpace(value))
                    return;
                var n = NormalizeBaseUrl(value);
                if (!seeds.Contains(n, StringComparer.OrdinalIgnoreCase))
                    seeds.Add(n);
            }

            Add(_runtimeApiBaseUrl);
            Add(ServerOriginStore.LoadApiBaseUrl());
            Add(ReadConfigSeed());
            // Unlike ResolveBaseUrl, the development channel still lists the runtime, stored and
            // config values first and appends the development URL last.
            if (UpdateChannelStore.Resolve() == "development")
                Add(DevelopmentBaseUrl);
            else
                Add(DefaultBaseUrl);
            return seeds;
        }

        /// <summary>
        /// Hängt einen API-relativen Pfad an die aktuelle Basis, z.B. Combine("get_next_question.php").
        /// </summary>
        public static string Combine(string relativePath)
        {
            // A blank path returns the base itself. Otherwise exactly one slash joins base and
            // path, e.g. "get_next_question.php" becomes BaseUrl + "/get_next_question.php".
            if (string.IsNullOrWhiteSpace(relativePath))
                return BaseUrl;

            var r = relativePath.Trim();
            if (!r.StartsWith("/", StringComparison.Ordinal)) r = "/" + r;
            return BaseUrl.TrimEnd('/') + r;
        }

        public static string CombineForApiBase(string apiBaseUrl, string relativePath)
        {
            // Joins the path the same way as Combine, but against a caller-supplied base that is
            // normalized first.
            var baseUrl = NormalizeBaseUrl(apiBaseUrl);
            if (string.IsNullOrWhiteSpace(relativePath))
                return baseUrl;

            var r = relativePath.Trim();
            if (!r.StartsWith("/", StringComparison.Ordinal)) r = "/" + r;
            return baseUrl + r;
        }

        private static string? ReadConfigSeed()
        {
            // Empty or whitespace config values count as missing and yield null, so the next
            // fallback applies.
            var fromConfig = ConfigurationManager.AppSettings["ApiBaseUrl"] ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(fromConfig))
                return fromConfig.Trim();
            return null;
        }

        public static string NormalizeBaseUrl(string? configured)
        {
            // Traced cases: "host/wwm" gets "/api", "host" gets "/wwm/api", and "host/wwm/v2" gets
            // "/api" because it already contains "/wwm/". Anything ending in "/api" is kept as it
            // is, and blank input becomes the default.
            var url = string.IsNullOrWhiteSpace(configured) ? DefaultBaseUrl : configured!.Trim();
            url = url.TrimEnd('/');
            if (!url.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            {
                if (url.EndsWith("/wwm", StringComparison.OrdinalIgnoreCase))
                    url += "/api";
                else if (!url.Contains("/wwm/", StringComparison.OrdinalIgnoreCase))
                    url += "/wwm/api";
                else
                    url += "/api";
            }
            return url.TrimEnd('/');
        }

        /// <summary>
        /// Site-Origin (ohne "/wwm/api") aus dem API-Basis-URL ableiten
        /// für Mediendateien (https://host/path/wwm/assets/media/...).
        /// </summary>
        private static string DeriveSiteBaseUrl(string apiBaseUrl)
        {
            // A base that does not end in "/wwm/api" is returned unchanged apart from its trailing
            // slashes.
            var trimmed = apiBaseUrl.TrimEnd('/');
            if (trimmed.EndsWith("/wwm/api", StringComparison.OrdinalIgnoreCase))
                return trimmed.Substring(0, trimmed.Length - "/wwm/api".Length);
            return trimmed;
        }
    }
}
