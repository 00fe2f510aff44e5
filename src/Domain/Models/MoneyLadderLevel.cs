/*
 * One immutable rung of the money ladder. Its constructor fills in a default currency and tidies
 * the optional texts.
 */
namespace WerWirdMillionaer.Domain.Models
{
    public sealed class MoneyLadderLevel
    {
        public int Index { get; init; }
        public int DisplayLevel { get; init; }
        public int Amount { get; init; }
        public bool IsSafety { get; init; }
        public string CurrencySymbol { get; init; }

        /// <summary>
        /// Optional: Anzeigetext.
        /// </summary>
        public string? DisplayText { get; init; }

        /// <summary>
        /// Optional: Auszahlungsbezeichnung.
        /// </summary>
        public string? PayoutLabel { get; init; }

        public MoneyLadderLevel(
            int index,
            int normalizedLevel,
            int amount,
            bool isSafety,
            string currency,
            string? displayText = null,
            string? payoutLabel = null)
        {
            Index = index;
            DisplayLevel = normalizedLevel;
            Amount = amount;
            IsSafety = isSafety;
            // A null, empty or blank currency falls back to the euro sign, so CurrencySymbol is
            // never blank.
            CurrencySymbol = string.IsNullOrWhiteSpace(currency) ? "€" : currency;
            // Blank texts become null and other texts are trimmed, e.g. "  Gewinn " becomes
            // "Gewinn". PayoutLabel below follows the same rule.
            DisplayText = string.IsNullOrWhiteSpace(displayText) ? null : displayText.Trim();
            PayoutLabel = string.IsNullOrWhiteSpace(payoutLabel) ? null : payoutLabel.Trim();
        }
    }
}
