// Stand-in for Apple's Foundation NSNumber: a boxed boolean, as the callers make it.
namespace Foundation;

public class NSNumber : NSObject
{
    private NSNumber(bool value) => BoolValue = value;

    internal bool BoolValue { get; }

    public static NSNumber FromBoolean(bool value) => new(value);
}
