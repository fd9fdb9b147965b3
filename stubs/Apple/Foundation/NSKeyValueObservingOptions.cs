// Stand-in for Apple's Foundation NSKeyValueObservingOptions: the option flags of AddObserver.
namespace Foundation;

[Flags]
public enum NSKeyValueObservingOptions : ulong
{
    New = 1,
}
