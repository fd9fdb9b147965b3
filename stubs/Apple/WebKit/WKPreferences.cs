// Stand-in for Apple's WebKit WKPreferences: a WebKitSettings. Of the key-value settings only
// "developerExtrasEnabled" is known (the web inspector); other keys are ignored.
using AppleStubs.Native;
using Foundation;

namespace WebKit;

public class WKPreferences : NSObject
{
    internal WKPreferences() => Settings = Interop.webkit_settings_new();

    internal IntPtr Settings { get; }

    public void SetValueForKey(NSObject value, NSString key)
    {
        if (key.ToString() == "developerExtrasEnabled" && value is NSNumber number)
        {
            Interop.webkit_settings_set_enable_developer_extras(Settings, number.BoolValue ? 1 : 0);
        }
    }
}
