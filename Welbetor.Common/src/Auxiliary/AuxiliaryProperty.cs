namespace Welbetor.Auxiliary;

// A Search Console or Analytics property the signed in account holds. Url is the site it covers, empty
// where the property carries no site of its own.
public record AuxiliaryProperty(string Id, string Name, string Url = "");
