// Stand-in for the WebView2 browser control, with only the types and members that ChatWindow
// uses. It renders no HTML: the console plays the page. Each line of standard input is something
// the page does (a JSON message it posts, or navigate, open, microphone, certificate), and what
// the page would see is written to standard output. The real control needs Edge's WebView2 runtime
// on Windows, so it is used only when the program is built there.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        /// <summary>
        /// The environment argument is ignored here, unlike the real control, which starts its
        /// browser from it. This stub instead reports the form's bounds and starts a background
        /// thread that hands each line of standard input to the UI thread through BeginInvoke.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            CoreWebView2 = new CoreWebView2();
            // The page sees its window's place, size and state (screenX, outerWidth,
            // visibilityState); each change is one line.
            Form window = FindForm();
            string reported = null;
            EventHandler report = (sender, args) => {
                string line = "window " + window.Left + "," + window.Top + " " + window.Width + "x" + window.Height + " " + window.WindowState;
                if (line != reported) Console.Out.WriteLine(reported = line);
            };
            window.Move += report;
            window.Resize += report;
            report(null, null);
            var reader = new Thread(() => {
                string line;
                while ((line = Console.In.ReadLine()) != null) {
                    string command = line;
                    BeginInvoke(new Action(() => CoreWebView2.Play(command)));
                }
            }) { IsBackground = true };
            reader.Start();
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { Document }
    public enum CoreWebView2PermissionKind { Microphone }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { Default, AlwaysAllow }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// The browser arguments are dropped here, whereas the real options object keeps them in
        /// AdditionalBrowserArguments for the browser process.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            // The real environment creates its user data folder; the window writes beside it.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public Stream Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; }
        public string Headers { get; set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2Deferral
    {
        readonly Action completed;
        internal CoreWebView2Deferral(Action completed) { this.completed = completed; }
        public void Complete() { completed(); }
    }

    public class CoreWebView2Certificate
    {
        readonly X509Certificate2 certificate;
        internal CoreWebView2Certificate(X509Certificate2 certificate) { this.certificate = certificate; }
        public X509Certificate2 ToX509Certificate2() { return certificate; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public CoreWebView2Certificate ServerCertificate { get; internal set; }
        public CoreWebView2ServerCertificateErrorAction Action { get; set; } = CoreWebView2ServerCertificateErrorAction.Default;
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral deferral;
        internal Action completed;
        public CoreWebView2PermissionKind PermissionKind { get; internal set; }
        public string Uri { get; internal set; }
        public bool IsUserInitiated { get; internal set; }
        public bool SavesInProfile { get; set; } = true;
        public CoreWebView2PermissionState State { get; set; }

        public CoreWebView2Deferral GetDeferral() {
            return deferral = new CoreWebView2Deferral(completed);
        }
    }

    public class CoreWebView2
    {
        readonly List<string> scripts = new List<string>();
        readonly List<Regex> filters = new List<Regex>();

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            scripts.Add(javaScript);
            return Task.FromResult(scripts.Count.ToString());
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) {
            // '*' matches any run of characters. Example: "https://a.example/*" matches
            // "https://a.example/?window=1".
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));
        }

        public void PostWebMessageAsJson(string webMessageAsJson) {
            Console.Out.WriteLine(webMessageAsJson);
        }

        /// <summary>
        /// Here NavigationStarting, the resource request and the document line all happen
        /// synchronously inside this call, while the real Navigate returns at once and raises its
        /// events later.
        /// </summary>
        public void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) { Console.Out.WriteLine("navigation cancelled " + uri); return; }
            var requested = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            if (filters.Exists(filter => filter.IsMatch(uri))) WebResourceRequested?.Invoke(this, requested);
            // Without a response there is no network to ask, so the document is empty.
            var response = requested.Response ?? new CoreWebView2WebResourceResponse { StatusCode = 200, Headers = "" };
            var document = new MemoryStream();
            if (response.Content != null) using (response.Content) response.Content.CopyTo(document);
            Source = uri;
            Console.Out.WriteLine("document " + uri + " " + response.StatusCode + " " + document.Length + " " + response.Headers.Replace("\r\n", " | "));
            foreach (string script in scripts) Console.Out.WriteLine("script " + script);
        }

        internal void Play(string line) {
            string[] parts = line.Split(new[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1] : "";
            if (parts[0] == "navigate") {
                Navigate(argument);
            } else if (parts[0] == "open") {
                var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = argument };
                NewWindowRequested?.Invoke(this, args);
                Console.Out.WriteLine("new window " + argument + (args.Handled ? " handled" : " not handled"));
            } else if (parts[0] == "microphone") {
                var args = new CoreWebView2PermissionRequestedEventArgs { PermissionKind = CoreWebView2PermissionKind.Microphone, Uri = Source, IsUserInitiated = true };
                args.completed = () => Console.Out.WriteLine("permission Microphone " + args.State + (args.SavesInProfile ? " saved" : ""));
                PermissionRequested?.Invoke(this, args);
                if (args.deferral == null) args.completed();
            } else if (parts[0] == "certificate") {
                var args = new CoreWebView2ServerCertificateErrorDetectedEventArgs { ServerCertificate = new CoreWebView2Certificate(new X509Certificate2(argument)) };
                ServerCertificateErrorDetected?.Invoke(this, args);
                Console.Out.WriteLine("certificate " + args.Action);
            } else {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = line });
            }
        }
    }
}
