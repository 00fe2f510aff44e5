/*
 * Builds the product title, window titles and the hub greeting from assembly metadata and the
 * version tag. ApplyStaticBrandHeader writes the title and version tag into two given text blocks.
 */
using System.Reflection;
using System.Windows.Controls;
using WerWirdMillionaer.Utils;

namespace WerWirdMillionaer.UI;

/// <summary>Titel- und Begrüßungstexte der Startfenster.</summary>
public static class LoginGreetingText
{
    /// <summary>Produktname aus den Metadaten der Anwendung.</summary>
    public static string ProductTitle
    {
        get
        {
            // GetEntryAssembly can return null, for example under some test or hosting setups; the
            // fallback is the assembly containing this class.
            var assembly = Assembly.GetEntryAssembly() ?? typeof(LoginGreetingText).Assembly;
            // The product attribute is used first, then the assembly's simple name, then an empty
            // string.
            return assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? assembly.GetName().Name ?? string.Empty;
        }
    }

    /// <summary>
    /// For example, " v1.2 " gives "&lt;product&gt; v1.2", while an empty or blank tag gives the
    /// product title alone.
    /// </summary>
    public static string FormatWindowTitle(string versionTag)
        => string.IsNullOrWhiteSpace(versionTag) ? ProductTitle : $"{ProductTitle} {versionTag.Trim()}";

    public static void ApplyStaticBrandHeader(TextBlock greeting, TextBlock edition)
    {
        greeting.Text = ProductTitle;
        edition.Text = AppVersionInfo.GetDisplayTag();
    }

    /// <summary>
    /// For example, "  Anna " gives "Willkommen, Anna!", while null or blank gives "Willkommen!".
    /// </summary>
    public static string BuildHubWelcome(string? displayName)
        => string.IsNullOrWhiteSpace(displayName) ? "Willkommen!" : $"Willkommen, {displayName.Trim()}!";
}
