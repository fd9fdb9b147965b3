// Stand-in for Apple's Foundation NSError: a domain, a code and the user-info dictionary.
namespace Foundation;

public class NSError : NSObject
{
    private NSError(NSString domain, nint code, NSDictionary? userInfo)
    {
        Domain = domain.ToString();
        Code = code;
        UserInfo = userInfo;
    }

    public static NSString LocalizedDescriptionKey { get; } = new("NSLocalizedDescription");

    internal string Domain { get; }

    internal nint Code { get; }

    internal NSDictionary? UserInfo { get; }

    /// <summary>The user-info description, or a text made of the domain and code.</summary>
    internal string LocalizedDescription =>
        UserInfo is not null && UserInfo.Items.TryGetValue(LocalizedDescriptionKey, out NSObject? text)
            ? text.ToString() ?? string.Empty
            : $"{Domain} error {Code}";

    public static NSError FromDomain(NSString domain, nint code, NSDictionary? userInfo) => new(domain, code, userInfo);
}
