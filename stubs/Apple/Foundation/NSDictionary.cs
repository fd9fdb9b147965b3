// Stand-in for Apple's Foundation NSDictionary and NSMutableDictionary: a managed map of NSObject
// keys to NSObject values.
namespace Foundation;

public class NSDictionary : NSObject
{
    internal Dictionary<NSObject, NSObject> Items { get; } = new();

    public static NSDictionary FromObjectAndKey(NSObject obj, NSObject key)
    {
        NSDictionary dictionary = new();
        dictionary.Items[key] = obj;
        return dictionary;
    }
}

public class NSMutableDictionary : NSDictionary
{
    public NSObject this[NSObject key]
    {
        set => Items[key] = value;
    }
}
