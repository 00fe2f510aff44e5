/*
 * Plain property bags that describe the client bootstrap. ClientBootstrap holds variant lists,
 * country groups with their packages, sound sets, design settings, update and licensing values,
 * and the API and site base URLs. ClientBootstrapContext reads CountryGroups, AllowedModes,
 * DisplayName, ApiBaseUrl, SiteBaseUrl and UpdateChannel. Strings and arrays start empty, so a new
 * instance holds no nulls until a setter assigns one.
 */
using System;

namespace WerWirdMillionaer.Licensing;

public sealed class ClientBootstrapVariant
{
    public int Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}

public sealed class ClientBootstrapCountryPackage
{
    public string PackageKey { get; set; } = string.Empty;
    /// <summary>
    /// Links the package to a variant; ClientBootstrapContext finds packages by comparing this
    /// field with a variant id.
    /// </summary>
    public int VariantId { get; set; }
    public string MenuLabel { get; set; } = string.Empty;
    /// <summary>
    /// Compared case-insensitively with "tv_2026" and "high_speed"; when blank,
    /// ClientBootstrapContext resolves this package's variant to tv_2026.
    /// </summary>
    public string RuleFamily { get; set; } = string.Empty;
    public string VariantKey { get; set; } = string.Empty;
    public string VariantName { get; set; } = string.Empty;
    public string SoundsetId { get; set; } = string.Empty;
    public string DesignPreset { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public bool IsDefault { get; set; }
}

public sealed class ClientBootstrapCountryGroup
{
    public string Country { get; set; } = string.Empty;
    public string CountryLabel { get; set; } = string.Empty;
    public ClientBootstrapCountryPackage[] Packages { get; set; } = Array.Empty<ClientBootstrapCountryPackage>();
}

public sealed class ClientBootstrap
{
    public int ActiveVariantId { get; set; }
    public string ActiveVariantKey { get; set; } = string.Empty;
    public string ActiveVariantName { get; set; } = string.Empty;
    public bool VariantSelectionEnabled { get; set; }
    public ClientBootstrapVariant[] AvailableVariants { get; set; } = Array.Empty<ClientBootstrapVariant>();
    public ClientBootstrapCountryGroup[] CountryGroups { get; set; } = Array.Empty<ClientBootstrapCountryGroup>();
    public string ActiveSoundsetId { get; set; } = string.Empty;
    public string[] AvailableSoundsetIds { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Unlike most properties, these have non-empty defaults that stay in effect when nothing
    /// assigns them: design preset "Germany", update check required, platform "windows", two
    /// devices per platform, channel "release" and tier "normal".
    /// </summary>
    public string DesignPreset { get; set; } = "Germany";
    public System.Collections.Generic.Dictionary<string, string> DesignTokens { get; set; } = new();
    public bool UpdatesCheckRequired { get; set; } = true;
    public string UpdatePlatform { get; set; } = "windows";
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// An empty array makes IsModeAllowed refuse every mode.
    /// </summary>
    public string[] AllowedModes { get; set; } = Array.Empty<string>();
    public int DeviceLimitPerPlatform { get; set; } = 2;
    public string ApiBaseUrl { get; set; } = string.Empty;
    public string SiteBaseUrl { get; set; } = string.Empty;
    public string UpdateChannel { get; set; } = "release";
    public string LicenseTier { get; set; } = "normal";
}
