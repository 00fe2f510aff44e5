/*
 * Fills a prize ladder and a row of lifelines from any DTO objects, reading their properties by
 * reflection under several possible names. ConfigureMoneyLadder turns ladder items into RowVM
 * entries sorted highest level first. Highlight marks the won rows and ApplyHighSpeedTimeBlock
 * marks a range of levels with one label. Because all three work on the same Rows collection,
 * highlight and time block must be applied again after each rebuild of the ladder. SetLifelines
 * fills Lifelines, which the other lifeline methods then look up by code or by position.
 * ApplyTheme swaps colour brushes, and the view models raise per-flag change events, so single
 * rows update in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace WerWirdMillionaer.Controls
{
    public partial class MoneyTreeView : UserControl, INotifyPropertyChanged
    {
        public MoneyTreeView()
        {
            InitializeComponent();
            // Bindings resolve against the control itself, and this replaces any DataContext
            // inherited from the parent.
            DataContext = this;
            // Fifteen blank rows give the ladder its shape before any data arrives.
            EnsureDefaultEmptyRows();
        }

        // =========================
        // ✅ Bindable Collections
        // =========================
        public ObservableCollection<RowVM> Rows { get; } = new();

        public ObservableCollection<LifelineVM> Lifelines { get; } = new();

        /// <summary>
        /// This value is computed from the count, so every method that changes Lifelines must also
        /// raise a change for this property.
        /// </summary>
        public Visibility LifelinesVisible => Lifelines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        public event PropertyChangedEventHandler? PropertyChanged;

        // =========================
        // ✅ Money-Tree aus Ladder-DTOs füllen
        // =========================
        public void ConfigureMoneyLadder(Array ladderLevels)
        {
            // Null or empty input falls back to the fifteen blank rows, and that reset also clears
            // Lifelines.
            if (ladderLevels == null || ladderLevels.Length == 0)
            {
                EnsureDefaultEmptyRows();
                return;
            }

            Rows.Clear();

            foreach (var item in ladderLevels.Cast<object>())
            {
                var engineIndex = TryGetInt(item, "Index", "LevelIndex", "Idx", "EngineIndex");
                var displayLevel = TryGetInt(item, "DisplayLevel", "Display", "LevelNumber", "LevelNo", "ShownLevel", "Level");
                // A display level of zero or less counts as missing. An item with only Index = 4
                // gets display level 5, and one with only Level = 7 gets engine index 6. An item
                // with neither takes the next position, so a third such item gets level 3 and
                // engine index 2.
                if (displayLevel <= 0)
                    displayLevel = engineIndex >= 0 ? engineIndex + 1 : Rows.Count + 1;
                if (engineIndex < 0)
                    engineIndex = Math.Max(0, displayLevel - 1);

                var isSafety = TryGetBool(item, "IsSafetyNet", "SafetyNet", "IsSafety", "IsSafe", "IsMilestone", "IsCheckpoint");

                var amountText = TryGetMoneyText(item);

                // These plain properties raise no change events, so they must be final before the
                // row is shown. Only the empty, won and time-block flags notify later.
                Rows.Add(new RowVM
                {
                    Level = displayLevel,
                    EngineIndex = engineIndex,
                    LevelText = displayLevel.ToString(CultureInfo.InvariantCulture),
                    AmountText = amountText,
                    IsSafetyNet = isSafety,
                    IsTopPrize = false,
                    IsEmpty = string.IsNullOrWhiteSpace(amountText),
                    IsWon = false,
                    IsLastWon = false,
                });
            }

            // Top-Prize markieren (höchstes Level)
            if (Rows.Count > 0)
            {
                // If several rows share the highest level, only the first in input order is marked
                // as the top prize.
                var maxLevel = Rows.Max(r => r.Level);
                var top = Rows.FirstOrDefault(r => r.Level == maxLevel);
                if (top != null) top.IsTopPrize = true;
            }

            // Anzeige: meist 15 oben -> 1 unten
            var ordered = Rows.OrderByDescending(r => r.Level).ToList();
            // Rows is refilled rather than replaced because it is a get-only collection held by
            // the bindings. OrderByDescending is stable, so rows with equal levels keep their
            // input order.
            Rows.Clear();
            foreach (var r in ordered) Rows.Add(r);

            OnPropertyChanged(nameof(Rows));
        }

        // =========================
        // ✅ Teilnahme: letzten gewonnenen Level highlighten
        // =========================
        public void Highlight(int engineIndexOrLevel)
        {
            // Both flags are cleared first, so every early return below leaves no stale highlight
            // from an earlier call.
            foreach (var r in Rows) r.IsLastWon = false;
            foreach (var r in Rows) r.IsWon = false;

            if (Rows.Count == 0)
            {
                OnPropertyChanged(nameof(Rows));
                return;
            }

            if (engineIndexOrLevel < 0)
            {
                OnPropertyChanged(nameof(Rows));
                return;
            }

            // Rows built from ladder data always have EngineIndex 0 or more, while the default
            // blank rows all have -1. So maxEngine is -1 only for the blank ladder.
            var maxEngine = Rows.Max(r => r.EngineIndex);

            // The argument counts as an engine index when it lies in 0..maxEngine, and as a
            // display level otherwise. With engine indexes 0..14, Highlight(4) picks EngineIndex 4
            // (level 5), and Highlight(20) searches for level 20 and finds nothing.
            var byEngine = maxEngine >= 0 && engineIndexOrLevel >= 0 && engineIndexOrLevel <= maxEngine;
            RowVM? target = null;
            if (byEngine)
            {
                target = Rows.FirstOrDefault(r => r.EngineIndex == engineIndexOrLevel);
            }
            else
            {
                target = Rows.FirstOrDefault(r => r.Level == engineIndexOrLevel);
                // As a last resort the argument is a position in Rows. Rows is sorted highest
                // level first, so index 0 is the top row, not level 1.
                if (target == null && engineIndexOrLevel >= 0 && engineIndexOrLevel < Rows.Count)
                    target = Rows[engineIndexOrLevel];
            }

            if (target == null)
            {
                OnPropertyChanged(nameof(Rows));
                return;
            }

            target.IsLastWon = true;

            // Every row up to and including the target counts as won. For example, a target with
            // EngineIndex 4 marks engine indexes 0 to 4, which are levels 1 to 5.
            if (maxEngine >= 0)
            {
                var lastEngine = target.EngineIndex;
                foreach (var row in Rows.Where(r => r.EngineIndex >= 0 && r.EngineIndex <= lastEngine))
                    row.IsWon = true;
            }
            else
            {
                // On the blank ladder rows are compared by display level instead, so Highlight(3)
                // marks levels 1 to 3.
                var lastLevel = target.Level;
                foreach (var row in Rows.Where(r => r.Level <= lastLevel))
                    row.IsWon = true;
            }

            OnPropertyChanged(nameof(Rows));
        }

        public void ApplyHighSpeedTimeBlock(bool visible, int levelFrom, int levelTo, string label)
        {
            // A non-positive or reversed range hides the block instead of throwing. For example,
            // levelFrom 6 with levelTo 5 clears the block on every row.
            if (levelFrom <= 0 || levelTo <= 0 || levelFrom > levelTo)
                visible = false;

            var safeLabel = label ?? string.Empty;
            foreach (var row in Rows)
            {
                // Every row is rewritten, so each call replaces the previous block completely.
                row.IsTimeBlockHighlighted = visible && row.Level >= levelFrom && row.Level <= levelTo;
                // The label goes only on the levelTo row, which is the top row of the block in the
                // descending list. A range of 1 to 5 highlights five rows and labels level 5.
                row.ShowTimeBlockLabel = visible && row.Level == levelTo;
                row.TimeBlockLabelText = row.ShowTimeBlockLabel ? safeLabel : string.Empty;
            }

            OnPropertyChanged(nameof(Rows));
        }

        // =========================
        // ✅ Lifelines (Code-only) aus DTOs setzen
        // =========================
        public void SetLifelines(Array lifelineDtos)
        {
            // Lifelines is cleared before the null check, so a null or empty array removes every
            // lifeline and collapses the bar.
            Lifelines.Clear();

            if (lifelineDtos == null || lifelineDtos.Length == 0)
            {
                OnPropertyChanged(nameof(Lifelines));
                OnPropertyChanged(nameof(LifelinesVisible));
                return;
            }

            foreach (var item in lifelineDtos.Cast<object>())
            {
                var code = TryGetString(item, "Code", "LifelineCode", "lifeline_code", "Type", "Name") ?? "";
                // Items without a usable code are skipped, so Lifelines can be shorter than the
                // input and its indexes can differ from input positions.
                if (string.IsNullOrWhiteSpace(code))
                    continue;

                var isUsed = TryGetBool(item, "IsUsed", "Used", "IsConsumed", "Consumed", "IsAvailable");

                // Falls DTO IsAvailable hat, bestimmt es den Zustand:
                // nicht verfügbar => used
                var pAvail = item.GetType().GetProperty("IsAvailable", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // When the DTO has a bool IsAvailable property, its inverse overrides whatever the
                // name search found. An item with IsAvailable = true is therefore never shown as
                // used.
                if (pAvail != null)
                {
                    try
                    {
                        var av = pAvail.GetValue(item);
                        if (av is bool b)
                        {
                            isUsed = !b; // not available => used
                        }
                    }
                    catch { /* ignore */ }
                }

                Lifelines.Add(new LifelineVM(code, isUsed));
            }

            OnPropertyChanged(nameof(Lifelines));
            OnPropertyChanged(nameof(LifelinesVisible));
        }

        public void SetLifelineUsed(string lifelineCode, bool used)
        {
            if (string.IsNullOrWhiteSpace(lifelineCode))
                return;

            // Codes match case-insensitively, and an unknown code is ignored without error.
            var row = Lifelines.FirstOrDefault(l =>
                string.Equals(l.Code, lifelineCode, StringComparison.OrdinalIgnoreCase));

            if (row == null)
                return;

            row.IsUsed = used;
            OnPropertyChanged(nameof(Lifelines));
            OnPropertyChanged(nameof(LifelinesVisible));
        }

        public bool IsLifelineUsed(string code)
        {
            // An unknown code counts as not used.
            return Lifelines.Any(l =>
                string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase) && l.IsUsed);
        }

        public void TriggerLifelinePing(int zeroBasedIndex)
        {
            // The index follows the order of Lifelines, after blank codes were skipped. An index
            // out of range is ignored.
            if (zeroBasedIndex < 0 || zeroBasedIndex >= Lifelines.Count) return;

            var target = Lifelines[zeroBasedIndex];
            // Setting false and then true forces two real changes, so a repeated ping still raises
            // change events despite the setter's equality check.
            target.IsPinging = false;
            target.IsPinging = true;

            // After 400 ms the flag is cleared through the Dispatcher, because the continuation
            // may not run on the UI thread. The bounds are checked again because the list may have
            // been rebuilt in the meantime. In that case whichever lifeline now sits at that index
            // is reset.
            _ = System.Threading.Tasks.Task.Delay(400).ContinueWith(_ =>
                Dispatcher.InvokeAsync(() =>
                {
                    if (zeroBasedIndex >= 0 && zeroBasedIndex < Lifelines.Count)
                        Lifelines[zeroBasedIndex].IsPinging = false;
                }));
        }

        // =========================
        // ✅ Default leere 15 Rows (sichtbar ohne Daten)
        // =========================
        private void EnsureDefaultEmptyRows()
        {
            Rows.Clear();

            // The loop counts down so the blank rows appear highest level first, matching the
            // order that ConfigureMoneyLadder produces.
            for (int lvl = 15; lvl >= 1; lvl--)
            {
                // EngineIndex -1 marks these rows as blank, and Highlight relies on that to fall
                // back to matching by level.
                Rows.Add(new RowVM
                {
                    Level = lvl,
                    EngineIndex = -1,
                    LevelText = "",
                    AmountText = "",
                    IsSafetyNet = false,
                    IsTopPrize = false,
                    IsEmpty = true,
                    IsWon = false,
                    IsLastWon = false,
                });
            }

            // Any reset of the ladder also empties the lifeline bar.
            Lifelines.Clear();

            OnPropertyChanged(nameof(Rows));
            OnPropertyChanged(nameof(Lifelines));
            OnPropertyChanged(nameof(LifelinesVisible));
        }

        // =========================
        // Helpers
        // =========================
        private static int TryGetInt(object obj, params string[] names)
        {
            // Names are tried in order, matched case-insensitively. The first property holding an
            // int, long, short or invariant integer string wins, and other types or throwing
            // getters move on to the next name. A result of -1 means not found.
            foreach (var n in names)
            {
                var p = obj.GetType().GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p == null) continue;

                try
                {
                    var v = p.GetValue(obj);
                    if (v is int i) return i;
                    if (v is long l) return (int)l;
                    if (v is short s) return s;
                    if (v is string str && int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
                        return parsed;
                }
                catch { /* ignore */ }
            }

            return -1;
        }

        /// <summary>
        /// A bool or text such as "True" is accepted. When no name matches, false is returned, so
        /// missing and false look the same.
        /// </summary>
        private static bool TryGetBool(object obj, params string[] names)
        {
            foreach (var n in names)
            {
                var p = obj.GetType().GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p == null) continue;

                try
                {
                    var v = p.GetValue(obj);
                    if (v is bool b) return b;
                    if (v is string str && bool.TryParse(str, out var parsed)) return parsed;
                }
                catch { /* ignore */ }
            }

            return false;
        }

        private static string? TryGetString(object obj, params string[] names)
        {
            // Only values that already are strings count, so a null value or a number moves on to
            // the next name.
            foreach (var n in names)
            {
                var p = obj.GetType().GetProperty(n, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p == null) continue;

                try
                {
                    if (p.GetValue(obj) is string s) return s;
                }
                catch { /* ignore */ }
            }

            return null;
        }

        private static string TryGetMoneyText(object lvlObj)
        {
            // Ready-made text wins over a number. A numeric property under a shared name such as
            // Amount is skipped here and read by the integer search below.
            var s = TryGetString(lvlObj, "DisplayText", "AmountText", "Amount", "Money", "Value", "Prize");
            if (!string.IsNullOrWhiteSpace(s))
                return s!;

            // Zero, negative amounts, and value types that TryGetInt does not read all give empty
            // text.
            var i = TryGetInt(lvlObj, "AmountValue", "Amount", "Money", "Value", "Prize");
            if (i > 0)
                return FormatEuro(i);

            return "";
        }

        private static string FormatEuro(long value)
        {
            // Exactly one million gets a fixed label. Every other amount uses German digit
            // grouping, so 64000 becomes "64.000 €".
            if (value == 1_000_000L)
                return "€ 1 MILLION";

            // Deutsch, Tausenderpunkt, danach €
            return string.Format(CultureInfo.GetCultureInfo("de-DE"), "{0:N0} €", value);
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public void ApplyTheme(IReadOnlyDictionary<string, string> tokens)
        {
            // Null or empty token sets change nothing. Each absent or unparsable token is skipped
            // on its own.
            if (tokens == null || tokens.Count == 0)
                return;

            UpdateResourceBrush(tokens, "money_tree_background", "MoneyDeepBlue");
            UpdateResourceBrush(tokens, "money_tree_active", "MoneyOrange", "MoneyWonBg");
            UpdateResourceBrush(tokens, "money_tree_active_text", "MoneyWonText");
            // money_tree_active has already written MoneyOrange. When both tokens are given, this
            // later line wins.
            UpdateResourceBrush(tokens, "money_tree_text", "MoneyOrange");
            UpdateResourceBrush(tokens, "money_tree_safety_text", "MoneyWhite");
            UpdateResourceBrush(tokens, "money_tree_won_border", "MoneyWonBorder");

            // The outer colours go straight onto the root element, and only when the content is a
            // Border.
            if (Content is Border outerBorder)
            {
                if (tokens.TryGetValue("money_tree_outer_background", out var outerBackground) && TryParseBrush(outerBackground, out var bg))
                    outerBorder.Background = bg;

                if (tokens.TryGetValue("money_tree_outer_border", out var outerBorderValue) && TryParseBrush(outerBorderValue, out var border))
                    outerBorder.BorderBrush = border;
            }
        }

        private static bool TryParseBrush(string raw, out SolidColorBrush brush)
        {
            // The out brush is never null, but callers use it only when true is returned.
            brush = new SolidColorBrush();

            try
            {
                // ColorConverter accepts colour names and hex forms such as #FF8800. Text it
                // cannot parse ends up in the catch, which returns false.
                if (System.Windows.Media.ColorConverter.ConvertFromString(raw.Trim()) is not Color color)
                    return false;

                brush = new SolidColorBrush(color);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void UpdateResourceBrush(IReadOnlyDictionary<string, string> tokens, string tokenKey, params string[] resourceKeys)
        {
            if (!tokens.TryGetValue(tokenKey, out var raw) || string.IsNullOrWhiteSpace(raw))
                return;

            try
            {
                if (System.Windows.Media.ColorConverter.ConvertFromString(raw.Trim()) is not Color color)
                    return;
                // One brush instance is shared by all listed keys, so money_tree_active gives
                // MoneyOrange and MoneyWonBg the same brush.
                var brush = new SolidColorBrush(color);
                foreach (var resourceKey in resourceKeys)
                    Resources[resourceKey] = brush;
            }
            catch
            {
            }
        }


        // =========================
        // ViewModels (Bindings)
        // =========================
        public sealed class RowVM : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing fields for the flags that can change while a row is displayed. Their setters
            /// notify only on an actual change.
            /// </summary>
            private bool _isEmpty;
            private bool _isWon;
            private bool _isLastWon;
            private bool _isTimeBlockHighlighted;
            private bool _showTimeBlockLabel;
            private string _timeBlockLabelText = string.Empty;

            /// <summary>
            /// These are plain properties without change events, set once when the row is built.
            /// </summary>
            public int Level { get; set; }
            public int EngineIndex { get; set; } = -1;
            public string LevelText { get; set; } = "";
            public string AmountText { get; set; } = "";
            public bool IsSafetyNet { get; set; }
            public bool IsTopPrize { get; set; }

            public bool IsEmpty
            {
                get => _isEmpty;
                set { if (_isEmpty == value) return; _isEmpty = value; OnPropertyChanged(); }
            }

            public bool IsWon
            {
                get => _isWon;
                set { if (_isWon == value) return; _isWon = value; OnPropertyChanged(); }
            }

            public bool IsLastWon
            {
                get => _isLastWon;
                set { if (_isLastWon == value) return; _isLastWon = value; OnPropertyChanged(); }
            }

            public bool IsTimeBlockHighlighted
            {
                get => _isTimeBlockHighlighted;
                set { if (_isTimeBlockHighlighted == value) return; _isTimeBlockHighlighted = value; OnPropertyChanged(); }
            }

            public bool ShowTimeBlockLabel
            {
                get => _showTimeBlockLabel;
                set { if (_showTimeBlockLabel == value) return; _showTimeBlockLabel = value; OnPropertyChanged(); }
            }

            public string TimeBlockLabelText
            {
                get => _timeBlockLabelText;
                // Null is stored as empty text.
                set { if (_timeBlockLabelText == value) return; _timeBlockLabelText = value ?? string.Empty; OnPropertyChanged(); }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public sealed class LifelineVM : INotifyPropertyChanged
        {
            /// <summary>
            /// The code keeps the DTO's original casing, and every lookup compares it
            /// case-insensitively.
            /// </summary>
            public string Code { get; }

            public LifelineVM(string code, bool isUsed)
            {
                Code = code;
                _isUsed = isUsed;
            }

            public string Label
            {
                get
                {
                    // Known codes in any casing map to short symbols, so "fiftyfifty" shows 50:50.
                    // Any other code is shown as written.
                    return Code.ToUpperInvariant() switch
                    {
                        "FIFTYFIFTY"    => "50:50",
                        "PHONE"         => "☎",
                        "AUDIENCE"      => "👥",
                        "SWITCH"        => "⇄",
                        "LIVE_AUDIENCE" => "🙋",
                        _ => Code
                    };
                }
            }

            private bool _isUsed;
            public bool IsUsed
            {
                get => _isUsed;
                set
                {
                    if (_isUsed == value)
                        return;
                    _isUsed = value;
                    OnPropertyChanged();
                    // Opacity is derived from IsUsed, so its change is announced here as well.
                    OnPropertyChanged(nameof(Opacity));
                }
            }

            private bool _isPinging;
            public bool IsPinging
            {
                get => _isPinging;
                set
                {
                    if (_isPinging == value) return;
                    _isPinging = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// A used lifeline is dimmed to 35 % rather than hidden.
            /// </summary>
            public double Opacity => IsUsed ? 0.35 : 1.0;

            public event PropertyChangedEventHandler? PropertyChanged;
            private void OnPropertyChanged([CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
