/*
 * Plain Exception subclass; its constructors pass message and inner exception straight to the
 * base.
 */
namespace Welbetor.Models;

public class ValidationException : Exception
{
    public ValidationException() { }
    public ValidationException(string message) : base(message) { }
    public ValidationException(string message, Exception inner) : base(message, inner) { }
}
