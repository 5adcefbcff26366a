/*
 * Persisted user settings, with a schema number starting at 1.
 */
namespace Ixnefen {
    public sealed class Settings {
        public int schema=1;
        public string steamGamePath;
        public string serverPasswordDpapi;
        public Settings() {}
    }
}
