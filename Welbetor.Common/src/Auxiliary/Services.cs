namespace Welbetor.Auxiliary;

public static class Services
{
    /// <summary>
    /// Used for no service, where a letter would otherwise name one.
    /// </summary>
    public const char NoneGlyph = '0';

    /// <summary>
    /// Return the name for a service, or empty for none.
    /// </summary>
    /// <param name="service">Service type.</param>
    /// <returns>String.</returns>
    public static string Name(AuxiliaryService? service) => service switch
    {
        null => string.Empty,

        _ => Of(service.Value).Name
    };

    /// <summary>
    /// Return the glyph for a service, or '0' for none.
    /// </summary>
    /// <param name="service">Service type.</param>
    /// <returns>Char.</returns>
    public static char Glyph(AuxiliaryService? service) => service switch
    {
        null => NoneGlyph,

        _ => Of(service.Value).Glyph
    };

    /// <summary>
    /// The display name of a search service.
    /// </summary>
    /// <param name="service">Service.</param>
    /// <returns>Name, or empty for none.</returns>
    public static string Name(SearchType service) => Name(Linking.ServiceOf(service));

    /// <summary>
    /// The display name of an analytics service.
    /// </summary>
    /// <param name="service">Service.</param>
    /// <returns>Name, or empty for none.</returns>
    public static string Name(AnalyticsType service) => Name(Linking.ServiceOf(service));

    /// <summary>
    /// The display glyph of a search service.
    /// </summary>
    /// <param name="service">Service.</param>
    /// <returns>Glyph, or '0' for none.</returns>
    public static char Glyph(SearchType service) => Glyph(Linking.ServiceOf(service));

    /// <summary>
    /// The display glyph of an analytics service.
    /// </summary>
    /// <param name="service">Service.</param>
    /// <returns>Glyph, or '0' for none.</returns>
    public static char Glyph(AnalyticsType service) => Glyph(Linking.ServiceOf(service));

    /// <summary>
    /// The name and glyph of a service.
    /// </summary>
    /// <param name="service">Service.</param>
    /// <returns>Name and glyph.</returns>
    private static (string Name, char Glyph) Of(AuxiliaryService service) => service switch
    {
        AuxiliaryService.Gsc => ("Google Search Console", 'S'),
        AuxiliaryService.Bing => ("Bing Webmaster Tools", 'B'),
        AuxiliaryService.Ga => ("Google Analytics", 'G'),
        AuxiliaryService.Matomo => ("Matomo Analytics", 'M'),
        _ => throw new ArgumentOutOfRangeException(nameof(service))
    };
}
