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

        public FastestFingerController(GameBoard board) => _board = board;

        public bool IsActive { get; private set; }

        public void BeginListening()
        {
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
                var presenter = GamePresenterAccessor.TryGet();
                var api = KeyBindingConfig.FastestFingerApi;
                if (presenter != null && api != null)
                    _ = api.SubmitOrderAsync(presenter.CurrentSessionId, _order);
            }

            ShowOrder();
        }

        public void ClearFfUiState()
        {
            IsActive = false;
            _order = string.Empty;
            _board.HideFastestFingerOverlays();
        }

        private void ShowOrder() => _board.FFStatusText.Text = _order;
    }

    public static class FastestFingerControllerAccessor
    {
        private static FastestFingerController? _controller;

        public static void Set(FastestFingerController controller) => _controller = controller;

        public static FastestFingerController? TryGet() => _controller;
    }
}
