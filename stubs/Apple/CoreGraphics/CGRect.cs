// Stand-in for Apple's CoreGraphics CGRect: an origin and a size in points (GTK pixels here).
using System.Runtime.InteropServices;

namespace CoreGraphics;

public struct CGRect
{
    public CGRect(NFloat x, NFloat y, NFloat width, NFloat height)
    {
        X = x;
        Y = y;
        Width = width;
        Height = height;
    }

    public static CGRect Empty => default;

    public NFloat X { get; }

    public NFloat Y { get; }

    public NFloat Width { get; }

    public NFloat Height { get; }
}
