// Stand-in for CefSharp's WinForms ChromiumWebBrowser (embedded Chromium): a Control that loads
// pages with AngleSharp and runs their scripts with AngleSharp.Js (Jint), all on one script thread,
// and paints the page's title and text.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AngleSharp;
using AngleSharp.Browser;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Io;
using AngleSharp.Js;
using AngleSharp.Scripting;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime.Interop;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private static readonly string[] BlockTags = { "div", "p", "br", "h1", "h2", "h3", "li", "tr", "form", "table" };

        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly ConcurrentDictionary<string, object> boundObjects = new ConcurrentDictionary<string, object>();
        private readonly IBrowsingContext context;
        private IDocument document;
        private Engine engine;
        private string pageText = "";
        private bool started;

        /// <summary>The address is loaded once the control's handle exists (or at the first Load).</summary>
        public ChromiumWebBrowser(string address)
        {
            Address = address;
            SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            context = BrowsingContext.New(Configuration.Default.WithJs()
                .WithDefaultLoader(new LoaderOptions { IsResourceLoadingEnabled = true })
                .With(new LinkNavigation(this))
                .With((EngineCreator)CreateEngine));
            Thread thread = new Thread(() =>
            {
                foreach (Action action in queue.GetConsumingEnumerable())
                    Run(action);
                context.Dispose();
            });
            thread.IsBackground = true;
            thread.Name = "ChromiumWebBrowser script";
            thread.Start();
        }

        /// <summary>Raised on the script thread when a navigation starts, before the page's scripts run.</summary>
        public event EventHandler<AddressChangedEventArgs> AddressChanged;

        /// <summary>Raised on the script thread after the page's scripts have run.</summary>
        public event EventHandler FrameLoadEnd;

        public string Address { get; private set; }

        /// <summary>True once a page is loaded, so scripts have a page to run on.</summary>
        public bool IsBrowserInitialized { get; private set; }

        public IKeyboardHandler KeyboardHandler { get; set; }

        /// <summary>
        /// This stub stores the handler but never calls it. CefSharp calls it on navigations and
        /// resource requests.
        /// </summary>
        public IRequestHandler RequestHandler { get; set; }

        /// <summary>
        /// Makes the object a global of every page loaded from now on. Its public methods are called
        /// by their declared names; each call runs off the script thread and returns a promise.
        /// </summary>
        public void RegisterAsyncJsObject(string name, object objectToBind)
        {
            // Method names reach scripts exactly as declared. CefSharp camel-cases them by
            // default.
            boundObjects[name] = objectToBind;
        }

        public void Load(string url)
        {
            started = true;
            Post(() => Navigate(url));
        }

        public void Reload()
        {
            Load(Address);
        }

        /// <summary>Hands a key to the KeyboardHandler as the browser would (Windows key codes).</summary>
        public bool SendKeyEvent(KeyType type, int windowsKeyCode)
        {
            IKeyboardHandler handler = KeyboardHandler;
            bool isKeyboardShortcut = false;
            if (handler == null)
                return false;
            // The handler receives a null browser, native key code 0 and no modifier flags.
            // CefSharp passes the browser and the key's own code and modifiers.
            return handler.OnPreKeyEvent(this, null, type, windowsKeyCode, 0, CefEventFlags.None, false, ref isKeyboardShortcut)
                || handler.OnKeyEvent(this, null, type, windowsKeyCode, 0, CefEventFlags.None, false);
        }

        internal Task<JavascriptResponse> Evaluate(string script)
        {
            TaskCompletionSource<JavascriptResponse> result = new TaskCompletionSource<JavascriptResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool queued = Post(() =>
            {
                try
                {
                    // With no page loaded yet, this stub gives an unsuccessful response.
                    // CefSharp's EvaluateScriptAsync throws when the browser cannot run script
                    // yet.
                    JsValue value = engine == null ? null : engine.Evaluate(script);
                    if (value == null)
                        result.SetResult(new JavascriptResponse());
                    else if (value.IsPromise())
                        Await(value.AsObject(), result);
                    else
                        result.SetResult(new JavascriptResponse { Success = true, Result = ToClr(value) });
                }
                catch (Exception)
                {
                    result.TrySetResult(new JavascriptResponse());
                }
                Repaint();
            });
            if (!queued)
                result.SetResult(new JavascriptResponse());
            return result.Task;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!started && !string.IsNullOrEmpty(Address))
                Load(Address);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            SendKeyEvent(KeyType.RawKeyDown, (int)e.KeyCode);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Only the address, the title and the body text are drawn. Layout, styles and images
            // are not rendered, unlike the real browser.
            base.OnPaint(e);
            string[] parts = pageText.Split(new[] { '\n' }, 2);
            TextRenderer.DrawText(e.Graphics, Address, Font, new Point(8, 8), Color.Gray);
            using (Font bold = new Font(Font.FontFamily, Font.Size * 1.5f, FontStyle.Bold))
            {
                TextRenderer.DrawText(e.Graphics, parts[0], bold, new Point(8, 16 + Font.Height), ForeColor);
                Rectangle body = new Rectangle(8, 24 + Font.Height + bold.Height, Width - 16, Height);
                TextRenderer.DrawText(e.Graphics, parts.Length > 1 ? parts[1] : "", Font, body, ForeColor, TextFormatFlags.WordBreak);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                queue.CompleteAdding();
            base.Dispose(disposing);
        }

        private bool Post(Action action)
        {
            try
            {
                queue.Add(action);
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("ChromiumWebBrowser: " + e);
            }
        }

        private void Navigate(string url)
        {
            Address = url;
            AddressChanged?.Invoke(this, new AddressChangedEventArgs(url));
            Uri uri = new Uri(url);
            IDocument doc;
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                IResponse response = context.GetService<IDocumentLoader>().FetchAsync(DocumentRequest.Get(new Url(url))).Task.GetAwaiter().GetResult();
                doc = context.OpenAsync(response).GetAwaiter().GetResult();
            }
            else
            {
                using (Stream content = OpenLocal(uri, url) ?? new MemoryStream(Encoding.UTF8.GetBytes("<title>Not found</title>" + WebUtility.HtmlEncode(url))))
                    doc = context.OpenAsync(r => r.Content(content).Address(url)).GetAwaiter().GetResult();
            }
            if (doc.ActiveElement == null && doc.Body is IHtmlElement body)
            {
                // The body holds the focus, as in a browser.
                body.SetAttribute("tabindex", "-1");
                body.DoFocus();
            }
            engine = context.GetService<JsScriptingService>().GetOrCreateJint(doc);
            document = doc;
            IsBrowserInitialized = true;
            Repaint();
            FrameLoadEnd?.Invoke(this, EventArgs.Empty);
        }

        private static Stream OpenLocal(Uri uri, string url)
        {
            if (uri.IsFile)
                return File.Exists(uri.LocalPath) ? File.OpenRead(uri.LocalPath) : null;
            CefCustomScheme scheme = Cef.Settings.Schemes.FirstOrDefault(s => string.Equals(s.SchemeName, uri.Scheme, StringComparison.OrdinalIgnoreCase));
            return scheme?.SchemeHandlerFactory.Create(url);
        }

        /// <summary>Installs the registered objects in each new page's engine, before its scripts run.</summary>
        private Engine CreateEngine(IWindow window, Options options)
        {
            Engine e = new Engine(options);
            JsValue promising = e.Evaluate("(function (call) { return function () { var args = Array.prototype.slice.call(arguments);"
                + " return new Promise(function (resolve, reject) { call(args, resolve, function (m) { reject(new Error(m)); }); }); }; })");
            foreach (KeyValuePair<string, object> bound in boundObjects)
            {
                JsObject obj = new JsObject(e);
                object target = bound.Value;
                foreach (MethodInfo method in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(m => m.DeclaringType != typeof(object) && !m.IsSpecialName).GroupBy(m => m.Name).Select(g => g.First()))
                {
                    obj.Set(method.Name, e.Invoke(promising, new ClrFunction(e, method.Name, (self, args) => CallBound(e, target, method, args))));
                }
                e.SetValue(bound.Key, obj);
            }
            return e;
        }

        /// <summary>Runs a bound method on the thread pool; its result settles the page's promise on the script thread.</summary>
        private JsValue CallBound(Engine e, object target, MethodInfo method, JsValue[] call)
        {
            // Jint reuses the argument array once the call returns.
            JsArray args = call[0].AsArray();
            JsValue resolve = call[1], reject = call[2];
            ParameterInfo[] parameters = method.GetParameters();
            object[] values = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                if (i < args.Length && !args[(uint)i].IsUndefined())
                    values[i] = ToParameter(ToClr(args[(uint)i]), parameters[i].ParameterType);
                else if (parameters[i].HasDefaultValue)
                    values[i] = parameters[i].DefaultValue;
            }
            Task.Run(() => method.Invoke(target, values)).ContinueWith(t => Post(() =>
            {
                Exception error = t.Exception?.InnerException;
                if (error != null)
                    e.Invoke(reject, (error.InnerException ?? error).Message);
                else
                    e.Invoke(resolve, JsValue.FromObject(e, t.Result));
                e.Advanced.ProcessTasks();
                Repaint();
            }));
            return JsValue.Undefined;
        }

        private void Await(ObjectInstance promise, TaskCompletionSource<JavascriptResponse> result)
        {
            engine.Invoke(promise.Get("then"), promise, new object[]
            {
                new ClrFunction(engine, "", (self, a) =>
                {
                    result.TrySetResult(new JavascriptResponse { Success = true, Result = ToClr(a.Length > 0 ? a[0] : JsValue.Undefined) });
                    return JsValue.Undefined;
                }),
                new ClrFunction(engine, "", (self, a) =>
                {
                    result.TrySetResult(new JavascriptResponse());
                    return JsValue.Undefined;
                })
            });
            engine.Advanced.ProcessTasks();
        }

        /// <summary>Jint's own conversion, but integral numbers as int and arrays as List&lt;object&gt;.</summary>
        private static object ToClr(JsValue value)
        {
            if (value.IsNumber())
            {
                double d = value.AsNumber();
                return d % 1 == 0 && d >= int.MinValue && d <= int.MaxValue ? (object)(int)d : d;
            }
            if (value.IsArray())
            {
                JsArray array = value.AsArray();
                List<object> list = new List<object>();
                for (uint i = 0; i < array.Length; i++)
                    list.Add(ToClr(array[i]));
                return list;
            }
            return value.ToObject();
        }

        private static object ToParameter(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }

        /// <summary>Takes a snapshot of the page's title and text (on the script thread) for OnPaint.</summary>
        private void Repaint()
        {
            string text = document == null ? "" : document.Title + "\n" + Regex.Replace(TextOf(document.Body), @" *\n[\s]*", "\n").Trim();
            if (text == pageText)
                return;
            pageText = text;
            try
            {
                if (IsHandleCreated)
                    BeginInvoke((Action)Invalidate);
            }
            catch (InvalidOperationException)
            {
                // The handle went away meanwhile; the next one paints the new text.
            }
        }

        private static string TextOf(INode node)
        {
            if (node == null || node is IHtmlScriptElement || node is IHtmlStyleElement)
                return "";
            if (node is IText)
                return Regex.Replace(node.TextContent, @"\s+", " ");
            if (node is IHtmlInputElement input)
                return "[" + (input.Type == "password" ? new string('*', input.Value.Length) : input.Value) + "]";
            string text = string.Concat(node.ChildNodes.Select(TextOf));
            return node is IElement element && BlockTags.Contains(element.LocalName) ? "\n" + text + "\n" : text;
        }

        /// <summary>Links, forms and location changes in the page navigate the control.</summary>
        private class LinkNavigation : INavigationHandler
        {
            private readonly ChromiumWebBrowser browser;

            public LinkNavigation(ChromiumWebBrowser browser)
            {
                this.browser = browser;
            }

            public bool SupportsProtocol(string protocol)
            {
                return protocol != "javascript";
            }

            public Task<IDocument> NavigateAsync(DocumentRequest request, CancellationToken cancel)
            {
                browser.Load(request.Target.Href);
                return Task.FromResult(browser.document);
            }
        }
    }
}
