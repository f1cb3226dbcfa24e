// Stand-in for the WebView2 runtime, a browser engine that no Linux machine has. Only the members
// that MainForm calls. It fetches each page for real and shows its title and links; activating a
// link (double-click or Enter) is the user's click: target=_blank raises NewWindowRequested, any
// other goes through Navigate. It cannot run JavaScript: ExecuteScriptAsync shows the script.
// On Windows the build takes the real NuGet package Microsoft.Web.WebView2 instead.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2EnvironmentOptions
    {
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public enum CoreWebView2WebErrorStatus
    {
        /// <summary>
        /// These are only three of WebView2's error statuses, so any other failure in this stub
        /// comes out as Unknown.
        /// </summary>
        Unknown,
        Timeout,
        CannotConnect,
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // This stub ignores every argument and never fails, unlike WebView2, whose CreateAsync
            // uses the given folders and throws WebView2RuntimeNotFoundException when no runtime
            // is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }

        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }

        public bool IsSuccess { get; private set; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }

        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly Action<Uri, string> _showPage;
        private readonly Action<string> _showScript;

        internal CoreWebView2(Action<Uri, string> showPage, Action<string> showScript)
        {
            _showPage = showPage;
            _showScript = showScript;
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            // The URI is not checked here, unlike WebView2, where Navigate throws
            // ArgumentException for an invalid URI.
            NavigationStarting?.Invoke(this, starting);
            if (!starting.Cancel)
                Load(uri);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            _showScript(javaScript);
            return Task.FromResult("null");
        }

        internal void OpenNewWindow(string uri)
        {
            // If no handler sets Handled, nothing happens here, unlike WebView2, which then opens
            // the URI in a new popup window.
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
        }

        private async void Load(string uri)
        {
            Uri source;
            Uri.TryCreate(uri, UriKind.Absolute, out source);
            string html = null;
            var status = CoreWebView2WebErrorStatus.Unknown;
            try
            {
                using (var response = await WebRequest.Create(uri).GetResponseAsync())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    source = response.ResponseUri;
                    html = await reader.ReadToEndAsync();
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.ConnectFailure)
                    status = CoreWebView2WebErrorStatus.CannotConnect;
                else if (ex.Status == WebExceptionStatus.Timeout)
                    status = CoreWebView2WebErrorStatus.Timeout;
            }
            catch (Exception)
            {
                // An address this engine cannot fetch: reported as Unknown.
            }
            _showPage(source, html);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(html != null, status));
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        private readonly Label _title = new Label { Dock = DockStyle.Top, Height = 32 };
        private readonly ListBox _links = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly TextBox _script = new TextBox
        {
            Dock = DockStyle.Bottom, Height = 80, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        };

        public WebView2()
        {
            _title.Font = new Font(Font.FontFamily, 13F, FontStyle.Bold);
            Controls.Add(_title);
            Controls.Add(_script);
            Controls.Add(_links);
            _links.BringToFront();
            _links.DoubleClick += (s, e) => Activate();
            _links.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                    Activate();
            };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// This stub has no public setter, unlike the WebView2 control, where assigning Source
        /// starts a navigation.
        /// </summary>
        public Uri Source { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(ShowPage,
                    script => _script.Text = "Script recibido (este stand-in no ejecuta JavaScript):\r\n" + script);
            return Task.FromResult(0);
        }

        private void ShowPage(Uri source, string html)
        {
            Source = source;
            _links.Items.Clear();
            if (html == null)
            {
                _title.Text = "No se pudo cargar " + source;
                return;
            }
            var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            _title.Text = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : source.ToString();
            foreach (Match a in Regex.Matches(html, @"<a\s([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var href = Regex.Match(a.Groups[1].Value, @"href\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
                if (!href.Success)
                    continue;
                Uri target;
                string address = WebUtility.HtmlDecode(href.Groups[1].Value);
                _links.Items.Add(new Link
                {
                    Text = WebUtility.HtmlDecode(Regex.Replace(a.Groups[2].Value, "<[^>]*>", "")).Trim(),
                    Href = Uri.TryCreate(source, address, out target) ? target.ToString() : address,
                    NewWindow = Regex.IsMatch(a.Groups[1].Value, @"target\s*=\s*[""']?_blank", RegexOptions.IgnoreCase),
                });
            }
        }

        private void Activate()
        {
            var link = _links.SelectedItem as Link;
            if (link == null)
                return;
            if (link.NewWindow)
                CoreWebView2.OpenNewWindow(link.Href);
            else
                CoreWebView2.Navigate(link.Href);
        }

        private class Link
        {
            public string Text;
            public string Href;
            public bool NewWindow;

            public override string ToString()
            {
                return Text + "  →  " + Href;
            }
        }
    }
}
