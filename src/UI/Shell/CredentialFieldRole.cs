namespace WerWirdMillionaer.UI.Shell
{
    /// <summary>
    /// Beschriftet die vier wiederverwendeten Login-Textfelder als fachliche Rolle,
    /// um nur sinnvolle API-Aktionen anzubieten.
    /// </summary>
    internal enum CredentialFieldRole
    {
        /// <summary>Kontoname beim Anlegen.</summary>
        Username,
        /// <summary>E-Mail-Adresse beim Anlegen.</summary>
        Email,
        /// <summary>Kennwort beim Anlegen.</summary>
        Password,
        /// <summary>Aktuelles Kennwort beim Kennwort-Wechsel.</summary>
        CurrentPassword,
        /// <summary>Neues Kennwort beim Kennwort-Wechsel.</summary>
        NewPassword,
        /// <summary>Bestätigung des neuen Kennworts beim Kennwort-Wechsel.</summary>
        NewPasswordConfirmation
    }
}
