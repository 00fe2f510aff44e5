using System.Windows.Input;
using WerWirdMillionaer.Controls;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.Infrastructure
{
    /// <summary>
    /// Tasteneingabe des Kandidaten in der Auswahlrunde: A–D ergänzen die Reihenfolge,
    /// Rücktaste nimmt den letzten Buchstaben zurück, Enter schickt vier Buchstaben ab.
    /// </summary>
    public sealed class FastestFingerController
    {
        private readonly GameBoard _board;
        private string _order = string.Empty;
        private long _round;
        private int _sessionId;

        public FastestFingerController(GameBoard board) => _board = board;

        public bool IsActive { get; private set; }

        /// <summary>
        /// Öffnet die Eingabe für die Runde <paramref name="round"/> der Session <paramref name="sessionId"/>;
        /// dieselbe Runde behält ihre getippte Reihenfolge und bleibt nach dem Abschicken zu.
        /// </summary>
        public void BeginListening(long round = 0, int sessionId = 0)
        {
            if (round > 0 && round == _round)
                return;
            _round = round;
            _sessionId = sessionId;
            _order = string.Empty;
            IsActive = true;
            ShowOrder();
        }

        public void HandleKey(Key key)
        {
            if (!IsActive)
                return;

            if (key is Key.A or Key.B or Key.C or Key.D)
            {
                var letter = key.ToString();
                if (_order.Length < 4 && !_order.Contains(letter, StringComparison.Ordinal))
                    _order += letter;
            }
            else if (key == Key.Back && _order.Length > 0)
            {
                _order = _order[..^1];
            }
            else if (key == Key.Enter && _order.Length == 4)
            {
                IsActive = false;
                var sessionId = _sessionId > 0 ? _sessionId : GamePresenterAccessor.TryGet()?.CurrentSessionId ?? 0;
                var api = KeyBindingConfig.FastestFingerApi;
                if (sessionId > 0 && api != null)
                    _ = api.SubmitOrderAsync(sessionId, _order);
            }

            ShowOrder();
        }

        public void ClearFfUiState()
        {
            IsActive = false;
            _order = string.Empty;
            _board.HideFastestFingerOverlays();
        }

        // Reached from the presenter's poll too (off the UI thread): set on the board's dispatcher.
        private void ShowOrder()
        {
            var order = _order;
            _board.Dispatcher.RunOnUi(() => _board.FFStatusText.Text = order);
        }
    }

    public static class FastestFingerControllerAccessor
    {
        private static FastestFingerController? _controller;

        public static void Set(FastestFingerController controller) => _controller = controller;

        public static FastestFingerController? TryGet() => _controller;
    }
}
