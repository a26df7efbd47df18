/*
 * Request handler that adds nothing to CefSharp's DefaultRequestHandler.
 */
using CefSharp;
using CefSharp.Handler;

namespace VWC.Controls
{
    public class CustomResourceRequestHandler : DefaultRequestHandler
    {
        public CustomResourceRequestHandler():base()
        {
        }
    }
}
