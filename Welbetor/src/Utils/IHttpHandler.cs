/*
 * Supplies an HttpMessageHandler through a single parameterless method.
 */
namespace Welbetor.Utils;

using System.Net.Http;

public interface IHttpHandler
{
    public HttpMessageHandler GetMessageHandler();
}
