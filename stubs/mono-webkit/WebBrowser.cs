// A stand-in for the browser engine, not an engine: it draws nothing and runs no script. Mono's
// WebBrowser loads it with MONO_BROWSER_ENGINE=webkit. A page that is navigated to counts as loaded
// ("loaded <url>" on standard output), each script call is written to standard output, and each line
// on standard input, Method<TAB>argument<TAB>..., calls that method of the WebBrowser's
// ObjectForScripting on the UI thread, as the page would through window.external.
using System;
using System.Globalization;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Windows.Forms;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        Control control;
        SynchronizationContext ui;
        string url;
        IDocument document;

        public bool Load(IntPtr handle, int width, int height)
        {
            control = Control.FromHandle(handle);
            ui = SynchronizationContext.Current;
            document = (IDocument)new ScriptDocument().GetTransparentProxy();
            // Only the first engine of the program reads standard input.
            if (Interlocked.Exchange(ref reading, 1) == 0)
            {
                Thread input = new Thread(ReadInput);
                input.IsBackground = true;
                input.Start();
            }
            return true;
        }

        static int reading;

        void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string[] parts = line.Split('\t');
                if (parts[0].Length > 0)
                    ui.Post(CallExternal, parts);
            }
        }

        void CallExternal(object state)
        {
            string[] parts = (string[])state;
            object target = ((System.Windows.Forms.WebBrowser)control).ObjectForScripting;
            MethodInfo m = target == null ? null : target.GetType().GetMethod(parts[0]);
            ParameterInfo[] pi = m == null ? null : m.GetParameters();
            if (pi == null || pi.Length != parts.Length - 1)
            {
                Console.Error.WriteLine("no method {0} with {1} arguments", parts[0], parts.Length - 1);
                return;
            }
            object[] args = new object[pi.Length];
            for (int i = 0; i < pi.Length; i++)
                args[i] = Convert.ChangeType(parts[i + 1], pi[i].ParameterType, CultureInfo.InvariantCulture);
            m.Invoke(target, args);
        }

        void Loaded(object state)
        {
            Console.WriteLine("loaded {0}", url);
            if (LoadCommited != null) LoadCommited(this, new LoadCommitedEventArgs(url));
            if (LoadFinished != null) LoadFinished(this, new LoadFinishedEventArgs(url));
        }

        // What HtmlDocument.InvokeScript hands over, eval ('Name(args)');, is written as Name(args).
        class ScriptDocument : RealProxy
        {
            public ScriptDocument() : base(typeof(IDocument)) { }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                object ret = null;
                if (call.MethodName == "InvokeScript")
                {
                    string s = (string)call.Args[0];
                    if (s.StartsWith("eval ('") && s.EndsWith("');")) s = s.Substring(7, s.Length - 10);
                    Console.WriteLine(s.Replace("\r", "").Replace("\n", " "));
                    ret = string.Empty;
                }
                else if (call.MethodName == "GetHashCode")
                {
                    ret = 0;
                }
                else
                {
                    // Every other document member answers null, or a zero or false for value
                    // types, where a real engine's document gives the loaded page's title,
                    // elements and the rest.
                    Type t = ((MethodInfo)call.MethodBase).ReturnType;
                    if (t.IsValueType && t != typeof(void)) ret = Activator.CreateInstance(t);
                }
                return new ReturnMessage(ret, null, 0, call.LogicalCallContext, call);
            }
        }

        public void Go(string url)
        {
            this.url = url;
            ui.Post(Loaded, null);
        }

        public void Go(string url, LoadFlags flags) { Go(url); }

        public void Reload()
        {
            if (url != null) Go(url);
        }

        public void Reload(ReloadOption option) { Reload(); }

        public IDocument Document { get { return url == null ? null : document; } }
        public INavigation Navigation { get { return this; } }
        public bool Initialized { get { return control != null; } }

        // Nothing below is reached by the program: each does nothing or returns a default.
        public void Activate() { }
        public void Deactivate() { }
        public void ExecuteScript(string script) { }
        public void FocusIn(FocusOption focus) { }
        public void FocusOut() { }
        public void Render(byte[] data) { }
        public void Render(string html) { }
        public void Render(string html, string uri, string contentType) { }
        public void Resize(int width, int height) { }
        public void Shutdown() { }
        public bool Offline { get; set; }
        public IWindow Window { get { return null; } }
        public bool Back() { return false; }
        public bool Forward() { return false; }
        public void Go(int index) { }
        public void Go(int index, bool relative) { }
        public void Home() { }
        public void Stop() { }
        public bool CanGoBack { get { return false; } }
        public bool CanGoForward { get { return false; } }
        public int HistoryCount { get { return 0; } }

        public event LoadCommitedEventHandler LoadCommited;
        public event LoadFinishedEventHandler LoadFinished;
        public event AlertEventHandler Alert { add { } remove { } }
        public event ContextMenuEventHandler ContextMenuShown { add { } remove { } }
        public event CreateNewWindowEventHandler CreateNewWindow { add { } remove { } }
        public event EventHandler Focus { add { } remove { } }
        public event NodeEventHandler KeyDown { add { } remove { } }
        public event NodeEventHandler KeyPress { add { } remove { } }
        public event NodeEventHandler KeyUp { add { } remove { } }
        public event LoadStartedEventHandler LoadStarted { add { } remove { } }
        public event NodeEventHandler MouseClick { add { } remove { } }
        public event NodeEventHandler MouseDoubleClick { add { } remove { } }
        public event NodeEventHandler MouseDown { add { } remove { } }
        public event NodeEventHandler MouseEnter { add { } remove { } }
        public event NodeEventHandler MouseLeave { add { } remove { } }
        public event NodeEventHandler MouseMove { add { } remove { } }
        public event NodeEventHandler MouseUp { add { } remove { } }
        public event NavigationRequestedEventHandler NavigationRequested { add { } remove { } }
        public event ProgressChangedEventHandler ProgressChanged { add { } remove { } }
        public event SecurityChangedEventHandler SecurityChanged { add { } remove { } }
        public event StatusChangedEventHandler StatusChanged { add { } remove { } }
    }
}
