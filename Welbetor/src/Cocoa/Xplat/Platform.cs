/*
 * Reports fixed values for the Cocoa build: the Apple platform group and the WebKit plugin bridge
 * gate.
 */
using Welbetor.Utils;

namespace Welbetor.Cocoa.Xplat
{
    public class Platform : IPlatform
    {
        public PlatformGroup GetPlatformGroup()
        {
            return PlatformGroup.Apple;
        }

        public PluginBridgeGate GetPluginBridgeGate()
        {
            return PluginBridgeGate.WebKit;
        }
    }
}
