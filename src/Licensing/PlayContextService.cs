/*
 * Decides whether the game may start by making up to three attempts to obtain both a bootstrap
 * with a playable package and a valid access token. LicenseService fills ClientBootstrapContext
 * and LicenseAccessContext, and this code then reads those contexts directly; no result is cached
 * here. The final failure message tells a missing token apart from a missing configuration.
 */
using System;
using System.Threading.Tasks;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Licensing
{
    /// <summary>
    /// Stellt sicher, dass für das Spielstart alle Server-Bootstrap-Daten vorhanden sind.
    /// </summary>
    public static class PlayContextService
    {
        public static async Task<PlayContextResult> EnsureReadyAsync(LicenseState? state)
        {
            if (state is null || string.IsNullOrWhiteSpace(state.Serial))
            {
                return PlayContextResult.Fail(
                    "Die gespeicherten Lizenzdaten sind unvollständig.\n\n" +
                    "Bitte starte das Spiel neu und melde dich erneut an.");
            }

            // A fresh instance, and with it a fresh HttpClient, on each call.
            var licenseService = new LicenseService();

            // Der Bootstrap wird nicht lokal zwischengespeichert. Es wird nur
            // der geschützte Login-Server nach den aktuellen Daten gefragt.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                // Both conditions must hold before the token is checked; a missing token then
                // triggers one refresh within the same attempt.
                if (await licenseService.TryEnsureBootstrapAsync(state).ConfigureAwait(false) &&
                    HasPlayableBootstrap())
                {
                    if (!LicenseAccessContext.HasValidToken)
                    {
                        await licenseService.TryRefreshAccessTokenAsync().ConfigureAwait(false);
                    }

                    // HasPlayableBootstrap is checked again because the refresh can have replaced
                    // the bootstrap, as a master refresh reloads it.
                    if (LicenseAccessContext.HasValidToken && HasPlayableBootstrap())
                    {
                        return PlayContextResult.Ok();
                    }
                }

                if (attempt < 2)
                {
                    // Waits 400 ms after the first attempt and 800 ms after the second. The third
                    // failure falls through without waiting, so the longest total pause is 1200
                    // ms.
                    await Task.Delay(400 * (attempt + 1)).ConfigureAwait(false);
                }
            }

            // After three failed attempts a missing token takes precedence; otherwise the
            // configuration is named as the cause.
            if (!LicenseAccessContext.HasValidToken)
            {
                return PlayContextResult.Fail(
                    "Der geschützte Serverzugang konnte nicht eingerichtet werden.\n\n" +
                    "Bitte stelle eine Internetverbindung her und starte das Spiel neu.");
            }

            return PlayContextResult.Fail(
                "Die Spielkonfiguration konnte nicht vom Server geladen werden.\n\n" +
                "Bitte prüfe deine Internetverbindung und starte das Spiel neu.");
        }

        /// <summary>
        /// Playable means at least one country group has a package that is enabled and has a
        /// positive VariantId. A null package array counts as empty.
        /// </summary>
        public static bool HasPlayableBootstrap()
        {
            var groups = ClientBootstrapContext.Current?.CountryGroups;
            if (groups is null || groups.Length == 0)
            {
                return false;
            }

            foreach (var group in groups)
            {
                var packages = group.Packages ?? Array.Empty<ClientBootstrapCountryPackage>();
                foreach (var package in packages)
                {
                    if (package.Enabled && package.VariantId > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
