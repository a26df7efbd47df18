// Stand-in for CefSharp's DefaultRequestHandler: a request handler that changes nothing.
namespace CefSharp.Handler
{
    public class DefaultRequestHandler : IRequestHandler
    {
    }
}
