/*
 * Signs the player in against the license server, refreshes short-lived access tokens and loads
 * the server-supplied client configuration (bootstrap) into shared static contexts. Every network
 * call goes through PostJsonAsync, which posts a snake_case JSON dictionary and parses the reply
 * with JsonOptions. Callers wrap it in a catch-all, so an offline or malformed reply becomes
 * either a denial message or a silent no-op. A successful reply flows through ApplyAccessToken
 * into the LicenseState, then into LicenseAccessContext, ClientBootstrapContext and
 * LicenseSessionContext. Master licenses, recognised by flag or serial prefix, refresh with only
 * their serial and also reload the bootstrap. Regular licenses send device details and refresh
 * only the token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using WerWirdMillionaer.UI;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Licensing
{
    /// <summary>
    /// Each instance owns one HttpClient. The static helpers and nested reply types below are
    /// shared by all instances.
    /// </summary>
    public sealed class LicenseService
    {
        /// <summary>
        /// Relative paths resolved through ApiEndpoints.Combine. EndpointUrl serves both token
        /// refresh paths, and ClientLoginPath serves only the login.
        /// </summary>
        private const string EndpointUrl = "check_license.php";
        private const string ClientLoginPath = "client_login.php";

        private readonly HttpClient _httpClient;

        /// <summary>
        /// Used only for reading replies. The snake_case lower policy maps a JSON key such as
        /// access_token_expires_at onto AccessTokenExpiresAt, and case-insensitive matching also
        /// accepts other casings.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };

        /// <summary>
        /// No naming policy is set, so each request dictionary key is sent exactly as written,
        /// which is why the keys below are already in snake_case.
        /// </summary>
        private static readonly JsonSerializerOptions OutgoingPayloadOptions = new()
        {
            WriteIndented = false
        };

        /// <summary>
        /// Each construction runs LegacyLocalDataPurge.Run(), including the fresh instance that
        /// PlayContextService.EnsureReadyAsync creates on every call.
        /// </summary>
        public LicenseService()
        {
            // A request that runs past 15 seconds is cancelled with an exception, which each
            // caller's catch turns into its offline path.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

            // Einmaliger Entfernen früherer lokaler Daten
            LegacyLocalDataPurge.Run();
        }

        /// <summary>
        /// Always null: no login email is stored, so callers have nothing to prefill.
        /// </summary>
        public string? GetSavedLoginEmail() => null;

        /// <summary>
        /// Reads the in-memory session only, so this is null until LoginAsync or
        /// ChangePasswordAsync has stored a state.
        /// </summary>
        public string? GetSavedDisplayName() => LicenseSessionContext.Current?.DisplayName;

        /// <summary>
        /// Completes synchronously and ignores the cancellation token; the result is the same on
        /// every call.
        /// </summary>
        public Task<LicenseCheckResult> CheckSavedLicenseAsync(CancellationToken cancellationToken = default)
        {
            // Startstatus: Es wird kein Access-Token lokal gespeichert -> erneute Anmeldung verlangen.
            return Task.FromResult(
                LicenseCheckResult.NeedActivation("Bitte melde dich mit deinen Website-Zugangsdaten an (E-Mail und Passwort)."));
        }

        /// <summary>
        /// Returns true at once while the current token is valid. Otherwise it needs a session with
        /// a serial, picks the refresh path by license kind, and reports what LicenseAccessContext
        /// holds afterwards, because both refresh paths swallow their own failures and return
        /// nothing.
        /// </summary>
        public async Task<bool> TryRefreshAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            if (LicenseAccessContext.HasValidToken)
            {
                return true;
            }

            var session = LicenseSessionContext.Current;
            // Without a session or serial there is nothing to send, so no request is made.
            if (session == null || string.IsNullOrWhiteSpace(session.Serial))
            {
                return false;
            }

            if (IsMasterLicense(session))
            {
                await TryRefreshMasterAccessTokenAsync(session, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await TryRefreshRegularAccessTokenAsync(session, cancellationToken).ConfigureAwait(false);
            }

            // Read again after the refresh, because a failed or offline refresh does not touch the
            // context and the result stays false.
            return LicenseAccessContext.HasValidToken;
        }

        /// <summary>
        /// Validates input locally, posts credentials plus device details to the login endpoint,
        /// and on success builds a fresh LicenseState that replaces the session. When the server
        /// demands a password change, the token and bootstrap in the reply are not applied and only
        /// the session is stored, so LicenseAccessContext is not updated until ChangePasswordAsync
        /// applies them.
        /// </summary>
        public async Task<LicenseCheckResult> LoginAsync(
            string email,
            string password,
            CancellationToken cancellationToken = default)
        {
            var normalizedEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
            if (!normalizedEmail.Contains('@') || normalizedEmail.Length < 6)
            {
                return LicenseCheckResult.Denied("Bitte gib eine gültige E-Mail-Adresse ein.");
            }

            // The password is sent untrimmed; only an empty or all-blank one is refused here.
            if (string.IsNullOrWhiteSpace(password))
            {
                return LicenseCheckResult.Denied("Bitte gib dein Passwort ein.");
            }

            // OutgoingPayloadOptions writes these keys as-is, so they must match the server's
            // field names exactly.
            var request = new Dictionary<string, object>
            {
                ["email"] = normalizedEmail,
                ["password"] = password,
                ["device_id"] = HardwareIdService.GetDeviceId(),
                ["os"] = HardwareIdService.GetOperatingSystemDescription(),
                ["client_version"] = GetClientVersion(),
                ["host_name"] = Environment.MachineName,
                ["client_platform"] = "windows"
            };

            ClientLoginResponse? received;
            try
            {
                received = await PostJsonAsync<ClientLoginResponse>(
                    ApiEndpoints.Combine(ClientLoginPath),
                    request,
                    cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Every exception ends here, including a timeout and a non-JSON reply, so the
                // message names the connection even when the reply itself was the cause.
                return LicenseCheckResult.Denied(
                    "Das Spiel benötigt eine aktive Internetverbindung.\n\n" +
                    "Die Anmeldung konnte nicht abgeschlossen werden.");
            }

            // The server's message is used for both denial and success. A null reply falls back to
            // the generic failure text.
            var message = received?.Message ?? "Die Anmeldung ist fehlgeschlagen.";

            // The HTTP status is not checked; only the parsed ok flag decides, and a literal JSON
            // null reply counts as failure.
            if (received is null || !received.Ok)
            {
                return LicenseCheckResult.Denied(message);
            }

            // The serial is normalised to trimmed upper case, so " wwm-123 " becomes "WWM-123". A
            // missing serial becomes empty, which later makes TryRefreshAccessTokenAsync and
            // TryEnsureBootstrapAsync return false.
            var state = new LicenseState
            {
                Serial = (received.Serial ?? string.Empty).Trim().ToUpperInvariant(),
                Email = normalizedEmail,
                IsMaster = received.IsMaster,
                LastSuccessfulCheckUtc = DateTimeOffset.UtcNow
            };

            // state.DisplayName is still empty at this point, so ApplyBootstrapFromServer can take
            // the name only from the reply.
            if (!received.MustChangePassword)
            {
                ApplyAccessToken(state, received);
                // DeviceLimitPerPlatform defaults to 2 when the reply omits it, so that value is
                // positive and overrides the bootstrap's own.
                ApplyBootstrapFromServer(received.Bootstrap, state, received.DisplayName, received.DeviceLimitPerPlatform);
                LicenseAccessContext.Apply(state);
            }

            // Set on both paths, including a pending password change, so GetSavedDisplayName has a
            // name even when no token was applied.
            state.DisplayName = received.DisplayName ?? string.Empty;
            LicenseSessionContext.Set(state);

            // Allowed is returned even when a password change is pending; the third argument
            // carries MustChangePassword so the caller can branch on it.
            return LicenseCheckResult.Allowed(message, state, received.MustChangePassword);
        }

        /// <summary>
        /// Posts the old and new password and, on success, treats the reply like a completed login.
        /// It updates the existing session in place, or a new state if none exists, applies the
        /// token and bootstrap, and stores the session again.
        /// </summary>
        public async Task<PasswordChangeResult> ChangePasswordAsync(
            string email,
            string currentPassword,
            string newPassword,
            CancellationToken cancellationToken = default)
        {
            // The email is normalised but, unlike in LoginAsync, not shape-checked.
            var normalizedEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(currentPassword) || string.IsNullOrWhiteSpace(newPassword))
            {
                return PasswordChangeResult.Failed("Bitte fülle alle Passwortfelder aus.");
            }

            var request = new Dictionary<string, object>
            {
                ["email"] = normalizedEmail,
                ["old_password"] = currentPassword,
                ["new_password"] = newPassword,
                ["device_id"] = HardwareIdService.GetDeviceId(),
                ["client_platform"] = "windows"
            };

            try
            {
                var received = await PostJsonAsync<ClientLoginResponse>(
                    ApiEndpoints.Combine("client_change_password.php"),
                    request,
                    cancellationToken).ConfigureAwait(false);

                // True only when a reply parsed and its ok flag is true. A null reply or ok=false
                // fails with the server's message or a fallback.
                if (received?.Ok != true)
                {
                    return PasswordChangeResult.Failed(received?.Message ?? "Die Passwortänderung ist fehlgeschlagen.");
                }

                // Current is returned by reference, so the assignments below mutate the shared
                // session object directly. The later Set call matters only when no session
                // existed.
                var session = LicenseSessionContext.Current ?? new LicenseState { Email = normalizedEmail };
                // A null serial in the reply falls back to the session's serial before
                // normalising.
                session.Serial = (received.Serial ?? session.Serial ?? string.Empty).Trim().ToUpperInvariant();
                session.Email = normalizedEmail;
                session.IsMaster = received.IsMaster;
                session.LastSuccessfulCheckUtc = DateTimeOffset.UtcNow;
                ApplyAccessToken(session, received);
                ApplyBootstrapFromServer(received.Bootstrap, session, received.DisplayName, received.DeviceLimitPerPlatform);
                LicenseAccessContext.Apply(session);
                // Taken from ClientBootstrapContext rather than from the reply. If the reply had
                // no bootstrap, ApplyBootstrapFromServer returned early and nothing new was
                // applied there.
                session.DisplayName = ClientBootstrapContext.DisplayName;
                LicenseSessionContext.Set(session);

                return PasswordChangeResult.Succeeded(received.Message);
            }
            catch
            {
                // As in LoginAsync, every exception becomes the connection message, including one
                // thrown by the session updates inside the try.
                return PasswordChangeResult.Failed(
                    "Das Spiel benötigt eine aktive Internetverbindung.\n\n" +
                    "Die Passwortänderung konnte nicht abgeschlossen werden.");
            }
        }

        /// <summary>
        /// Decides whether a usable bootstrap is present and fetches one only for master licenses.
        /// If variants are already loaded it returns true, after refreshing the token first for a
        /// master that lacks a valid one. With no variants, a regular license returns true if any
        /// bootstrap is present at all, without a request. A master license with no variants
        /// refreshes, then returns true only if variants arrived.
        /// </summary>
        public async Task<bool> TryEnsureBootstrapAsync(LicenseState state, CancellationToken cancellationToken = default)
        {
            if (state is null || string.IsNullOrWhiteSpace(state.Serial))
            {
                return false;
            }

            var variants = ClientBootstrapContext.Current?.AvailableVariants;
            if (variants is { Length: > 0 })
            {
                if (IsMasterLicense(state) && !LicenseAccessContext.HasValidToken)
                {
                    await TryRefreshMasterAccessTokenAsync(state, cancellationToken).ConfigureAwait(false);
                    // Applied again even if the refresh failed or already applied it, so
                    // LicenseAccessContext reflects the state either way.
                    LicenseAccessContext.Apply(state);
                }

                return true;
            }

            if (!IsMasterLicense(state))
            {
                // TryRefreshRegularAccessTokenAsync does not load a bootstrap, so for regular
                // licenses only LoginAsync or ChangePasswordAsync can have supplied one.
                return ClientBootstrapContext.Current is not null;
            }

            await TryRefreshMasterAccessTokenAsync(state, cancellationToken).ConfigureAwait(false);

            variants = ClientBootstrapContext.Current?.AvailableVariants;
            return variants is { Length: > 0 };
        }

        /// <summary>
        /// Completes synchronously with a denial every time; the serial and cancellation token are
        /// not used.
        /// </summary>
        public Task<LicenseCheckResult> ActivateMasterOfflineAsync(
            string serial,
            CancellationToken cancellationToken = default)
        {
            // Master-Lizenz funktioniert nur durch Anmeldung mit Admin-Mail und Admin-Passwort.
            return Task.FromResult(
                LicenseCheckResult.Denied("Bitte melde dich mit deiner Admin-E-Mail und deinem Passwort an."));
        }

        /// <summary>
        /// Master serials are denied through ActivateMasterOfflineAsync. Any other serial goes to
        /// LoginAsync in the password position, so it passes the same validation and request. The
        /// name parameters are not sent.
        /// </summary>
        public async Task<LicenseCheckResult> ActivateAsync(
            string firstName,
            string lastName,
            string email,
            string serial,
            CancellationToken cancellationToken = default)
        {
            if (IsMasterSerial(serial))
            {
                return await ActivateMasterOfflineAsync(serial, cancellationToken).ConfigureAwait(false);
            }

            return await LoginAsync(email, serial, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends only the serial and platform, so a master refresh carries no device details. On an
        /// ok reply it stores the token, publishes it, reloads the bootstrap and theme, and saves
        /// the session. Without a displayName argument, ApplyBootstrapFromServer keeps the state's
        /// existing name.
        /// </summary>
        private async Task TryRefreshMasterAccessTokenAsync(LicenseState state, CancellationToken cancellationToken)
        {
            try
            {
                var request = new Dictionary<string, object>
                {
                    ["serial"] = state.Serial,
                    ["client_platform"] = "windows"
                };

                var response = await PostJsonAsync<LicenseServerResponse>(
                    ApiEndpoints.Combine(EndpointUrl),
                    request,
                    cancellationToken).ConfigureAwait(false);

                if (response?.Ok == true)
                {
                    ApplyAccessToken(state, response);
                    LicenseAccessContext.Apply(state);
                    ApplyBootstrapFromServer(response.Bootstrap, state);
                    LicenseSessionContext.Set(state);
                }
            }
            catch
            {
                // Offline zur Prüfzeit sperren nicht per lokalem Cache.
            }
        }

        /// <summary>
        /// Sends the serial plus email and device details. An ok reply updates only the token and
        /// leaves the bootstrap and theme as they are. Failures, including offline, are swallowed,
        /// so the caller sees only HasValidToken.
        /// </summary>
        private async Task TryRefreshRegularAccessTokenAsync(LicenseState state, CancellationToken cancellationToken)
        {
            try
            {
                var request = new Dictionary<string, object>
                {
                    ["serial"] = state.Serial,
                    ["device_id"] = HardwareIdService.GetDeviceId(),
                    ["email"] = state.Email ?? string.Empty,
                    ["client_platform"] = "windows",
                    ["client_version"] = GetClientVersion(),
                    ["os"] = HardwareIdService.GetOperatingSystemDescription(),
                    ["host_name"] = Environment.MachineName
                };

                var response = await PostJsonAsync<LicenseServerResponse>(
                    ApiEndpoints.Combine(EndpointUrl),
                    request,
                    cancellationToken).ConfigureAwait(false);

                if (response?.Ok == true)
                {
                    ApplyAccessToken(state, response);
                    LicenseAccessContext.Apply(state);
                    LicenseSessionContext.Set(state);
                }
            }
            catch
            {
                // Offline kein zweiter Versuch nötig.
            }
        }

        /// <summary>
        /// Maps the DTO and publishes it; a null DTO changes nothing. Display name priority: the
        /// trimmed displayName argument, else the state's name, else the name stays as MapBootstrap
        /// left it, which sets none. A deviceLimitPerPlatform of 0 or less keeps the mapped
        /// object's own value, so the master refresh, which passes nothing, keeps it.
        /// </summary>
        private static void ApplyBootstrapFromServer(
            ClientBootstrapDto? dto,
            LicenseState state,
            string? displayName = null,
            int deviceLimitPerPlatform = 0)
        {
            var boot = MapBootstrap(dto);
            if (boot is null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(displayName))
            {
                boot.DisplayName = displayName.Trim();
            }
            else if (state is not null && !string.IsNullOrWhiteSpace(state.DisplayName))
            {
                boot.DisplayName = state.DisplayName;
            }

            if (deviceLimitPerPlatform > 0)
            {
                boot.DeviceLimitPerPlatform = deviceLimitPerPlatform;
            }

            ClientBootstrapContext.Apply(boot);

            // The theme is applied only when tokens exist. MapBootstrap turns a missing map into
            // an empty one, so a reply without design tokens keeps the current theme.
            if (boot.DesignTokens is { Count: > 0 })
            {
                GameThemeContext.Apply(boot.DesignPreset, boot.DesignTokens);
            }
        }

        /// <summary>
        /// Serialises the dictionary, posts it as UTF-8 JSON and parses the body into T whatever
        /// the HTTP status. A body of JSON null yields null. An empty or non-JSON body throws
        /// JsonException, and timeouts and network errors throw too, all left for the caller to
        /// catch.
        /// </summary>
        private async Task<T?> PostJsonAsync<T>(
            string url,
            IReadOnlyDictionary<string, object> payload,
            CancellationToken cancellationToken)
        {
            var json = JsonSerializer.Serialize(payload, OutgoingPayloadOptions);

            // Content and response are both disposed when the method returns, after the body has
            // been read into a string.
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await _httpClient.PostAsync(url, content, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            return JsonSerializer.Deserialize<T>(body, JsonOptions);
        }

        /// <summary>
        /// Copies the DTO into ClientBootstrap and replaces each missing value with a default; for
        /// example, no design preset gives "Germany" and no tier gives "normal".
        /// UpdatesCheckRequired is true only when the whole updates block is absent; a present
        /// block without check_required reads as false.
        /// </summary>
        private static ClientBootstrap? MapBootstrap(ClientBootstrapDto? dto)
        {
            if (dto is null)
            {
                return null;
            }

            return new ClientBootstrap
            {
                AllowedModes = dto.AllowedModes ?? Array.Empty<string>(),
                ActiveVariantId = dto.ActiveVariantId,
                ActiveVariantKey = dto.ActiveVariantKey ?? string.Empty,
                ActiveVariantName = dto.ActiveVariantName ?? string.Empty,
                AvailableVariants = MapBootstrapVariants(dto.AvailableVariants),
                VariantSelectionEnabled = dto.VariantSelectionEnabled,
                CountryGroups = MapBootstrapCountryGroups(dto.CountryGroups),
                ActiveSoundsetId = dto.ActiveSoundsetId ?? string.Empty,
                AvailableSoundsetIds = dto.AvailableSoundsetIds ?? Array.Empty<string>(),
                DesignPreset = dto.DesignPreset ?? "Germany",
                DesignTokens = dto.DesignTokens ?? new Dictionary<string, string>(),
                UpdatesCheckRequired = dto.Updates?.CheckRequired ?? true,
                UpdatePlatform = dto.Updates?.Platform ?? "windows",
                ApiBaseUrl = dto.ApiBaseUrl ?? string.Empty,
                SiteBaseUrl = dto.SiteBaseUrl ?? string.Empty,
                UpdateChannel = dto.Updates?.Channel ?? "release",
                LicenseTier = dto.LicenseTier ?? "normal"
            };
        }

        /// <summary>
        /// Drops null entries and any id of 0 or below, so [{id:0},{id:3}] maps to one variant.
        /// TryEnsureBootstrapAsync uses the resulting length to decide whether a bootstrap is
        /// loaded.
        /// </summary>
        private static ClientBootstrapVariant[] MapBootstrapVariants(ClientBootstrapVariantDto[]? variants)
        {
            if (variants is null || variants.Length == 0)
            {
                return Array.Empty<ClientBootstrapVariant>();
            }

            return variants
                .Where(v => v is not null && v.Id > 0)
                .Select(v => new ClientBootstrapVariant
                {
                    Id = v.Id,
                    Key = v.Key ?? string.Empty,
                    Name = v.Name ?? string.Empty,
                    IsDefault = v.IsDefault
                })
                .ToArray();
        }

        /// <summary>
        /// Only null groups are dropped. A group with no packages stays and gets an empty array.
        /// </summary>
        private static ClientBootstrapCountryGroup[] MapBootstrapCountryGroups(
            ClientBootstrapCountryGroupDto[]? groups)
        {
            if (groups is null || groups.Length == 0)
            {
                return Array.Empty<ClientBootstrapCountryGroup>();
            }

            return groups
                .Where(g => g is not null)
                .Select(g => new ClientBootstrapCountryGroup
                {
                    Country = g.Country ?? string.Empty,
                    CountryLabel = g.CountryLabel ?? string.Empty,
                    Packages = MapBootstrapCountryPackages(g.Packages)
                })
                .ToArray();
        }

        /// <summary>
        /// Disabled packages and ones with VariantId 0 are kept here;
        /// PlayContextService.HasPlayableBootstrap filters them when deciding whether the game can
        /// start.
        /// </summary>
        private static ClientBootstrapCountryPackage[] MapBootstrapCountryPackages(
            ClientBootstrapCountryPackageDto[]? packages)
        {
            if (packages is null || packages.Length == 0)
            {
                return Array.Empty<ClientBootstrapCountryPackage>();
            }

            return packages
                .Where(p => p is not null)
                .Select(p => new ClientBootstrapCountryPackage
                {
                    PackageKey = p.PackageKey ?? string.Empty,
                    MenuLabel = p.MenuLabel ?? string.Empty,
                    RuleFamily = p.RuleFamily ?? string.Empty,
                    VariantId = p.VariantId,
                    VariantKey = p.VariantKey ?? string.Empty,
                    VariantName = p.VariantName ?? string.Empty,
                    SoundsetId = p.SoundsetId ?? string.Empty,
                    DesignPreset = p.DesignPreset ?? string.Empty,
                    Enabled = p.Enabled,
                    IsDefault = p.IsDefault
                })
                .ToArray();
        }

        /// <summary>
        /// Reply shape for both login and password change. With JsonOptions, snake_case keys such
        /// as must_change_password fill these properties. DeviceLimitPerPlatform is 2 when the key
        /// is absent.
        /// </summary>
        private sealed class ClientLoginResponse : IAccessTokenResponse
        {
            public bool Ok { get; set; }
            public string Code { get; set; } = string.Empty;
            public string Message { get; set; } = string.Empty;
            public string Serial { get; set; } = string.Empty;
            public bool IsMaster { get; set; }
            public string DisplayName { get; set; } = string.Empty;
            public int DeviceLimitPerPlatform { get; set; } = 2;
            public bool MustChangePassword { get; set; }
            public string AccessToken { get; set; } = string.Empty;
            public string AccessTokenExpiresAt { get; set; } = string.Empty;
            public ClientBootstrapDto? Bootstrap { get; set; }
        }

        private sealed class PasswordChangeResponse
        {
            public bool Ok { get; set; }
            public string Message { get; set; } = string.Empty;
        }

        /// <summary>
        /// Server bootstrap as received. Any reference member may be null and is defaulted in
        /// MapBootstrap.
        /// </summary>
        private sealed class ClientBootstrapDto
        {
            public string[]? AllowedModes { get; set; }
            public int ActiveVariantId { get; set; }
            public string? ActiveVariantKey { get; set; }
            public string? ActiveVariantName { get; set; }
            public ClientBootstrapVariantDto[]? AvailableVariants { get; set; }
            public bool VariantSelectionEnabled { get; set; }
            public ClientBootstrapCountryGroupDto[]? CountryGroups { get; set; }
            public string? ActiveSoundsetId { get; set; }
            public string[]? AvailableSoundsetIds { get; set; }
            public string? DesignPreset { get; set; }
            public Dictionary<string, string>? DesignTokens { get; set; }
            public string? ApiBaseUrl { get; set; }
            public string? SiteBaseUrl { get; set; }
            public ClientUpdatesDto? Updates { get; set; }
            public string? LicenseTier { get; set; }
        }

        private sealed class ClientBootstrapVariantDto
        {
            public int Id { get; set; }
            public string? Key { get; set; }
            public string? Name { get; set; }
            public bool IsDefault { get; set; }
        }

        private sealed class ClientBootstrapCountryGroupDto
        {
            public string? Country { get; set; }
            public string? CountryLabel { get; set; }
            public ClientBootstrapCountryPackageDto[]? Packages { get; set; }
        }

        private sealed class ClientBootstrapCountryPackageDto
        {
            public string? PackageKey { get; set; }
            public string? MenuLabel { get; set; }
            public string? RuleFamily { get; set; }
            public int VariantId { get; set; }
            public string? VariantKey { get; set; }
            public string? VariantName { get; set; }
            public string? SoundsetId { get; set; }
            public string? DesignPreset { get; set; }
            public bool Enabled { get; set; }
            public bool IsDefault { get; set; }
        }

        private sealed class ClientUpdatesDto
        {
            public bool CheckRequired { get; set; }
            public string? Platform { get; set; }
            public string? Channel { get; set; }
        }

        /// <summary>
        /// Reply of the refresh endpoint, shared by both refresh paths.
        /// </summary>
        private sealed class LicenseServerResponse : IAccessTokenResponse
        {
            public bool Ok { get; set; }

            public string Code { get; set; } = string.Empty;

            public string Message { get; set; } = string.Empty;

            public string Status { get; set; } = string.Empty;

            public string CheckedAt { get; set; } = string.Empty;

            public bool IsMaster { get; set; }

            public string AccessToken { get; set; } = string.Empty;

            public string AccessTokenExpiresAt { get; set; } = string.Empty;

            public ClientBootstrapDto? Bootstrap { get; set; }
        }

        /// <summary>
        /// Lets ApplyAccessToken take either reply type.
        /// </summary>
        private interface IAccessTokenResponse
        {
            string AccessToken { get; }

            string AccessTokenExpiresAt { get; }
        }

        /// <summary>
        /// True when either the stored flag or the serial prefix marks a master, so a state whose
        /// flag is false still counts through its serial.
        /// </summary>
        public static bool IsMasterLicense(LicenseState? state)
        {
            if (state is null)
            {
                return false;
            }

            return state.IsMaster || IsMasterSerial(state.Serial);
        }

        public static bool IsMasterSerial(string? serial)
        {
            if (string.IsNullOrWhiteSpace(serial))
            {
                return false;
            }

            // Because of the trim and the case-insensitive comparison, " wwm-master-x" also
            // matches.
            return serial.Trim().StartsWith("WWM-MASTER-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing when the reply has no token, which keeps the state's previous token and
        /// expiry. Otherwise it stores the trimmed token. An expiry that DateTimeOffset.TryParse
        /// cannot read, including an empty one, becomes now plus 8 hours, so a check at 10:00 UTC
        /// gives 18:00 UTC.
        /// </summary>
        private static void ApplyAccessToken(LicenseState? state, IAccessTokenResponse? server)
        {
            if (string.IsNullOrWhiteSpace(server?.AccessToken))
            {
                return;
            }

            state!.AccessToken = server.AccessToken.Trim();

            if (DateTimeOffset.TryParse(server.AccessTokenExpiresAt, out var expiresAt))
            {
                state.AccessTokenExpiresUtc = expiresAt;
            }
            else
            {
                state.AccessTokenExpiresUtc = DateTimeOffset.UtcNow.AddHours(8);
            }
        }

        private static string GetClientVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        }
    }
}
