namespace WerWirdMillionaer.UI
{
    /// <summary>
    /// Stellt den fachlichen Zustand einer Schritt-Zeile dar; welche Zeile
    /// gerade laeuft, liegt allein beim aufrufenden Workflow.
    /// </summary>
    public enum LaunchStepState
    {
        /// <summary>Der Schritt ist noch nicht aktiv.</summary>
        Pending,

        /// <summary>Der Schritt laeuft gerade.</summary>
        Active,

        /// <summary>Der Schritt ist erledigt.</summary>
        Done,

        /// <summary>Der Schritt ist fachlich fehlgeschlagen.</summary>
        Error
    }
}
