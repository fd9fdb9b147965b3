/*
 * View model for one related resource placed on one of three rings around the current resource:
 * assets inside, outlinks in the middle, inlinks outside. The per-ring counters and overflow flags
 * are static, so they are shared by all instances. Resource.CountOrbitalsFromQuery sets the flags,
 * and Reset clears the counters and flags. PopulatePooledObject refills a pooled instance and
 * works out its Distance from that shared state, so the orbitals of a crowded ring alternate
 * between two radii. The remaining members turn the type, status and robots flag into display
 * strings.
 */
using Welbetor.Models;
using Welbetor.Utils;

namespace Welbetor.ViewModels;

public class ResourceOrbital : IDisposable
{
    /// <summary>
    /// Incremented only while the matching ring overflows, to alternate the radius of successive
    /// orbitals.
    /// </summary>
    private static uint innerRingModulo = 0;
    private static uint middleRingModulo = 0;
    private static uint outerRingModulo = 0;

    public static bool InnerRingOverflow { get; set; } = false;
    public static bool MiddleRingOverflow { get; set; } = false;
    public static bool OuterRingOverflow { get; set; } = false;
    public bool Selected { get; private set; } = false;
    public ResourceOrbitalRing Ring { get; protected set; }
    /// <summary>
    /// Outer and any unlisted ring both map to "inlinks".
    /// </summary>
    public string RingCollection
    {
        get
        {
            switch (this.Ring)
            {
                case ResourceOrbitalRing.Inner:
                    return "assets";
                case ResourceOrbitalRing.Middle:
                    return "outlinks";
                case ResourceOrbitalRing.Outer:
                default:
                    return "inlinks";
            }
        }
    }
    public uint Id { get; set; } = 0;
    public string Name { get; set; } = string.Empty;
    public string Href { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public Welbetor.Models.ResourceType Type { get; set; }
    public int Status { get; set; }
    public bool NoRobots { get; set; } = false;
    public float Distance { get; set; } = 0;
    public string Label { get; set; } = string.Empty;


    /// <summary>
    /// Robots exclusion takes priority over type, and any type without a case gets the same letter
    /// as a page.
    /// </summary>
    static public string GetResourceIcon(bool norobots, Welbetor.Models.ResourceType rtype)
    {
        if (norobots)
        {
            return "r";
        }
        switch (rtype)
        {
            case Welbetor.Models.ResourceType.Page:
                return "h";
            case Welbetor.Models.ResourceType.Frame:
                return "f";
            case Welbetor.Models.ResourceType.Image:
                return "i";
            case Welbetor.Models.ResourceType.CSS:
                return "c";
            case Welbetor.Models.ResourceType.Script:
                return "s";
            case Welbetor.Models.ResourceType.Blob:
                return "b";
            case Welbetor.Models.ResourceType.Font:
                return "t";
            case Welbetor.Models.ResourceType.Audio:
                return "a";
            case Welbetor.Models.ResourceType.Video:
                return "v";
            case Welbetor.Models.ResourceType.Feed:
                return "y";
            case Welbetor.Models.ResourceType.Text:
                return "7";
            case Welbetor.Models.ResourceType.Pdf:
                return "=";
            case Welbetor.Models.ResourceType.Doc:
                return "_";
            case Welbetor.Models.ResourceType.Fixed:
                return "p";
        }
        return "h";
    }

    public ResourceOrbital()
    {
        Name = string.Empty;
        Href = string.Empty;
        Url = string.Empty;
        Label = string.Empty;
    }

    // Static method to reset modulo trackers
    public static void Reset()
    {
        // The overflow flags are cleared too, so a new resource starts with fixed radii until its
        // counts say otherwise.
        innerRingModulo = 0;
        middleRingModulo = 0;
        outerRingModulo = 0;
        InnerRingOverflow = false;
        MiddleRingOverflow = false;
        OuterRingOverflow = false;
    }

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Overwrites every field, so a pooled object keeps nothing from its last use. Ring must be set
    /// before GetDistance, which switches on it. Label starts as the href.
    /// </summary>
    public void PopulatePooledObject(
        ResourceOrbitalRing ring,
        uint id,
        string name,
        string href,
        string url,
        Welbetor.Models.ResourceType type,
        int status,
        bool norobots
    )
    {
        Ring = ring;
        Distance = GetDistance();
        Label = href;
        Selected = false;
        Id = id;
        // The name is trimmed, and its whitespace collapsed, by BaseModel before display.
        Name = BaseModel.TrimAndCollapseWhitespace(name);
        Href = href;
        Url = url;
        Type = type;
        Status = status;
        NoRobots = norobots;
    }
    public string StatusCssClass
    {
        get
        {
            return Ui.GetStatusCssClass(Status, NoRobots);
        }
    }
    public string Title
    {
        get
        {
            return this.Name;
        }
    }
    public string StatusCode
    {
        get
        {
            // A robots-excluded resource shows "XXX" in place of its numeric status.
            if (this.NoRobots)
            {
                return "XXX";
            }
            return this.Status.ToString();
        }
    }
    public string IconLetter
    {
        get
        {
            return GetResourceIcon(this.NoRobots, this.Type);
        }
    }

    /// <summary>
    /// When its ring overflows, each call post-increments that ring's counter and alternates radii.
    /// For the inner ring, counter 0 gives 0.38, counter 1 gives 0.28, and counter 2 gives 0.38
    /// again. Without overflow, the radius is fixed and the counter is left alone. A ring outside
    /// the three cases gets 0.2.
    /// </summary>
    public float GetDistance()
    {
        switch (Ring)
        {
            case ResourceOrbitalRing.Inner:
                return InnerRingOverflow ? (innerRingModulo++ % 2 == 1 ? 0.28f : 0.38f) : 0.38f;
            case ResourceOrbitalRing.Middle:
                return MiddleRingOverflow ? (middleRingModulo++ % 2 == 1 ? 0.6f : 0.7f) : 0.7f;
            case ResourceOrbitalRing.Outer:
                return OuterRingOverflow ? (outerRingModulo++ % 2 == 1 ? 0.9f : 1f) : 1f;
            default:
                return 0.2f;
        }
    }
}
