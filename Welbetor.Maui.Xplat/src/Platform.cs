/*
 * Classifies the host OS: Win32NT reports Windows, and every other value reports MacOs.
 */
using Welbetor.Utils;

namespace Welbetor.Maui.Xplat
{
    public class Platform : IPlatform
    {
        public PlatformGroup GetPlatformGroup()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT
                ? PlatformGroup.Windows : PlatformGroup.MacOs;
        }
    }
}
