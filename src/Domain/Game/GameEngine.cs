/*
 * Keeps the client-side state of a game round: the server session, the loaded variant and its
 * money ladder, the current question snapshot, the reveal progress and the used lifelines.
 * InitializeAsync has to run first. It ensures a license token, applies the endpoint channel and
 * reuses or creates a server session, then loads a variant with retries, and it throws if the
 * session or the variant cannot be obtained. Every variant that is taken in, from the initial
 * load, a refresh, a customization poll or an override, passes through ApplyVariantIfValid. That
 * method ignores incomplete responses; otherwise it updates the theme colors, schedules a
 * graphics-set switch, resolves the soundset and rebuilds the ladder. The question, level and
 * reveal step are set from server data, and VariantLocked keeps RefreshActiveVariantAsync from
 * replacing the variant until a round reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WerWirdMillionaer.Domain.Abstractions;
using WerWirdMillionaer.Domain.Models;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.Licensing;
using WerWirdMillionaer.Utils;
using System.Windows;
using WerWirdMillionaer.Infrastructure.Graphicsets;
using WerWirdMillionaer.UI;


namespace WerWirdMillionaer.Domain.Game
{
    public sealed class GameEngine
    {
        /// <summary>
        /// Single source of variant data: the active variant, a variant by id, the variant list and
        /// customization polls.
        /// </summary>
        private readonly IGameVariantRepository _variants;
        /// <summary>
        /// Revision of the last applied customization; RefreshCustomizationAsync compares the
        /// polled revision with it and skips the refetch when they are equal.
        /// </summary>
        private string _lastCustomizationRevision;

        /// <summary>
        /// Set by InitializeAsync for an explicit positive variant id or by
        /// LockVariantAtLightsDown; cleared at the start of InitializeAsync and by
        /// ResetRoundFromServer.
        /// </summary>
        public bool VariantLocked { get; private set; }
        /// <summary>
        /// Null when the customization names no soundset or only a blank one.
        /// </summary>
        public string ResolvedSoundsetId { get; private set; }

        public GameEngine(IGameVariantRepository variants)
        {
            _variants = variants ?? throw new ArgumentNullException(nameof(variants));
        }

        /// <summary>
        /// Null until a valid variant is applied, and reset to null at the start of
        /// InitializeAsync; it is only ever replaced through ApplyVariantIfValid.
        /// </summary>
        public ActiveVariantResponse ActiveVariant { get; private set; }
        /// <summary>
        /// Zero until a server session exists; only positive ids are ever stored.
        /// </summary>
        public int SessionId { get; private set; }

        /// <summary>
        /// True, wenn eine serverseitige Session-ID für die aktuelle Runde existiert.
        /// </summary>
        public bool IsServerSession { get; private set; }
        /// <summary>
        /// Zero-based; the snapshot response reports it as Level plus one.
        /// </summary>
        public int LevelIndex { get; private set; }
        /// <summary>
        /// Counts the revealed parts of the current question; RevealNext caps it at 5.
        /// </summary>
        public int RevealStep { get; private set; }
        public bool FiftyFiftyUsed { get; private set; }
        public NextQuestionResponse CurrentResponse { get; private set; }

        /// <summary>
        /// Null whenever no response is held or the held response carries no question.
        /// </summary>
        public Question CurrentQuestion => CurrentResponse?.Question;
        public int CurrentLevelIndex => LevelIndex;
        public int CurrentSessionId => SessionId;
        /// <summary>
        /// Sent as the isTest flag when a new server session is created.
        /// </summary>
        public bool IsTutorial { get; set; }

        /// <summary>
        /// With a master license the session is created under the host name "master" and without
        /// serial or email.
        /// </summary>
        public bool IsMasterLicense { get; set; }
        public string LicenseSerial { get; set; } = string.Empty;
        public string LicenseEmail { get; set; } = string.Empty;

        /// <summary>
        /// Vom Server geladene Joker für die aktuelle Spielvariante.
        /// </summary>
        public LifelineDto[] VariantLifelines => ActiveVariant?.Lifelines;

        /// <summary>
        /// Lifeline codes compare case-insensitively, so "X" and "x" count as the same code; only
        /// ResetRoundFromServer clears the set.
        /// </summary>
        private readonly HashSet<string> _usedLifelines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Empty until a valid variant is applied; InitializeAsync empties it again before
        /// reloading.
        /// </summary>
        private MoneyLadderLevel[] _moneyLadder = Array.Empty<MoneyLadderLevel>();

        public MoneyLadderLevel[] MoneyLadder => _moneyLadder;

        public bool IsLifelineUsed(string lifelineCode)
        {
            // A null code is looked up as the empty string, which is never stored because blank
            // codes are rejected on marking, so the result is false.
            return _usedLifelines.Contains(lifelineCode ?? string.Empty);
        }

        public void MarkLifelineUsed(string lifelineCode)
        {
            // Null or blank codes are ignored rather than stored.
            if (string.IsNullOrWhiteSpace(lifelineCode)) return;
            _usedLifelines.Add(lifelineCode);
        }

        public void UnmarkLifelineUsed(string lifelineCode)
        {
            if (string.IsNullOrWhiteSpace(lifelineCode)) return;
            _usedLifelines.Remove(lifelineCode);
        }

        /// <summary>
        /// Setzt die aktuelle Frage zurück,
        /// ohne den Level- oder Session-Status anzufassen.
        /// </summary>
        public void ResetCurrentQuestion()
        {
            CurrentResponse = null;
            RevealStep = 0;
            FiftyFiftyUsed = false;
        }

        public async Task InitializeAsync(int? preferredVariantId = null)
        {
            // Variante neu laden => nach außen vorerst "nicht verrieglt"
            VariantLocked = false;

            // Clearing the variant and ladder first means a failed load below leaves no stale
            // variant behind, so HasActiveVariantLoaded reports false.
            ActiveVariant = null;
            _moneyLadder = Array.Empty<MoneyLadderLevel>();

            // License token must be loaded before any API call
            await LicenseAccessContext.EnsureValidTokenAsync().ConfigureAwait(false);

            // Apply the configured update channel BEFORE
            // any session/variant request goes out.
            ApiEndpoints.ApplyForUpdateChannel();

            // Nur dann eine NEUE Server-Session anlegen, wenn noch keine vorhanden ist.
            if (IsServerSession && SessionId > 0)
            {
                // The existing session is kept as it is, together with its level and question
                // state.
                Log.Info("GameEngine.InitializeAsync: reusing existing server session {0}", SessionId);
            }
            else
            {
                // Before a new session is requested, the round state is wiped, so a failed request
                // leaves the engine without a session and without a question.
                SessionId = 0;
                IsServerSession = false;
                LevelIndex = 0;
                RevealStep = 0;
                FiftyFiftyUsed = false;
                CurrentResponse = null;

                var sessionRepo = new ApiSessionRepository();
                // Master licenses use a fixed host name; all others report the machine name.
                var hostName = IsMasterLicense ? "master" : Environment.MachineName;

                try
                {
                    var sid = await sessionRepo.CreateSessionAsync(
                        hostName: hostName,
                        isTest: IsTutorial,
                        licenseEmail: IsMasterLicense ? string.Empty : LicenseEmail,
                        variantId: preferredVariantId,
                        licenseSerial: IsMasterLicense ? string.Empty : LicenseSerial,
                        licenseMaster: IsMasterLicense,
                        ct: System.Threading.CancellationToken.None).ConfigureAwait(false);

                    // The returned id must be positive and fit into an int before it is narrowed;
                    // any other value is treated as a failed creation.
                    if (sid > 0 && sid <= int.MaxValue)
                    {
                        SessionId = (int)sid;
                        IsServerSession = true;
                        Log.Info("GameEngine.InitializeAsync: server session created. SessionId={0}, HostName={1}", SessionId, hostName);
                    }
                    else
                    {
                        // The catch below also catches this exception. Its message contains the
                        // standard failure phrase, so FormatSessionCreateFailure falls back to the
                        // generic text and the rethrown exception wraps this one.
                        throw new InvalidOperationException(FormatSessionCreateFailure(null));
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("GameEngine.InitializeAsync: server session create failed.", ex);

                    // Without a server session there is nothing to play.
                    // Fail startup explicitly so the user sees a real diagnostic.
                    throw new InvalidOperationException(FormatSessionCreateFailure(ex), ex);
                }
            }

            // Runs only once a session exists, either reused or newly created.
            ActiveVariantResponse dto = await LoadVariantWithRetryAsync(preferredVariantId).ConfigureAwait(false);

            // The same completeness test that ApplyVariantIfValid uses, so a response that fails
            // it is never applied.
            var variantLoaded = dto != null &&
                                dto.Ok &&
                                dto.Variant != null &&
                                dto.Levels != null &&
                                dto.Levels.Length > 0;
            if (variantLoaded)
            {
                ApplyVariantIfValid(dto);
            }

            // Checked on ActiveVariant rather than dto, because ActiveVariant was cleared above;
            // any rejected or missing response therefore ends in an exception with a readable
            // message.
            if (!HasActiveVariantLoaded())
            {
                throw new InvalidOperationException(BuildVariantLoadFailureMessage(preferredVariantId, dto));
            }

            // Preferred ID explicitly verrigelt
            if (preferredVariantId.HasValue && preferredVariantId.Value > 0)
            {
                // The lock is set only for an explicit positive id; loading the server's active
                // variant leaves it off, so later refreshes can still replace the variant.
                if (ActiveVariant?.Ok ?? false)
                {
                    VariantLocked = true;
                }
            }
        }

        /// <summary>
        /// Makes up to three attempts and returns the first complete response. Failing that it
        /// returns the response of the last attempt, or, when that attempt returned null, a failure
        /// response with a message.
        /// </summary>
        private async Task<ActiveVariantResponse> LoadVariantWithRetryAsync(int? preferredVariantId)
        {
            const int maxAttempts = 3;
            ActiveVariantResponse dto = null;

            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                if (attempt > 0)
                {
                    // Kurze Pause, damit laufende Login-/Session-Calls keinen 401 zur variant/active-Route provozieren.
                    await Task.Delay(350 * attempt).ConfigureAwait(false);
                    // The waits grow linearly, 350 ms before attempt two and 700 ms before attempt
                    // three, and the token is ensured again after each wait, before the next
                    // request.
                    await LicenseAccessContext.EnsureValidTokenAsync().ConfigureAwait(false);
                }

                // A positive preferred id fetches that exact variant; a null, zero or negative id
                // falls back to the server's active variant.
                dto = preferredVariantId.HasValue && preferredVariantId.Value > 0
                    ? await _variants.FetchByIdAsync(preferredVariantId.Value).ConfigureAwait(false)
                    : await _variants.GetActiveAsync().ConfigureAwait(false);

                if (dto != null && dto.Ok && dto.Variant != null && dto.Levels != null && dto.Levels.Length > 0)
                {
                    return dto;
                }
            }

            return dto ?? new ActiveVariantResponse
            {
                Ok = false,
                Message = "Keine Antwort vom Server."
            };
        }

        /// <summary>
        /// Builds the user-facing text. The detail is the server message if there is one; otherwise
        /// it describes the first missing piece, the variant before the levels. A missing valid
        /// token replaces everything with a restart notice, and a positive preferred id gets its
        /// own wording that names the id.
        /// </summary>
        private static string BuildVariantLoadFailureMessage(int? preferredVariantId, ActiveVariantResponse dto)
        {
            var detail = dto?.Message;
            if (string.IsNullOrWhiteSpace(detail))
            {
                // Example: a response with Ok false, a variant, an empty Levels array and no
                // message gets the text about the levels.
                if (dto?.Variant == null)
                    detail = "Die Spielvariante wurde vom Server nicht freigegeben oder ist nicht verfügbar.";
                else if (dto.Levels == null || dto.Levels.Length == 0)
                    detail = "Die Gewinnstufen der Spielvariante konnten nicht geladen werden.";
                else
                    detail = "Unbekannter Serverfehler.";
            }

            // Without a valid token the computed detail is dropped and only the restart notice is
            // returned.
            if (!LicenseAccessContext.HasValidToken)
            {
                return
                    "Die Spielvariante konnte nicht geladen werden, weil der geschützte Serverzugang abgelaufen ist.\n\n" +
                    "Bitte starte das Spiel neu und melde dich erneut an.";
            }

            if (preferredVariantId.HasValue && preferredVariantId.Value > 0)
            {
                return
                    $"Die gewählte Spielvariante (ID {preferredVariantId}) konnte nicht geladen werden.\n\n" +
                    $"{detail}\n\n" +
                    "Bitte wähle ein anderes Spielpaket oder starte das Spiel neu.";
            }

            return "Spielvariante konnte nicht vom Server geladen werden.\n\n" + detail;
        }

        private bool HasActiveVariantLoaded()
        {
            // Levels need no check here, because ApplyVariantIfValid only stores responses that
            // have them.
            return ActiveVariant?.Ok == true && ActiveVariant.Variant != null;
        }

        /// <summary>
        /// Walks the exception and its inner exceptions and keeps the last non-blank message, so
        /// the innermost cause wins. Example: a wrapper around an inner exception with "Access is
        /// denied." yields the cache-specific text followed by that message.
        /// </summary>
        private static string FormatSessionCreateFailure(Exception ex)
        {
            string serverDetail = null;
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (!string.IsNullOrWhiteSpace(current.Message))
                {
                    serverDetail = current.Message.Trim();
                }
            }

            // A detail that already contains the standard failure phrase is not repeated; the
            // generic text is returned instead, as it is for a null exception.
            if (!string.IsNullOrWhiteSpace(serverDetail) &&
                !serverDetail.Contains("Server-Session konnte nicht erstellt werden", StringComparison.Ordinal))
            {
                // Local filesystem / cache problems on the client
                if (serverDetail.Contains("Access was denied", StringComparison.OrdinalIgnoreCase) ||
                    serverDetail.Contains("Access is denied", StringComparison.OrdinalIgnoreCase) ||
                    serverDetail.Contains("Zugriff verweigert", StringComparison.OrdinalIgnoreCase))
                {
                    return
                        "Server-Session konnte nicht erstellt werden.\n\n" +
                        "Die lokalen Server-Dateien (Soundset-Cache) konnten nicht erstellt werden.\n\n" +
                        serverDetail;
                }

                return "Server-Session konnte nicht erstellt werden.\n\n" + serverDetail;
            }

            return
                "Server-Session konnte nicht erstellt werden. " +
                "Das Spiel benötigt eine aktive Serververbindung.";
        }

        /// <summary>
        /// Always requests the server's active variant, never the current id; exceptions are
        /// swallowed, and an incomplete response changes nothing.
        /// </summary>
        public async Task RefreshActiveVariantAsync()
        {
            // Falls die Variante verrieglt ist, NICHT anrühren (z.B. Preferred-ID)
            if (VariantLocked) return;

            try
            {
                var dto = await _variants.GetActiveAsync().ConfigureAwait(false);

                // Checked again after the await, because the lock may have been set while the
                // request was pending.
                if (VariantLocked) return;
                ApplyVariantIfValid(dto);
            }
            catch
            {
                // weicher Fehler: im Consumer ggf. loggen
            }
        }

        /// <summary>
        /// Prueft per Poll, ob fuer die aktuelle Variante inzwischen neue Customization-Daten (Gamesounds etc.)
        /// auf dem Server liegen und uebernimmt diese. Die Durchsage-Verriegelung (Lights Down) bleibt unangetastet.
        /// </summary>
        public async Task<bool> RefreshCustomizationAsync()
        {
            try
            {
                // Without a loaded variant there is nothing to poll. Unlike
                // RefreshActiveVariantAsync this method ignores VariantLocked, so a locked variant
                // still takes in customization updates.
                var variantId = ActiveVariant?.Variant?.Id ?? 0;
                if (variantId <= 0) return false;

                var poll = await _variants.PollCustomizationAsync(variantId).ConfigureAwait(false);
                if (poll == null || !poll.Ok || string.IsNullOrWhiteSpace(poll.Revision)) return false;

                // An unchanged revision means there is nothing new, and no second request is made.
                if (string.Equals(poll.Revision, _lastCustomizationRevision, StringComparison.Ordinal))
                {
                    return false;
                }

                var fresh = await _variants.FetchByIdAsync(variantId).ConfigureAwait(false);
                // The refetched response must belong to the same id. True then means a changed
                // revision was fetched, while ApplyVariantIfValid still decides whether the
                // response is stored.
                if (fresh == null || (fresh.Variant?.Id ?? 0) != variantId) return false;

                ApplyVariantIfValid(fresh);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Markiert die Verriegelung als gesetzt.
        /// </summary>
        public void LockVariantAtLightsDown()
        {
            VariantLocked = true;
        }

        /// <summary>
        /// Ersetzt die aktive Variante intern (z. B. beim Durchwechseln ohne Verriegelung).
        /// </summary>
        public void OverrideVariant(ActiveVariantResponse dto)
        {
            // Goes through the same validation, so an incomplete response leaves the current
            // variant in place; VariantLocked is not consulted.
            ApplyVariantIfValid(dto);
        }

        /// <summary>
        /// Holt alle verfügbaren Varianten vom Server, unabhängig von VariantLocked,
        /// ohne die laufende Spielvariante zu ändern.
        /// </summary>
        public async Task<VariantListResponse> ListAllVariantsAsync()
        {
            return await _variants.ListAllAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Lädt eine bestimmte Variante anhand der ID, ohne globalen State zu verändern.
        /// </summary>
        public async Task<ActiveVariantResponse> FetchVariantByIdAsync(int id)
        {
            return await _variants.FetchByIdAsync(id).ConfigureAwait(false);
        }

        /// <summary>
        /// Every variant change passes through here, and incomplete responses are ignored without a
        /// message. The revision is stored together with the variant so that later polls compare
        /// against it, and the ladder is rebuilt last from the new levels and currency.
        /// </summary>
        private void ApplyVariantIfValid(ActiveVariantResponse dto)
        {
            if (dto == null) return;
            if (!dto.Ok) return;
            if (dto.Variant == null) return;
            if (dto.Levels == null || dto.Levels.Length == 0) return;

            ActiveVariant = dto;
            // The top-level revision wins over the customization's revision. If both are missing
            // the value is null, so the next poll that returns any revision triggers a refetch.
            _lastCustomizationRevision = dto.CustomizationRevision ?? dto.Customization?.Revision;

            ApplyDesignFromDto(dto);
            ScheduleGraphicsetRefresh(dto);

            ResolvedSoundsetId = dto.Customization?.SoundsetId;
            // Blank ids are normalized to null, so consumers need only a null check.
            if (string.IsNullOrWhiteSpace(ResolvedSoundsetId)) ResolvedSoundsetId = null;

            _moneyLadder = MoneyLadderBuilder.Build(dto.Levels, dto.Variant.Currency);
        }

        private static void ApplyDesignFromDto(ActiveVariantResponse dto)
        {
            // The preset comes from the top level, then from the customization, then from the
            // fixed fallback.
            var preset = dto.DesignPreset
                ?? dto.Customization?.DesignPreset
                ?? "Germany";
            var tokens = dto.DesignTokens ?? dto.Customization?.DesignTokens;

            // Farben sofort setzen, auf dem UI-Thread.
            if (tokens == null || tokens.Count == 0) return;

            // Without tokens the theme is left untouched. When there is no application object, or
            // the current thread is already the UI thread, the theme is applied directly;
            // otherwise Invoke blocks this thread until the UI thread has applied it.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                GameThemeContext.Apply(preset, tokens);
                return;
            }

            dispatcher.Invoke(() => GameThemeContext.Apply(preset, tokens));
        }

        /// <summary>
        /// Schaltet im Hintergrund auf das Grafikset der Variante um und wartet, bis dessen Cache vollständig ist.
        /// </summary>
        private static void ScheduleGraphicsetRefresh(ActiveVariantResponse dto)
        {
            var preset = dto.DesignPreset
                ?? dto.Customization?.DesignPreset
                ?? "Germany";
            var graphicsPack = dto.GraphicsPackId;

            // The task is started and not awaited, so ApplyVariantIfValid returns before the
            // switch and the cache wait finish, and a failure only produces a warning.
            Task.Run(async () =>
            {
                try
                {
                    var manager = GraphicsetAccessor.Get();
                    await manager.TrySwitchGraphicsetAsync(graphicsPack, preset).ConfigureAwait(false);
                    await manager.WaitForFullCacheAsync(graphicsPack, preset).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // The logging call is guarded as well, so a logging failure cannot escape the
                    // background task.
                    try { Log.Warn("Graphicset refresh failed: {0}", ex.Message); } catch { }
                }
            });
        }

        public void ResetReveal() => RevealStep = 0;

        /// <summary>
        /// Übernimmt die vom Server gelieferte aktuelle Frage (inkl. Anzeigelevel) als "Snapshot".
        /// Diese Methode dient nur der Synchronisation – die eigentliche Fragelogik bleibt serverseitig.
        /// </summary>
        public void ApplyServerSnapshot(Question question, int levelIndex, int revealStep)
        {
            // Negative values from the server are clamped to zero.
            LevelIndex = Math.Max(0, levelIndex);
            RevealStep = Math.Max(0, revealStep);

            // A null question clears the response, but the clamped level and reveal step are still
            // applied.
            if (question == null)
            {
                CurrentResponse = null;
                return;
            }

            // Wrapped in a synthetic response so that CurrentQuestion works as it does for a
            // fetched response; Level is one-based, so LevelIndex 4 gives Level 5.
            CurrentResponse = new NextQuestionResponse
            {
                Ok = true,
                Question = question,
                Level = LevelIndex + 1,
                Session = SessionId
            };
        }

        public int RevealNext()
        {
            // Without a question nothing is revealed and 0 is returned; otherwise the step stops
            // at 5, and every later call keeps returning 5.
            if (CurrentQuestion == null) return 0;
            if (RevealStep < 5) RevealStep++;
            return RevealStep;
        }

        /// <summary>
        /// Übernimmt den vom Server gemeldeten Level-Index (nicht negativ).
        /// </summary>
        public void SetLevelIndexFromServer(int levelIndex)
        {
            LevelIndex = Math.Max(0, levelIndex);
        }

        /// <summary>
        /// Uses the same clamp; the new index is not compared with GetLevelCount.
        /// </summary>
        public void AdvanceLevel() => SetLevelIndexFromServer(LevelIndex + 1);

        /// <summary>
        /// Ordnet der GameEngine die vom Server zurückgegebene Session-ID nachträglich zu.
        /// </summary>
        public void SetServerSessionId(int sessionId)
        {
            // Zero or negative ids are ignored and the current session stays as it is.
            if (sessionId > 0)
            {
                SessionId = sessionId;
                IsServerSession = true;
                Log.Info("GameEngine.SetServerSessionId: Session-ID nachträglich gesetzt. SessionId={0}", sessionId);
            }
        }

        /// <summary>
        /// Setzt alle Flags und Pointer zurück und ordnet optional eine neue
        /// Session-ID zu.
        /// </summary>
        public void ResetRoundFromServer(int newSessionId)
        {
            // The session id is replaced only for a positive value; the rest of the round state,
            // including the lock and the used lifelines, is reset in every case.
            if (newSessionId > 0)
            {
                SessionId = newSessionId;
                IsServerSession = true;
            }

            VariantLocked = false;
            LevelIndex = 0;
            RevealStep = 0;
            FiftyFiftyUsed = false;
            CurrentResponse = null;

            _usedLifelines.Clear();
        }

        public int GetLevelCount()
        {
            // Returns 0 when no variant or no levels are loaded.
            if (ActiveVariant?.Levels == null || ActiveVariant.Levels.Length == 0) return 0;
            return ActiveVariant.Levels.Length;
        }

        public int GetCorrectAnswerIndex()
        {
            // A missing or unknown letter also yields 0, the same index as A.
            var correct = LetterToIndex(CurrentQuestion?.Correct); // "A".."D" -> 0..3
            return correct;
        }

        /// <summary>
        /// Disabled. 50:50 may only be computed serverside.
        /// </summary>
        public int[] ComputeFiftyFiftyElimination()
        {
            throw new NotSupportedException(
                "50:50 wird ausschließlich serverseitig berechnet.");
        }

        private static int LetterToIndex(string correct)
        {
            // Null is read as "A". Example: " b " is trimmed and upper-cased to "B", which gives
            // 1, and "E" gives 0.
            var c = (correct ?? "A").Trim().ToUpperInvariant();
            switch (c)
            {
                case "A": return 0;
                case "B": return 1;
                case "C": return 2;
                case "D": return 3;
                default: return 0;
            }
        }
    }

    /// <summary>
    /// Turns level data into the ladder the UI shows; each rung gets a zero-based index and a
    /// one-based normalized level.
    /// </summary>
    internal static class MoneyLadderBuilder
    {
        public static MoneyLadderLevel[] Build(VariantLevelDto[] levels, string currency)
        {
            if (levels == null || levels.Length == 0)
            {
                // Without levels a fixed 15-rung ladder is built in the given currency, or in €
                // when the currency is null. The leading 0 is skipped, the safety marks fall on
                // 500 and 16000 (indexes 4 and 9), and only 1000000 gets a display text.
                return new[]
                {
                    0, 50, 100, 200, 300, 500, 1000, 2000, 4000, 8000,
                    16000, 32000, 64000, 125000, 500000, 1000000
                }.Skip(1).Select((amt, idx) => new MoneyLadderLevel(
                    index: idx,
                    normalizedLevel: idx + 1,
                    amount: amt,
                    isSafety: (idx == 4 || idx == 9),
                    currency: currency ?? "€",
                    displayText: amt == 1_000_000 ? "€ 1 MILLION" : null,
                    payoutLabel: null)).ToArray();
            }

            var ordered = levels.OrderBy(l => l.LevelIndex).ToArray();

            // Rungs are numbered in LevelIndex order, and gaps or duplicates are not checked; for
            // example, LevelIndex values 3, 1, 2 become rungs 0, 1, 2 in sorted order. Any
            // non-zero IsSafety marks a safety rung.
            return ordered.Select((lvl, i) => new MoneyLadderLevel(
                index: i,
                normalizedLevel: i + 1,
                amount: lvl.Amount,
                isSafety: lvl.IsSafety != 0,
                currency: currency ?? "€",
                // The variant's display text wins; only for a euro (or missing)
                // currency does the top amount fall back to "€ 1 MILLION".
                displayText: !string.IsNullOrWhiteSpace(lvl.DisplayText)
                    ? lvl.DisplayText
                    : (lvl.Amount == 1_000_000 && IsEuroCurrency(currency)
                        ? "€ 1 MILLION"
                        : null),
                payoutLabel: lvl.PayoutLabel)).ToArray();
        }

        /// <summary>
        /// A blank currency counts as euro, matching the € fallback for null; otherwise only "€" or
        /// "EUR" in any letter case match after trimming, so " eur " is true.
        /// </summary>
        private static bool IsEuroCurrency(string currency)
        {
            if (string.IsNullOrWhiteSpace(currency)) return true;
            var trimmed = currency.Trim();
            return trimmed == "€" ||
                   trimmed.Equals("EUR", StringComparison.OrdinalIgnoreCase);
        }
    }
}
