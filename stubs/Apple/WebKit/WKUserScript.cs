// Stand-in for Apple's WebKit WKUserScript: the source of a script and where and when it is injected.
using Foundation;

namespace WebKit;

public class WKUserScript : NSObject
{
    public WKUserScript(NSString source, WKUserScriptInjectionTime injectionTime, bool isForMainFrameOnly)
    {
        Source = source.ToString();
        InjectionTime = injectionTime;
        IsForMainFrameOnly = isForMainFrameOnly;
    }

    internal string Source { get; }

    internal WKUserScriptInjectionTime InjectionTime { get; }

    internal bool IsForMainFrameOnly { get; }
}

public enum WKUserScriptInjectionTime : long
{
    AtDocumentStart = 0,
}
