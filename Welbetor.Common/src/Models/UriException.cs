/*
 * Exception type with no extra members, exposing the three standard Exception constructors.
 */
namespace Welbetor.Models;

public class UriException : Exception
{
    public UriException() { }
    public UriException(string message) : base(message) { }
    public UriException(string message, Exception inner) : base(message, inner) { }
}
