/*
 * Searchable fields numbered explicitly from Fulltext at zero to LinksHealth at eighteen, so
 * reordering the members keeps each value.
 */
namespace Welbetor.ViewModels;

public enum SearchField  
{
    Fulltext = 0,
    
    LinkedTo = 1,
    LinkedFrom = 2,
    Headers = 3,
    Name = 4,
    NameExploded = 5,
    Href = 6,
    QHref = 7,
    HrefExploded = 8,
    Content = 9,
    Redirect = 10,
    NoRobots = 11,
    Status = 12,
    Size = 13,
    Time = 14,
    Links = 15,
    Assets = 16,
    AssetsHealth = 17,
    LinksHealth = 18,
}
