/*
 * Writes diagnostic log lines that trace the audience lifeline from the host through the game
 * board to the presenter screen. Every line starts with "AudienceLifeline", so the whole trace can
 * be filtered as one. Each method wraps its logging call in a catch-all, so a failing log sink
 * never breaks the game flow that calls it.
 */
using System;
using WerWirdMillionaer.Infrastructure;
using WerWirdMillionaer.UI;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer
{
    /// <summary>
    /// Diagnose: Publikumsjoker-Lifecycle Host → Blatt → Screen (+ Fehlstellen loggen).
    /// </summary>
    internal static class AudienceLifelineTrace
    {
        public static void Step(string message)
        {
            try
            {
                Log.Info("AudienceLifeline {0}", message);
            }
            catch
            {
                // Log-Sink nicht verfuegbar
            }
        }

        /// <summary>
        /// Logs at error level with the exception attached; the stage is built into the message,
        /// e.g. stage "parse" logs "AudienceLifeline parse failed".
        /// </summary>
        public static void Fail(string stage, Exception ex)
        {
            try
            {
                Log.Error($"AudienceLifeline {stage} failed", ex);
            }
            catch
            {
                // Log-Sink nicht verfuegbar
            }
        }

        /// <summary>
        /// Takes the raw server state together with the caller's resolved phase and UI phase, so a
        /// single line shows where they disagree. The action names what the caller does with that
        /// state.
        /// </summary>
        public static void State(
            string source,
            ServerGameState state,
            string resolvedPhase,
            string? uiPhase,
            AudienceResult? result,
            string action)
        {
            try
            {
                // Percentages are joined with no spaces, e.g. 40, 30, 20, 10 gives "40,30,20,10".
                // A null result, a null array or an empty array all log "-".
                var bars = result?.Percents is { Length: > 0 } p
                    ? string.Join(",", p)
                    : "-";
                // The payload is summarised by the parser rather than dumped raw, keeping the line
                // to one readable entry.
                var payload = AudienceLifelineUiParser.DescribePayload(state.LifelinePayload);
                Log.Info(
                    "AudienceLifeline [{0}] action={1} gamePhase={2} subphase={3} resolved={4} uiPhase={5} "
                    + "active={6} percents={7} payload={8}",
                    source,
                    action,
                    state.Phase ?? "-",
                    state.LifelineSubphase ?? "-",
                    resolvedPhase,
                    uiPhase,
                    state.LifelineActive ?? "-",
                    bars,
                    payload);
            }
            catch
            {
                // Log-Sink nicht verfuegbar
            }
        }

        public static void Board(string action, string detail)
        {
            try
            {
                Log.Info("AudienceLifeline [GameBoard] {0} {1}", action, detail);
            }
            catch
            {
                // ignore
            }
        }

        public static void Presenter(string action, string detail)
        {
            try
            {
                Log.Info("AudienceLifeline [Presenter] {0} {1}", action, detail);
            }
            catch
            {
                // ignore
            }
        }
    }
}
