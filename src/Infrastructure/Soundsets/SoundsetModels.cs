/*
 * JSON shapes of the soundset API: the active soundset, the catalogue and a soundset manifest with
 * its files. Property names follow the web defaults (camelCase) used by SoundsetCatalogClient.
 */
using System.Collections.Generic;

namespace WerWirdMillionaer.Infrastructure.Soundsets
{
    public sealed class SoundsetActiveResponse
    {
        public bool Ok { get; set; }
        public string ActiveSoundset { get; set; }
    }

    public sealed class SoundsetCatalogResponse
    {
        public bool Ok { get; set; }
        public List<SoundsetCatalogItem> Soundsets { get; set; } = new List<SoundsetCatalogItem>();
    }

    public sealed class SoundsetCatalogItem
    {
        public string Id { get; set; }
        public string ManifestUrl { get; set; }
    }

    public sealed class SoundsetManifest
    {
        public string Id { get; set; }
        public int Version { get; set; }
        public List<SoundsetFile> Files { get; set; } = new List<SoundsetFile>();
    }

    public sealed class SoundsetFile
    {
        public string Key { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }

        /// <summary>Optional loop region; null = no loop.</summary>
        public LoopRegion Loop { get; set; }

        /// <summary>Optional stop position in milliseconds.</summary>
        public int? StopMs { get; set; }
    }
}
