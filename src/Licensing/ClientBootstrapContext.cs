/*
 * Keeps the bootstrap object the server last sent in static state and answers questions about it:
 * which modes are allowed, which country package and country belong to a variant id, and which
 * rule family a variant follows. Apply stores the object and forwards its URLs and update channel
 * to Utils, and Clear drops it. Every query reads Current, so until Apply has run with a non-null
 * bootstrap they return null, false or a fallback family. A variant's rule family comes from its
 * matching package when that package names one, otherwise from a text match on the variant key and
 * name.
 */
using System;

namespace WerWirdMillionaer.Licensing;

/// <summary>
/// Client context from the server bootstrap data.
/// </summary>
public static class ClientBootstrapContext
{
    /// <summary>
    /// The two rule family values the code compares against; every comparison with them is
    /// case-insensitive.
    /// </summary>
    public const string RuleFamilyTv2026 = "tv_2026";
    public const string RuleFamilyHighSpeed = "high_speed";

    public static ClientBootstrap? Current { get; private set; }
    public static string DisplayName { get; private set; } = string.Empty;

    /// <summary>
    /// A null bootstrap empties Current and DisplayName like Clear does, but makes no Utils calls.
    /// </summary>
    public static void Apply(ClientBootstrap? bootstrap)
    {
        Current = bootstrap;
        DisplayName = bootstrap?.DisplayName ?? string.Empty;
        if (bootstrap != null)
        {
            Utils.ApiEndpoints.ApplyFromServer(bootstrap.ApiBaseUrl, bootstrap.SiteBaseUrl);
            Utils.UpdateChannelStore.LoadPersistedChannel(bootstrap.UpdateChannel);
        }
    }

    public static void Clear()
    {
        Current = null;
        DisplayName = string.Empty;
    }

    public static bool IsModeAllowed(string? modeId)
    {
        if (string.IsNullOrWhiteSpace(modeId))
            return false;
        // A missing or empty list denies every mode instead of allowing all of them.
        if (Current?.AllowedModes == null || Current.AllowedModes.Length == 0)
            return false;

        return Array.Exists(
            Current.AllowedModes,
            m => string.Equals(m, modeId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Ids of zero or below never match. Groups and packages are scanned in order and the first
    /// package with the id wins, so a duplicate id in a later group is never returned; the
    /// package's Enabled flag is not checked.
    /// </summary>
    public static ClientBootstrapCountryPackage? FindPackageByVariantId(int variantId)
    {
        if (variantId <= 0 || Current?.CountryGroups == null)
            return null;

        foreach (var group in Current.CountryGroups)
        {
            foreach (var pkg in group.Packages ?? Array.Empty<ClientBootstrapCountryPackage>())
            {
                if (pkg.VariantId == variantId)
                    return pkg;
            }
        }

        return null;
    }

    /// <summary>
    /// Same scan as FindPackageByVariantId, but returns the Country code of the group that holds
    /// the match.
    /// </summary>
    public static string? GetCountryCodeForVariant(int variantId)
    {
        if (variantId <= 0 || Current?.CountryGroups == null)
            return null;

        foreach (var group in Current.CountryGroups)
        {
            foreach (var pkg in group.Packages ?? Array.Empty<ClientBootstrapCountryPackage>())
            {
                if (pkg.VariantId == variantId)
                    return group.Country;
            }
        }

        return null;
    }

    /// <summary>
    /// A known package decides by its RuleFamily alone; the key and name are only consulted when no
    /// package has this id.
    /// </summary>
    public static bool IsHighSpeedVariant(int variantId, string? variantKey = null, string? variantName = null)
    {
        var pkg = FindPackageByVariantId(variantId);
        if (pkg != null)
        {
            return string.Equals(pkg.RuleFamily, RuleFamilyHighSpeed, StringComparison.OrdinalIgnoreCase);
        }

        return LooksLikeHighSpeed(variantKey, variantName);
    }

    /// <summary>
    /// Rules-Area nur für die anchor-Variante (anchorVariantId > 0), z.B. tv_2026.
    /// Andere Länderpakete bleiben spielbar, nutzen aber nicht deren Rules-Daten.
    /// </summary>
    public static bool IsRulesAreaEligibleVariant(int variantId, string? variantKey = null, string? variantName = null,
        int anchorVariantId = 0)
    {
        // Example: anchor 5 whose package family is tv_2026, and variant 9 that has no package but
        // is keyed "quiz_high_speed", give tv_2026 against high_speed, so the result is false. The
        // anchor is resolved without key or name, so an anchor without a package falls back to
        // tv_2026.
        if (anchorVariantId > 0)
        {
            var anchorFamily = GetRuleFamilyForVariant(anchorVariantId);
            var variantFamily = GetRuleFamilyForVariant(variantId, variantKey, variantName);
            return string.Equals(anchorFamily, variantFamily, StringComparison.OrdinalIgnoreCase);
        }

        // Without an anchor, every variant except the high speed ones is eligible.
        return !IsHighSpeedVariant(variantId, variantKey, variantName);
    }

    public static string GetRuleFamilyForVariant(int variantId, string? variantKey = null, string? variantName = null)
    {
        var pkg = FindPackageByVariantId(variantId);
        if (pkg != null && !string.IsNullOrWhiteSpace(pkg.RuleFamily))
            return pkg.RuleFamily!;

        // Reached for unknown ids and for packages with a blank RuleFamily; the latter compare
        // blank to high_speed in IsHighSpeedVariant and so resolve to tv_2026.
        return IsHighSpeedVariant(variantId, variantKey, variantName) ? RuleFamilyHighSpeed : RuleFamilyTv2026;
    }

    private static bool LooksLikeHighSpeed(string? variantKey, string? variantName)
    {
        var keyText = (variantKey ?? string.Empty).ToLowerInvariant();
        var nameText = (variantName ?? string.Empty).ToLowerInvariant();
        // Each token is checked as an ordinal substring of the lowercased text, so a name such as
        // "Turbo High-Speed Edition" matches through "high-speed".
        foreach (var token in new[] { RuleFamilyHighSpeed, "highspeed", "high speed", "high-speed" })
        {
            if (keyText.Contains(token, StringComparison.Ordinal) || nameText.Contains(token, StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}
