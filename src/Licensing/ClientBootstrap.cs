/*
 * Holds the server-sent license bootstrap in static state and answers questions about it: which
 * modes the license allows, which country package and country belong to a variant id, and which
 * rule family a variant uses. Apply stores the bootstrap and, when one is given, passes its API
 * and site URLs and its update channel to the endpoint and update-channel utilities. Clear only
 * drops the stored data. Rule-family lookups use a matching country package first and fall back to
 * high-speed tokens in the variant key or name. The other classes are plain data holders for the
 * bootstrap.
 */
using System;
using System.Collections.Generic;

namespace WerWirdMillionaer.Licensing
{
    public static class ClientBootstrapContext
    {
        /// <summary>
        /// Family ids returned by GetRuleFamilyForVariant; tv_2026 is the fallback for anything not
        /// recognised as high speed.
        /// </summary>
        public const string RuleFamilyTv2026 = "tv_2026";
        public const string RuleFamilyHighSpeed = "high_speed";

        /// <summary>
        /// Null until Apply receives a bootstrap; while it is null, every lookup below returns its
        /// not-found value.
        /// </summary>
        public static ClientBootstrap? Current { get; private set; }
        public static string DisplayName { get; private set; } = string.Empty;

        /// <summary>
        /// A null bootstrap clears Current and DisplayName but makes no endpoint or update-channel
        /// call.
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

        /// <summary>
        /// Unlike Apply, this does not call the endpoint or update-channel utilities.
        /// </summary>
        public static void Clear()
        {
            Current = null;
            DisplayName = string.Empty;
        }

        /// <summary>
        /// A blank mode, a missing bootstrap or an empty mode list all deny. Otherwise matching
        /// ignores case, so "SERVER_GAME" matches "server_game".
        /// </summary>
        public static bool IsModeAllowed(string modeId)
        {
            if (string.IsNullOrWhiteSpace(modeId))
            {
                return false;
            }

            if (Current?.AllowedModes == null || Current.AllowedModes.Length == 0)
            {
                return false;
            }

            return Array.Exists(Current.AllowedModes, m =>
                string.Equals(m, modeId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Ids of 0 or below never match. Groups and their packages are searched in order, and the
        /// first package with the id wins; a group with null Packages is skipped.
        /// </summary>
        public static ClientBootstrapCountryPackage? FindPackageByVariantId(int variantId)
        {
            if (variantId <= 0 || Current?.CountryGroups == null)
            {
                return null;
            }

            foreach (ClientBootstrapCountryGroup group in Current.CountryGroups)
            {
                foreach (ClientBootstrapCountryPackage package in group.Packages ?? Array.Empty<ClientBootstrapCountryPackage>())
                {
                    if (package.VariantId == variantId)
                    {
                        return package;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Same search as FindPackageByVariantId, but returns the Country of the group that holds
        /// the first matching package.
        /// </summary>
        public static string? GetCountryCodeForVariant(int variantId)
        {
            if (variantId <= 0 || Current?.CountryGroups == null)
            {
                return null;
            }

            foreach (ClientBootstrapCountryGroup group in Current.CountryGroups)
            {
                foreach (ClientBootstrapCountryPackage package in group.Packages ?? Array.Empty<ClientBootstrapCountryPackage>())
                {
                    if (package.VariantId == variantId)
                    {
                        return group.Country;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A known package decides alone through its RuleFamily, ignoring case. Key and name are
        /// consulted only when no package has the id.
        /// </summary>
        public static bool IsHighSpeedVariant(int variantId, string? variantKey = null, string? variantName = null)
        {
            ClientBootstrapCountryPackage? pkg = FindPackageByVariantId(variantId);
            if (pkg != null)
            {
                return string.Equals(pkg.RuleFamily, RuleFamilyHighSpeed, StringComparison.OrdinalIgnoreCase);
            }

            return LooksLikeHighSpeed(variantKey, variantName);
        }

        /// <summary>
        /// With an anchor, a variant is eligible when it has the same rule family as the anchor.
        /// The anchor is looked up by id only, so an anchor without a package counts as tv_2026.
        /// Without an anchor, any variant that is not high speed is eligible.
        /// </summary>
        public static bool IsRulesAreaEligibleVariant(
            int variantId,
            string? variantKey = null,
            string? variantName = null,
            int anchorVariantId = 0)
        {
            if (anchorVariantId > 0)
            {
                string anchorFamily = GetRuleFamilyForVariant(anchorVariantId);
                string candidateFamily = GetRuleFamilyForVariant(variantId, variantKey, variantName);
                return string.Equals(anchorFamily, candidateFamily, StringComparison.OrdinalIgnoreCase);
            }

            return !IsHighSpeedVariant(variantId, variantKey, variantName);
        }

        /// <summary>
        /// A package's non-blank RuleFamily is returned as stored. A package with a blank family
        /// goes through IsHighSpeedVariant, which reads that blank family and so yields tv_2026.
        /// Only with no package do key and name matter: id 0 with key "HS-High-Speed" gives
        /// high_speed.
        /// </summary>
        public static string GetRuleFamilyForVariant(
            int variantId,
            string? variantKey = null,
            string? variantName = null)
        {
            ClientBootstrapCountryPackage? pkg = FindPackageByVariantId(variantId);
            if (pkg != null && !string.IsNullOrWhiteSpace(pkg.RuleFamily))
            {
                return pkg.RuleFamily;
            }

            return IsHighSpeedVariant(variantId, variantKey, variantName)
                ? RuleFamilyHighSpeed
                : RuleFamilyTv2026;
        }

        /// <summary>
        /// Both inputs are lowered with the invariant culture and searched ordinally for any of the
        /// four spellings. All tokens are lowercase, so the input's case does not matter, and null
        /// counts as empty.
        /// </summary>
        private static bool LooksLikeHighSpeed(string? variantKey, string? variantName)
        {
            string key = (variantKey ?? string.Empty).ToLowerInvariant();
            string name = (variantName ?? string.Empty).ToLowerInvariant();
            string[] hsTokens =
            {
                RuleFamilyHighSpeed,
                "highspeed",
                "high speed",
                "high-speed"
            };

            foreach (string token in hsTokens)
            {
                if (key.Contains(token, StringComparison.Ordinal) || name.Contains(token, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public sealed class ClientBootstrapVariant
    {
        public int Id { get; set; }
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
    }

    public sealed class ClientBootstrapCountryPackage
    {
        public int VariantId { get; set; }
        public bool Enabled { get; set; }
        public bool IsDefault { get; set; }
        public string PackageKey { get; set; } = string.Empty;
        public string MenuLabel { get; set; } = string.Empty;
        public string IconResourceKey { get; set; } = string.Empty;
        public string RuleFamily { get; set; } = string.Empty;
        public string VariantKey { get; set; } = string.Empty;
        public string VariantName { get; set; } = string.Empty;
        public string SoundsetId { get; set; } = string.Empty;
        public string DesignPreset { get; set; } = string.Empty;
    }

    public sealed class ClientBootstrapCountryGroup
    {
        public string Country { get; set; } = string.Empty;
        public string CountryLabel { get; set; } = string.Empty;
        public string IconResourceKey { get; set; } = string.Empty;
        public ClientBootstrapCountryPackage[] Packages { get; set; } = Array.Empty<ClientBootstrapCountryPackage>();
    }

    public sealed class ClientBootstrap
    {
        /// <summary>
        /// Modes allowed for this license, e.g. ["local_game","server_game","server_admin"].
        /// </summary>
        public string[] AllowedModes { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Current client-visible game variant returned by the server.
        /// </summary>
        public int ActiveVariantId { get; set; }
        public string ActiveVariantKey { get; set; } = string.Empty;
        public string ActiveVariantName { get; set; } = string.Empty;
        public bool VariantSelectionEnabled { get; set; }
        public ClientBootstrapVariant[] AvailableVariants { get; set; } = Array.Empty<ClientBootstrapVariant>();
        /// <summary>
        /// Source for every variant-package lookup in ClientBootstrapContext.
        /// </summary>
        public ClientBootstrapCountryGroup[] CountryGroups { get; set; } = Array.Empty<ClientBootstrapCountryGroup>();

        public string ActiveSoundsetId { get; set; } = string.Empty;
        public string[] AvailableSoundsetIds { get; set; } = Array.Empty<string>();

        public string DesignPreset { get; set; } = string.Empty;
        public Dictionary<string, string> DesignTokens { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Defaults to true, so an update check is required unless this is set to false.
        /// </summary>
        public bool UpdatesCheckRequired { get; set; } = true;

        /// <summary>Update platform: windows | android | all.</summary>
        public string UpdatePlatform { get; set; } = "windows";

        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Two devices per platform unless the value is set.
        /// </summary>
        public int DeviceLimitPerPlatform { get; set; } = 2;

        /// <summary>API base URL provided by the server.</summary>
        public string ApiBaseUrl { get; set; } = string.Empty;

        /// <summary>Site base URL provided by the server.</summary>
        public string SiteBaseUrl { get; set; } = string.Empty;

        /// <summary>Default update channel.</summary>
        public string UpdateChannel { get; set; } = "release";

        /// <summary>
        /// Tier "normal" unless the value is set.
        /// </summary>
        public string LicenseTier { get; set; } = "normal";
    }
}
