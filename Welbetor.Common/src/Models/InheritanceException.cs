/*
 * Exception type adding no members, offering the three standard Exception constructors unchanged.
 */
namespace Welbetor.Models;

public class InheritanceException : Exception
{
    public InheritanceException() { }
    public InheritanceException(string message) : base(message) { }
    public InheritanceException(string message, Exception inner) : base(message, inner) { }
}
