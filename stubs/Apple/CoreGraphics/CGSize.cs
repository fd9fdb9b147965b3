// Stand-in for Apple's CoreGraphics CGSize: a width and a height in points (GTK pixels here).
using System.Runtime.InteropServices;

namespace CoreGraphics;

public struct CGSize
{
    public CGSize(NFloat width, NFloat height)
    {
        Width = width;
        Height = height;
    }

    public NFloat Width { get; }

    public NFloat Height { get; }
}
