// Stand-in for the Microsoft.Web.WebView2 package, compiled where WebView2's browser cannot run
// (Mono on Linux: the real control needs WebView2Loader.dll and user32). It is not a browser: it
// reads a page's <title>, paints the title and address as text, and lets a test act as the page's
// script. Same namespaces, names and signatures as the package, only the members the program calls.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment() { }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; private set; }

        internal CoreWebView2InitializationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }
    }

    public class CoreWebView2
    {
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;

        internal CoreWebView2()
        {
            Source = "about:blank";
            DocumentTitle = "";
        }

        public void Navigate(string uri)
        {
            Source = uri;
            DocumentTitle = ReadTitle(uri);
            if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
        }

        // The page's script calls window.open(uri).
        public void ScriptOpenWindow(string uri)
        {
            CoreWebView2NewWindowRequestedEventArgs e = new CoreWebView2NewWindowRequestedEventArgs(uri);
            if (NewWindowRequested != null) NewWindowRequested(this, e);
            // Without a deferral the request is complete when the handlers return.
            if (!e.DeferralTaken) e.Complete();
        }

        // The page's script calls window.close().
        public void ScriptCloseWindow()
        {
            if (WindowCloseRequested != null) WindowCloseRequested(this, null);
        }

        private static string ReadTitle(string uri)
        {
            try
            {
                // WebRequest reads http, https and file addresses alike.
                WebRequest request = WebRequest.Create(uri);
                request.Timeout = 5000;
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    Match m = Regex.Match(reader.ReadToEnd(), "<title[^>]*>(.*?)</title>",
                        RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
                }
            }
            catch
            {
                return "";
            }
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; private set; }
        public CoreWebView2 NewWindow { get; set; }
        public bool Handled { get; set; }
        internal bool DeferralTaken;

        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public CoreWebView2Deferral GetDeferral()
        {
            DeferralTaken = true;
            return new CoreWebView2Deferral(this);
        }

        // As the browser does: a handled request with a new window loads the page there.
        internal void Complete()
        {
            if (Handled && NewWindow != null) NewWindow.Navigate(Uri);
        }
    }

    public class CoreWebView2Deferral
    {
        private CoreWebView2NewWindowRequestedEventArgs request;

        internal CoreWebView2Deferral(CoreWebView2NewWindowRequestedEventArgs e)
        {
            request = e;
        }

        public void Complete()
        {
            if (request == null) return;
            CoreWebView2NewWindowRequestedEventArgs e = request;
            request = null;
            e.Complete();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class WebView2 : Control
    {
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2();
                CoreWebView2.DocumentTitleChanged += delegate { Invalidate(); };
                if (CoreWebView2InitializationCompleted != null)
                    CoreWebView2InitializationCompleted(this, new CoreWebView2InitializationCompletedEventArgs(true));
            }
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (CoreWebView2 == null) return;
            TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source,
                Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
    }
}
