using System.Runtime.InteropServices;

namespace UVPaint.Input
{
    /// <summary>
    /// The platform is checked once, when the class is first used.
    /// </summary>
    internal static class MacInput
    {
        /// <summary>Whether Rhino runs on macOS.</summary>
        public static bool IsMac { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
    }
}
