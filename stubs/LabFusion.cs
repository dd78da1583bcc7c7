/*
 * Stand-in for LabFusion, the game's multiplayer mod: the saved server name and description, whether
 * this player hosts, and the event of a server starting. No network: StartServer only makes this
 * player the host and fires the event.
 */
namespace LabFusion.Preferences
{
    public class FusionPref<T>
    {
        public T Value { get; set; }
    }
}

namespace LabFusion.Preferences.Server
{
    // Loaded, holding "", at start; null stands for settings that are not loaded.
    public static class SavedServerSettings
    {
        public static FusionPref<string> ServerName { get; set; } = new FusionPref<string> { Value = "" };
        public static FusionPref<string> ServerDescription { get; set; } = new FusionPref<string> { Value = "" };
    }
}

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool IsHost { get; set; }
    }
}

namespace LabFusion.Utilities
{
    public delegate void ServerEvent();

    public static class MultiplayerHooking
    {
        public static event ServerEvent OnStartedServer;

        public static void StartServer()
        {
            Network.NetworkInfo.IsHost = true;
            OnStartedServer?.Invoke();
        }
    }
}
