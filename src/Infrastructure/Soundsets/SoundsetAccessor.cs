/*
 * Holds one SoundsetManager for the whole process: Set must run before Get, which throws
 * InvalidOperationException until then, and a later Set replaces the manager.
 */
using System;

namespace WerWirdMillionaer.Infrastructure.Soundsets
{
    public static class SoundsetAccessor
    {
        private static SoundsetManager? _manager;

        public static void Set(SoundsetManager manager)
        {
            _manager = manager;
        }

        public static SoundsetManager Get()
        {
            if (_manager == null)
                throw new InvalidOperationException("SoundsetManager not initialized.");
            return _manager;
        }
    }
}
