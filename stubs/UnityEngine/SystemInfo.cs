// Stand-in for the Unity engine's SystemInfo: the graphics device's name and API version.
namespace UnityEngine
{
    public static class SystemInfo
    {
        public static string graphicsDeviceName { get; } = "Stand-in Graphics Device";
        public static string graphicsDeviceVersion { get; } = "Stand-in 1.0";
    }
}
