// Stand-in for Apple's Foundation NSString: a managed string, equal to another NSString of the same
// text (so it can key an NSDictionary).
namespace Foundation;

public class NSString : NSObject
{
    private readonly string value;

    public NSString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        this.value = value;
    }

    /// <summary>Implicit: the callers cast one literal of a concatenation, and hand on the whole.</summary>
    public static implicit operator NSString(string value) => new(value);

    public override string ToString() => value;

    public override bool Equals(object? obj) => obj is NSString other && other.value == value;

    public override int GetHashCode() => value.GetHashCode();
}
