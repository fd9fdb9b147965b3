// Stand-in for Apple's Foundation NSBundle: the main bundle is the folder of the running binary.
namespace Foundation;

public class NSBundle : NSObject
{
    private NSBundle()
    {
    }

    public static NSBundle MainBundle { get; } = new();

    public string? ResourcePath => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
}
