/*
 * Holds the signed-in LicenseState in one static field, shared process-wide without locking; Set
 * replaces it and Clear empties it.
 */
namespace WerWirdMillionaer.Licensing
{
    public static class LicenseSessionContext
    {
        private static LicenseState? _current;

        public static LicenseState? Current => _current;

        public static void Set(LicenseState? state)
        {
            _current = state;
        }

        public static void Clear()
        {
            _current = null;
        }
    }
}
