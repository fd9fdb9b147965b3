/*
 * Declares an empty _Imports class whose Execute method does nothing.
 */
namespace Welbetor.Cocoa
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
