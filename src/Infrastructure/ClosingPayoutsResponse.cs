/*
 * DTOs for the closing-payouts reply: a list of entries, each with a contestant name and a
 * preformatted payout text, plus an optional support contact.
 */
using System;
using System.Text.Json.Serialization;

namespace WerWirdMillionaer.Infrastructure;

/// <summary>Abschluss-Auszahlungen (closing_payouts) je Kandidat samt Support-Kontakt.</summary>
public sealed class ClosingPayoutsResponse
{
    /// <summary>
    /// The empty defaults apply only when the key is absent; an explicit JSON null still sets null.
    /// </summary>
    [JsonPropertyName("entries")] public ClosingPayoutEntryDto[] Entries { get; set; } = Array.Empty<ClosingPayoutEntryDto>();
    [JsonPropertyName("support_contact")] public string? SupportContact { get; set; }
}

/// <summary>Eine Auszahlung: Kandidatenname und angezeigter Betrag.</summary>
public sealed class ClosingPayoutEntryDto
{
    [JsonPropertyName("contestant_name")] public string ContestantName { get; set; } = string.Empty;
    [JsonPropertyName("payout_display")] public string PayoutDisplay { get; set; } = string.Empty;
}
