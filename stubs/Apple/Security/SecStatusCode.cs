// Stand-in for Apple's Security SecStatusCode: the keychain's result codes, with Apple's values.
namespace Security;

public enum SecStatusCode
{
    Success = 0,
    IO = -36,
    DuplicateItem = -25299,
    ItemNotFound = -25300,
}
