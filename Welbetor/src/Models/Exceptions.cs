/*
 * Declares three exception types with no state of their own. Each offers the usual empty, message
 * and message-plus-inner constructors, all passing through to Exception, so callers can tell them
 * apart only by type.
 */
namespace Welbetor.Models;

public class ValidationException : Exception
{
    public ValidationException()
    {
    }

    public ValidationException(string message)
        : base(message)
    {
    }

    public ValidationException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

public class InheritanceException : Exception
{
    public InheritanceException()
    {
    }

    public InheritanceException(string message)
        : base(message)
    {
    }

    public InheritanceException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

public class UriException : Exception
{
    public UriException()
    {
    }

    public UriException(string message)
        : base(message)
    {
    }

    public UriException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
