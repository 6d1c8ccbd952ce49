// Stand-in for the Unity engine: SystemInfo, what the player tells of the machine it runs on.
// Nothing here is Unity's own code.
namespace UnityEngine
{
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class SystemInfo
    {
        public static string deviceModel => "stand-in";
        public static string deviceName => System.Environment.MachineName;
        public static DeviceType deviceType => DeviceType.Desktop;
    }
}
