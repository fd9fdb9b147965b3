/*
 * Reports the platform group, Desktop or Mobile; zero means Undefined.
 */
namespace Welbetor.Utils;


public interface IPlatform
{

    PlatformGroup GetPlatformGroup();

}

public enum PlatformGroup
{
    Undefined = 0,
    Desktop = 1,
    Mobile = 2
}
