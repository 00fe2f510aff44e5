/*
 * Holds the host, contestant and audience windows and lists them, or their stage displays, in that
 * fixed order. Both lists are iterators that read the properties anew on each enumeration, so one
 * loop can address all three screens.
 */
using System.Collections.Generic;
using System.Windows;
using WerWirdMillionaer.Presentation;

namespace WerWirdMillionaer.UI
{
    public sealed class ScreenRegistry
    {
        public Host Host { get; }
        public Contestant Contestant { get; }
        public Audience Audience { get; }

        public ScreenRegistry(Host host, Contestant contestant, Audience audience)
        {
            Host = host;
            Contestant = contestant;
            Audience = audience;
        }

        public IEnumerable<Window> Windows
        {
            get
            {
                yield return Host;
                yield return Contestant;
                yield return Audience;
            }
        }

        public IEnumerable<IStageDisplayView> Displays
        {
            get
            {
                yield return Host.Display;
                yield return Contestant.Display;
                yield return Audience.Display;
            }
        }
    }
}
