// Stand-in for GeckoFX 29's GeckoWebBrowser control and the DOM pieces Form1 uses, written from
// Form1's calls. It renders no HTML: it fetches a page, shows its text, links and text fields as
// plain controls, keeps a history, and raises the events Form1 handles.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Gecko.DOM;
using Gecko.Events;

namespace Gecko
{
    public class GeckoWebBrowser : Control
    {
        private static readonly Regex Parts = new Regex(
            @"<a\b([^>]*)>(.*?)</a>|<input\b([^>]*)>|<(br|p|div|h\d|li|tr)\b[^>]*>|<[^>]*>|([^<]+)",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly List<Uri> history = new List<Uri>();
        private int historyIndex = -1;
        private WebClient loading;
        private readonly FlowLayoutPanel page = new FlowLayoutPanel();

        public GeckoWebBrowser()
        {
            Document = new GeckoDocument();
            page.Dock = DockStyle.Fill;
            page.AutoScroll = true;
            page.MouseClick += (sender, e) => OnDomClick(page);
            Controls.Add(page);
        }

        public event EventHandler<DomMouseEventArgs> DomClick;
        public event EventHandler<GeckoCreateWindowEventArgs> CreateWindow;
        public event EventHandler<GeckoDocumentCompletedEventArgs> DocumentCompleted;

        public Uri Url { get; private set; }
        public string DocumentTitle { get; private set; }
        public GeckoDocument Document { get; private set; }

        public void Navigate(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url.Contains("://") ? url : "http://" + url, UriKind.Absolute, out uri))
            {
                Load(uri, historyIndex + 1);
            }
        }

        public void GoBack()
        {
            if (historyIndex > 0)
            {
                Load(history[historyIndex - 1], historyIndex - 1);
            }
        }

        public void GoForward()
        {
            if (historyIndex + 1 < history.Count)
            {
                Load(history[historyIndex + 1], historyIndex + 1);
            }
        }

        public void Stop()
        {
            if (loading != null)
            {
                loading.CancelAsync();
                loading = null;
            }
        }

        // The completion comes back on the UI thread, as the engine's does.
        private void Load(Uri uri, int index)
        {
            Stop();
            var client = new WebClient();
            loading = client;
            client.DownloadDataCompleted += (sender, e) =>
            {
                if (client != loading)
                {
                    return;
                }
                loading = null;
                if (e.Error != null)
                {
                    ShowPage("Problem loading page", WebUtility.HtmlEncode(e.Error.Message));
                }
                else
                {
                    string type = client.ResponseHeaders[HttpResponseHeader.ContentType] ?? "";
                    string disposition = client.ResponseHeaders["Content-Disposition"] ?? "";
                    if (!type.StartsWith("text/") || disposition.StartsWith("attachment"))
                    {
                        Match name = Regex.Match(disposition, "filename=\"?([^\";]+)");
                        string filename = name.Success ? name.Groups[1].Value : uri.Segments[uri.Segments.Length - 1];
                        LauncherDialog.OnDownload(this, new LauncherDialogEvent(uri.AbsoluteUri, filename, new MimeInfo(type)));
                        return;
                    }
                    string html = Encoding.UTF8.GetString(e.Result);
                    ShowPage(WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim()), html);
                }
                if (index == history.Count || history[index] != uri)
                {
                    history.RemoveRange(index, history.Count - index);
                    history.Add(uri);
                }
                historyIndex = index;
                Url = uri;
                if (DocumentCompleted != null)
                {
                    DocumentCompleted(this, new GeckoDocumentCompletedEventArgs());
                }
            };
            client.DownloadDataAsync(uri);
        }

        private void ShowPage(string title, string html)
        {
            DocumentTitle = title;
            while (page.Controls.Count > 0)
            {
                page.Controls[0].Dispose();
            }
            html = Regex.Replace(html, @"<(head|script|style)\b.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (Match part in Parts.Matches(html))
            {
                Control shown = null;
                if (part.Groups[2].Success)
                {
                    string href = Attribute(part.Groups[1].Value, "href");
                    string target = Attribute(part.Groups[1].Value, "target");
                    var link = new LinkLabel { Text = PlainText(part.Groups[2].Value), AutoSize = true };
                    link.MouseClick += (sender, e) => FollowLink(href, target);
                    shown = link;
                }
                else if (part.Groups[3].Success)
                {
                    shown = new TextBox { Text = Attribute(part.Groups[3].Value, "value") ?? "", Width = 200 };
                }
                else if (part.Groups[4].Success && page.Controls.Count > 0)
                {
                    page.SetFlowBreak(page.Controls[page.Controls.Count - 1], true);
                }
                else if (part.Groups[5].Success && PlainText(part.Groups[5].Value).Length > 0)
                {
                    shown = new Label { Text = PlainText(part.Groups[5].Value), AutoSize = true };
                }
                if (shown != null)
                {
                    Control clicked = shown;
                    clicked.MouseClick += (sender, e) => OnDomClick(clicked);
                    page.Controls.Add(clicked);
                }
            }
        }

        private static string PlainText(string html)
        {
            return Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", "")), @"\s+", " ").Trim();
        }

        private static string Attribute(string attributes, string name)
        {
            Match value = Regex.Match(attributes, name + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]*))", RegexOptions.IgnoreCase);
            return value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value + value.Groups[2].Value + value.Groups[3].Value) : null;
        }

        private void FollowLink(string href, string target)
        {
            string address = new Uri(Url, href).AbsoluteUri;
            if (target == "_blank")
            {
                var args = new GeckoCreateWindowEventArgs(address);
                if (CreateWindow != null)
                {
                    CreateWindow(this, args);
                }
                if (args.Cancel)
                {
                    return;
                }
            }
            Navigate(address);
        }

        private void OnDomClick(Control clicked)
        {
            if (DomClick != null)
            {
                DomClick(this, new DomMouseEventArgs(new DomEventTarget(clicked)));
            }
        }
    }

    public class GeckoDocument
    {
        /// <summary>
        /// In this stub the cookie is an ordinary property that is never stored or sent with
        /// requests. In Gecko, setting document.cookie adds to the cookie store, and reading it
        /// returns all of the page's cookies.
        /// </summary>
        public string Cookie { get; set; }

        // Form1 creates only keyboard events.
        public DomEventArgs CreateEvent(string type)
        {
            // Ignores the requested type and always returns a keyboard event, unlike Gecko, which
            // creates an event of the named kind.
            return new DomEventArgs(new KeyEvent());
        }
    }

    public interface nsIDOMKeyEvent
    {
        void InitKeyEvent(nsAString typeArg, bool canBubbleArg, bool cancelableArg, object viewArg, bool ctrlKeyArg, bool altKeyArg,
            bool shiftKeyArg, bool metaKeyArg, uint keyCodeArg, uint charCodeArg);
    }

    internal sealed class KeyEvent : nsIDOMKeyEvent
    {
        internal string Type;
        internal uint KeyCode;
        internal uint CharCode;

        public void InitKeyEvent(nsAString typeArg, bool canBubbleArg, bool cancelableArg, object viewArg, bool ctrlKeyArg, bool altKeyArg,
            bool shiftKeyArg, bool metaKeyArg, uint keyCodeArg, uint charCodeArg)
        {
            Type = typeArg.ToString();
            KeyCode = keyCodeArg;
            CharCode = charCodeArg;
        }
    }

    public class DomEventArgs : EventArgs
    {
        internal DomEventArgs(object domEvent)
        {
            DomEvent = domEvent;
        }

        public object DomEvent { get; private set; }
    }

    public class DomMouseEventArgs : DomEventArgs
    {
        /// <summary>
        /// This stub's mouse event carries no DOM event object (DomEvent is null), only the clicked
        /// control as Target, unlike Gecko's, which wraps the mouse event.
        /// </summary>
        internal DomMouseEventArgs(DomEventTarget target) : base(null)
        {
            Target = target;
        }

        public DomEventTarget Target { get; private set; }
    }
}

namespace Gecko.DOM
{
    public class DomEventTarget
    {
        private readonly Control element;

        internal DomEventTarget(Control element)
        {
            this.element = element;
        }

        // Acts as a focused text field on a trusted key event: keypress types its character at the
        // caret, or deletes the one before it for Backspace (8).
        public void DispatchEvent(DomEventArgs e)
        {
            var key = e.DomEvent as KeyEvent;
            if (key == null || key.Type != "keypress")
            {
                return;
            }
            var field = element as TextBoxBase;
            string text = element.Text;
            int caret = field != null ? field.SelectionStart : text.Length;
            if (key.KeyCode == 8 || key.CharCode == 8)
            {
                if (caret > 0)
                {
                    text = text.Remove(--caret, 1);
                }
            }
            else if (key.CharCode != 0)
            {
                text = text.Insert(caret++, ((char)key.CharCode).ToString());
            }
            element.Text = text;
            if (field != null)
            {
                field.SelectionStart = caret;
            }
        }
    }
}

namespace Gecko.Events
{
    public class GeckoDocumentCompletedEventArgs : EventArgs
    {
    }

    public class GeckoCreateWindowEventArgs : EventArgs
    {
        internal GeckoCreateWindowEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }
}
