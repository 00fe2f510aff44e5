/*
 * Holds one launch-preparation step and raises PropertyChanged whenever its Hint or State is
 * assigned, so that bound views refresh. Title is fixed at construction and never notifies.
 */
using System.ComponentModel;

namespace WerWirdMillionaer.UI
{
    /// <summary>Ein Schritt der Startvorbereitung: Titel, Hinweis und Zustand; Änderungen werden gemeldet.</summary>
    public sealed class LaunchPrepareStep : INotifyPropertyChanged
    {
        private string _hint;
        /// <summary>
        /// A new step starts as Pending until its State is assigned.
        /// </summary>
        private LaunchStepState _state = LaunchStepState.Pending;

        public LaunchPrepareStep(string title, string hint)
        {
            Title = title;
            _hint = hint;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Title { get; }

        public string Hint
        {
            get => _hint;
            // The event fires on every assignment, even when the new text equals the old one.
            set { _hint = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Hint))); }
        }

        public LaunchStepState State
        {
            get => _state;
            // Like Hint, this notifies without comparing, so setting the same state again still
            // raises PropertyChanged.
            set { _state = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State))); }
        }
    }
}
