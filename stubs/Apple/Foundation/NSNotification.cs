// Stand-in for Apple's Foundation NSNotification: the argument of the application delegate's
// launch and terminate calls; it carries nothing the callers read.
namespace Foundation;

public class NSNotification : NSObject
{
    internal NSNotification()
    {
    }
}
