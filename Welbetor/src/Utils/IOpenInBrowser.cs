/*
 * Opens a given URI in a browser, as an awaitable task.
 */
namespace Welbetor.Utils;
using System;
using System.Threading.Tasks;

public interface IOpenInBrowser
{
    Task Open(Uri uri);
}
