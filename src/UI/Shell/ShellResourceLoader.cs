/*
 * Makes sure the shell styles are present in the application resources. It searches for the
 * ShellWindowFrame style, including in nested merged dictionaries. If the style is absent, it
 * merges the launch dictionary from the first URI that both loads and supplies that style, and
 * throws if none does. The scroll-bar dictionary is then merged on a best-effort basis.
 */
using System.Windows;

namespace WerWirdMillionaer.UI.Shell;

/// <summary>Merges shell styles when App.xaml was not rebuilt or omitted LaunchShellResources.xaml.</summary>
internal static class ShellResourceLoader
{
    private const string LaunchShellResources = "UI/Shell/LaunchShellResources.xaml";
    private const string ShellImplicitScrollBar = "UI/Shell/ShellImplicitScrollBar.xaml";

    public static void EnsureApplicationResources(Application app)
    {
        // Makes repeated calls harmless: once the style is found, nothing more is merged.
        if (ContainsStyle(app.Resources, "ShellWindowFrame"))
        {
            return;
        }

        if (!TryMergeDictionary(app.Resources, LaunchShellResources))
        {
            throw new InvalidOperationException(
                "Shell styles could not be loaded. LaunchShellResources.xaml is missing from application resources.");
        }

        // The result is ignored, so a missing scroll-bar dictionary is not fatal.
        TryMergeDictionary(app.Resources, ShellImplicitScrollBar);
    }

    /// <summary>
    /// Tries each candidate URI in order and stops at the first success. The launch dictionary
    /// counts as loaded only if the style can be found after merging. Any other path succeeds as
    /// soon as it loads.
    /// </summary>
    private static bool TryMergeDictionary(ResourceDictionary resources, string resourcePath)
    {
        foreach (var uri in GetCandidateUris(resourcePath))
        {
            ResourceDictionary? dictionary = null;
            try
            {
                // Setting Source loads the XAML and throws if it cannot be resolved. When that
                // happens, dictionary is still null in the catch, because nothing was added.
                dictionary = new ResourceDictionary { Source = uri };
                resources.MergedDictionaries.Add(dictionary);

                if (resourcePath.EndsWith("LaunchShellResources.xaml", StringComparison.OrdinalIgnoreCase))
                {
                    if (ContainsStyle(resources, "ShellWindowFrame"))
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }

                // A loaded launch dictionary that lacks the style is taken out again before the
                // next URI is tried.
                resources.MergedDictionaries.Remove(dictionary);
            }
            catch
            {
                if (dictionary is not null)
                {
                    try
                    {
                        resources.MergedDictionaries.Remove(dictionary);
                    }
                    catch
                    {
                        // Try next candidate URI.
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Depth-first search. A key whose value is not a Style does not count and does not stop the
    /// search of merged dictionaries.
    /// </summary>
    private static bool ContainsStyle(ResourceDictionary resources, string key)
    {
        if (resources.Contains(key) && resources[key] is Style)
        {
            return true;
        }

        foreach (var merged in resources.MergedDictionaries)
        {
            if (ContainsStyle(merged, key))
            {
                return true;
            }
        }

        return false;
    }

    private static Uri[] GetCandidateUris(string resourcePath) =>
    [
        new Uri(resourcePath, UriKind.Relative),
        new Uri("/" + resourcePath, UriKind.Relative),
        new Uri("pack://application:,,,/" + resourcePath, UriKind.Absolute)
    ];
}
