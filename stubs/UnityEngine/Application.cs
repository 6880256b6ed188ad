// Stand-in for the Unity engine's application, screen, quality and debug-log services: plain settable
// values that the engine loop (EngineLoop) and the host keep, and Debug lines written to the console.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        public static bool isFocused { get; internal set; } = true;
        public static event Action<bool> focusChanged;
        internal static void RaiseFocusChanged(bool hasFocus) => focusChanged?.Invoke(hasFocus);
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public RefreshRate refreshRateRatio;
    }

    public static class Screen
    {
        public static Resolution currentResolution { get; set; } =
            new Resolution { refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 } };
    }

    public enum ShadowQuality { Disable, HardOnly, All }
    public enum ShadowmaskMode { Shadowmask, DistanceShadowmask }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ShadowmaskMode shadowmaskMode { get; set; } = ShadowmaskMode.DistanceShadowmask;
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
