// Stand-in for Apple's Foundation NSThread: tells whether the caller is on the main (GTK) thread.
using AppleStubs.Native;

namespace Foundation;

public class NSThread : NSObject
{
    private NSThread()
    {
    }

    public static bool IsMain => MainLoop.IsMainThread;
}
