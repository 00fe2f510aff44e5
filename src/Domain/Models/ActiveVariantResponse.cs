/*
 * Maps the JSON answer about the active game variant onto settable classes for System.Text.Json.
 * The root response carries the variant header, its money levels, lifelines, design and graphics
 * fields, and a nested customization block. JsonPropertyName binds the snake-case wire names. In
 * two places a second wire name is routed into the same stored value, so either spelling fills one
 * property. The poll response and the customization meta carry their own revision, soundset and
 * design preset fields, next to the ones on the root response.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Domain.Models
{
    public sealed class ActiveVariantResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("variant")]
        public VariantDto? Variant { get; set; }

        [JsonPropertyName("levels")]
        public VariantLevelDto[]? Levels { get; set; }

        // API-Feldname historisch "money_levels", intern aber immer "Levels".
        // Wir lesen beides: primaeres "levels" + Fallback "money_levels".
        [JsonPropertyName("money_levels")]
        public VariantLevelDto[]? MoneyLevels
        {
            // Always returns null, so this property never holds data of its own and the levels are
            // read only through Levels.
            get => null;
            // System.Text.Json applies properties in document order, so whichever of "levels" and
            // "money_levels" comes later wins. A null or empty "money_levels" array is ignored and
            // leaves Levels untouched.
            set { if (value is { Length: > 0 }) Levels = value; }
        }

        [JsonPropertyName("lifelines")]
        public LifelineDto[]? Lifelines { get; set; }

        [JsonPropertyName("design_preset")]
        public string? DesignPreset { get; set; }

        [JsonPropertyName("design_tokens")]
        public Dictionary<string, string>? DesignTokens { get; set; }

        [JsonPropertyName("graphics_pack_id")]
        public string? GraphicsPackId { get; set; }

        [JsonPropertyName("graphics_manifest_url")]
        public string? GraphicsManifestUrl { get; set; }

        [JsonPropertyName("customization_revision")]
        public string? CustomizationRevision { get; set; }

        [JsonPropertyName("customization")]
        public VariantCustomizationMeta? Customization { get; set; }
    }

    public sealed class VariantDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("vkey")]
        public string? Key { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("currency")]
        public string? Currency { get; set; }
    }

    public sealed class VariantLevelDto
    {
        [JsonPropertyName("level_index")]
        public int LevelIndex { get; set; }

        [JsonPropertyName("amount")]
        public int Amount { get; set; }

        [JsonPropertyName("is_safety")]
        public int IsSafety { get; set; }

        [JsonPropertyName("display_text")]
        public string? DisplayText { get; set; }

        [JsonPropertyName("payout_label")]
        public string? PayoutLabel { get; set; }
    }

    public sealed class LifelineDto
    {
        [JsonPropertyName("lifeline_code")]
        public string? LifelineCode { get; set; }

        /// <summary>Alias fuer <c>lifeline_code</c>, gelesen aus <c>code</c>.</summary>
        [JsonPropertyName("code")]
        public string? CodeAlias
        {
            // Reading "code" writes straight into LifelineCode, so when both "code" and
            // "lifeline_code" are present, the one that appears later in the JSON wins.
            get => LifelineCode;
            set => LifelineCode = value;
        }

        /// <summary>
        /// Never null: a missing code yields an empty string, and Label returns this same value.
        /// </summary>
        [JsonIgnore]
        public string Code => LifelineCode ?? string.Empty;

        [JsonPropertyName("sort_order")]
        public int SortOrder { get; set; }

        [JsonIgnore]
        public int DisplayOrder => SortOrder;

        /// <summary>
        /// Always true, because no field of this class can switch a lifeline off.
        /// </summary>
        [JsonIgnore]
        public bool Enabled => true;

        [JsonIgnore]
        public string Label => Code;

        /// <summary>
        /// Kept as the raw JSON string and not parsed in this class.
        /// </summary>
        [JsonPropertyName("params_json")]
        public string? ParamsJson { get; set; }
    }

    public sealed class CustomizationPollResponse
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("variant_id")]
        public int VariantId { get; set; }

        [JsonPropertyName("revision")]
        public string? Revision { get; set; }

        [JsonPropertyName("soundset_id")]
        public string? SoundsetId { get; set; }

        [JsonPropertyName("design_preset")]
        public string? DesignPreset { get; set; }
    }

    public sealed class VariantCustomizationMeta
    {
        [JsonPropertyName("revision")]
        public string? Revision { get; set; }

        [JsonPropertyName("soundset_id")]
        public string? SoundsetId { get; set; }

        [JsonPropertyName("design_preset")]
        public string? DesignPreset { get; set; }

        [JsonPropertyName("design_tokens")]
        public Dictionary<string, string>? DesignTokens { get; set; }
    }
}
