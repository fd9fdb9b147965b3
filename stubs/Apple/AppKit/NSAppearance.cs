// Stand-in for Apple's AppKit NSAppearance: only its name.
using Foundation;

namespace AppKit;

public class NSAppearance : NSObject
{
    internal NSAppearance(string name) => Name = name;

    public string Name { get; }
}
