/*
 * Message severities listed from Debug (0) to Critical (3), so comparing values follows this
 * order.
 */
namespace Welbetor.ViewModels;

public enum MessageLevel
{
    Debug,
    Warn,
    Error,
    Critical,
}
