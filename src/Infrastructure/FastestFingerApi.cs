/*
 * Sends the fastest-finger answer order as an "ff_answer" intent with an "answer" field through
 * its own HttpGameStateClient.
 */
namespace WerWirdMillionaer.Infrastructure
{
    /// <summary>Schickt die Reihenfolge der Auswahlrunde als Intent an die Server-Session.</summary>
    public sealed class FastestFingerApi
    {
        private readonly HttpGameStateClient _client = new();

        public async Task<bool> SubmitOrderAsync(int sessionId, string order)
        {
            var result = await _client.SendIntentAsync(
                sessionId, "ff_answer", new Dictionary<string, object?> { ["answer"] = order }).ConfigureAwait(false);
            // Success only when a reply arrives with Ok true; a null reply counts as failure, and
            // exceptions from the send are passed on to the caller.
            return result?.Ok == true;
        }
    }
}
