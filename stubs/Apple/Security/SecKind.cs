// Stand-in for Apple's Security SecKind: the class of a keychain item.
namespace Security;

public enum SecKind
{
    GenericPassword,
}
