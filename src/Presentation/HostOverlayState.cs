using System.ComponentModel;

namespace WerWirdMillionaer.Presentation;

/// <summary>
/// Zustand des Host-Overlays: Werbeblock-Aufforderung, Tutorial-Tipp, Erklärung und Lock-Anzeige.
/// Änderungen werden über PropertyChanged gemeldet.
/// </summary>
public sealed class HostOverlayState : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public string? AdPrompt { get; private set; }
    public string? TutorialNote { get; private set; }
    public string? Explanation { get; private set; }
    /// <summary>Moderatoren-Hinweis eines Ablaufs (z. B. die Reihenfolge der Auswahlrunde).</summary>
    public string? Hint { get; private set; }
    public bool LockIndicatorVisible { get; private set; }

    public void SetAdPrompt(string text) => Set(nameof(AdPrompt), () => AdPrompt = text);
    public void ClearAdPrompt() => Set(nameof(AdPrompt), () => AdPrompt = null);
    public void SetTutorialNote(string text) => Set(nameof(TutorialNote), () => TutorialNote = text);
    public void ClearTutorialNote() => Set(nameof(TutorialNote), () => TutorialNote = null);
    public void SetExplanation(string? text) => Set(nameof(Explanation), () => Explanation = text);
    public void ClearExplanation() => Set(nameof(Explanation), () => Explanation = null);
    public void SetHint(string kind, string text) => Set(nameof(Hint), () => Hint = text);
    public void ClearHint() => Set(nameof(Hint), () => Hint = null);

    /// <summary>
    /// Blendet die Lock-Anzeige aus; <paramref name="reason"/> benennt den Aufrufer.
    /// </summary>
    public void HideLockIndicator(string? reason = null) => Set(nameof(LockIndicatorVisible), () => LockIndicatorVisible = false);

    private void Set(string name, System.Action apply)
    {
        apply();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
