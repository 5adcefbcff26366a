/*
 * Plain data carriers for a detected game installation and client session state.
 */
namespace Ixnefen {
    public sealed class SteamInstall{public string GamePath;public string BuildId;public string BetaKey;public string TargetBuildId;public int StateFlags=4;}
    public sealed class SteamSnapshot{public bool Running;public bool SameSession;public bool SignedIn;}
}
