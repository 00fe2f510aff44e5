/*
 * Derives the installed version and a display tag from the executing assembly. The informational
 * version is preferred, with any "+" suffix dropped, and a "dev-v" or "v" prefix is recognized.
 * Otherwise the assembly version supplies the number and a major.minor tag.
 */
using System;
using System.Reflection;

namespace WerWirdMillionaer.Utils
{
    public static class AppVersionInfo
    {
        /// <summary>
        /// Installierte Version aus der exe-Assembly.
        /// Bevorzugt <see cref="AssemblyInformationalVersionAttribute"/>;
        /// Fallback: <see cref="System.Reflection.AssemblyName.Version"/> →
        /// <c>vMajor.Minor</c>.
        /// </summary>
        public static Version GetInstalledVersion(out string displayTag)
        {
            var asm = Assembly.GetExecutingAssembly();
            var raw = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (!string.IsNullOrWhiteSpace(raw))
            {
                // Build metadata after "+" is dropped, e.g. "v2.1.0+abc123" becomes "v2.1.0", and
                // that is also the tag.
                var plus = raw.IndexOf('+');
                var core = plus >= 0 ? raw[..plus] : raw;
                core = core.Trim();

                // Dev-Build: dev-vX.Y.Z
                if (core.StartsWith("dev-v", StringComparison.OrdinalIgnoreCase)
                    && Version.TryParse(core["dev-v".Length..], out var devVersion))
                {
                    displayTag = "dev-v" + core["dev-v".Length..];
                    return devVersion;
                }

                // For example, "2.1" parses and becomes the tag "v2.1", while "V2.1" keeps its own
                // casing as the tag.
                if (Version.TryParse(core.TrimStart('v', 'V'), out var v))
                {
                    displayTag = core.StartsWith("v", StringComparison.OrdinalIgnoreCase)
                        || core.StartsWith("dev-v", StringComparison.OrdinalIgnoreCase)
                        ? core
                        : "v" + core;
                    return v;
                }
            }

            var name = Assembly.GetExecutingAssembly().GetName();
            var fallback = name.Version;
            displayTag = fallback is not null
                ? $"v{fallback.Major}.{fallback.Minor}"
                : "?";
            return fallback!;
        }

        public static string GetDisplayTag()
        {
            GetInstalledVersion(out var tag);
            return tag;
        }
    }
}
