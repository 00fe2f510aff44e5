namespace WerWirdMillionaer.Utils
{
    /// <summary>
    /// Imported with "using static" by UI/PublicShellDesignService.cs; no member of it is used there.
    /// </summary>
    public static class BonusEnabled
    {
    }
}
