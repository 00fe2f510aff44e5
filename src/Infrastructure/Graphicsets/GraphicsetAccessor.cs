/*
 * Holds one process-wide GraphicsetManager: Set must run before Get, which throws
 * InvalidOperationException until then, and a later Set replaces the instance.
 */
using System;

namespace WerWirdMillionaer.Infrastructure.Graphicsets
{
    public static class GraphicsetAccessor
    {
        private static GraphicsetManager? _manager;

        public static void Set(GraphicsetManager manager)
        {
            _manager = manager;
        }

        public static GraphicsetManager Get()
        {
            if (_manager == null)
                throw new InvalidOperationException("GraphicsetManager not initialized.");
            return _manager;
        }
    }
}
