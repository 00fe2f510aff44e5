using System;
using System.Windows.Threading;

namespace WerWirdMillionaer.Utils
{
    /// <summary>For the boards, which the presenters reach after their HTTP awaits, off the UI thread.</summary>
    internal static class DispatcherExtensions
    {
        /// <summary>Runs the action now on the dispatcher's thread, else queues it there (queued calls keep their order).</summary>
        public static void RunOnUi(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }
    }
}
