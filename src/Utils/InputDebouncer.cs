/*
 * Lets only one async action run at a time: a call that arrives while another is running returns
 * false at once and is not queued. The action gets a token that cancels after the given timeout.
 * The busy flag is cleared when the action ends, even if it throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WerWirdMillionaer.Utils
{
    public sealed class InputDebouncer
    {
        private int _busy; // 0 = frei, 1 = Operation läuft

        public async Task<bool> RunAsync(Func<CancellationToken, Task> action, TimeSpan timeout)
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1)
                return false;

            var cts = new CancellationTokenSource(timeout);

            try
            {
                await action(cts.Token).ConfigureAwait(false);
                return true;
            }
            finally
            {
                cts.Dispose();
                Interlocked.Exchange(ref _busy, 0);
            }
        }
    }
}
