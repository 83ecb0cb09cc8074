// Stand-in for the browser engine behind Mono's WebBrowser control, loaded as "mono-webkit" when
// MONO_BROWSER_ENGINE=webkit. No scripts, no rendering, no history: it loads pages over HTTP with one cookie
// jar, hands the body's markup over verbatim, finds elements by tag and submits a form on "Click".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.WebBrowser;
using Mono.WebBrowser.DOM;

#pragma warning disable 67
namespace Mono.WebKit
{
    public class WebBrowser : IWebBrowser, INavigation
    {
        private SynchronizationContext ui;
        private CookieContainer cookies = new CookieContainer();
        private Element page;
        public event LoadStartedEventHandler LoadStarted;
        public event LoadFinishedEventHandler LoadFinished;

        public bool Load(IntPtr handle, int width, int height)
        {
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
            return true;
        }

        public IDocument Document => page;
        public INavigation Navigation => this;
        public void Go(string url) => Open(url, "GET", null);

        /// <summary>Loads the page later on the UI thread, never inside the call that asked for it.</summary>
        internal void Open(string url, string method, string data)
        {
            ui.Post(delegate
            {
                LoadStarted?.Invoke(this, new LoadStartedEventArgs(url, ""));
                page = new Element(this, url, Fetch(url, method, data));
                LoadFinished?.Invoke(this, new LoadFinishedEventArgs(url));
            }, null);
        }

        private string Fetch(string url, string method, string data)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.CookieContainer = cookies;
                request.Method = method;
                if (data != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(data);
                    request.ContentType = "application/x-www-form-urlencoded";
                    using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                {
                    // Only the Content-Type header decides the encoding, falling back to UTF-8; a
                    // real browser engine also honours a charset declared in a meta tag of the
                    // page.
                    Match charset = Regex.Match(response.ContentType ?? "", "charset=([^;]+)", RegexOptions.IgnoreCase);
                    return new StreamReader(response.GetResponseStream(), charset.Success ? Encoding.GetEncoding(charset.Groups[1].Value.Trim()) : Encoding.UTF8).ReadToEnd();
                }
            }
            catch (System.Exception e)
            {
                // No answer at all: a small error page, as a browser shows one.
                return "<html><body>" + WebUtility.HtmlEncode(e.Message) + "</body></html>";
            }
        }

        // The rest is not on NotenChecker's path.
        public void Activate() { } public void Deactivate() { } public void ExecuteScript(string script) { }
        public void FocusIn(FocusOption focus) { } public void FocusOut() { } public void Render(byte[] data) { }
        public void Render(string html) { } public void Render(string html, string uri, string contentType) { }
        public void Resize(int width, int height) { } public void Shutdown() { } public bool Initialized { get; }
        public bool Offline { get; set; } public IWindow Window { get; }
        public event AlertEventHandler Alert; public event ContextMenuEventHandler ContextMenuShown;
        public event CreateNewWindowEventHandler CreateNewWindow; public event EventHandler Focus;
        public event NodeEventHandler KeyDown, KeyPress, KeyUp, MouseClick, MouseDoubleClick, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseUp;
        public event LoadCommitedEventHandler LoadCommited;
        public event NavigationRequestedEventHandler NavigationRequested;
        public event ProgressChangedEventHandler ProgressChanged;
        public event SecurityChangedEventHandler SecurityChanged; public event StatusChangedEventHandler StatusChanged;
        public bool Back() => false; public bool Forward() => false; public void Go(int index) { }
        public void Go(int index, bool relative) { } public void Go(string url, LoadFlags flags) { }
        public void Home() { } public void Reload() { } public void Reload(ReloadOption option) { }
        public void Stop() { } public bool CanGoBack => false;
        public bool CanGoForward => false; public int HistoryCount => 0;
    }

    public class Elements : ArrayList, IElementCollection
    {
        IElement IElementCollection.this[int index] { get { return (IElement)this[index]; } set { this[index] = value; } }
        INode INodeList.this[int index] { get { return (INode)this[index]; } set { this[index] = value; } }
    }

    /// <summary>One tag of the page; the body is the document. Each element is its own Owner, as Mono's
    /// HtmlElement.InvokeMember runs its script on the Owner without naming the element.</summary>
    public class Element : IDocument, IElement
    {
        private WebBrowser browser;
        private Element body;
        private List<Element> all = new List<Element>();
        private Hashtable attributes = new Hashtable();
        private int position;
        private string markup;

        /// <summary>The page's body, holding every tag of its markup.</summary>
        internal Element(WebBrowser browser, string url, string html)
        {
            this.browser = browser;
            Url = url;
            TagName = "BODY";
            body = this;
            Match inner = Regex.Match(html, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            markup = inner.Success ? inner.Groups[1].Value : html;
            foreach (Match tag in Regex.Matches(markup, @"<(\w+)([^>]*)>"))
            {
                Element e = new Element { browser = browser, body = this, Url = url, TagName = tag.Groups[1].Value.ToUpper(), position = tag.Index };
                // Only double-quoted attribute values are read; a real HTML parser also accepts
                // single-quoted and unquoted values, which are dropped here.
                foreach (Match a in Regex.Matches(tag.Groups[2].Value, "([\\w-]+)\\s*=\\s*\"([^\"]*)\""))
                    e.SetAttribute(a.Groups[1].Value, WebUtility.HtmlDecode(a.Groups[2].Value));
                all.Add(e);
            }
        }

        private Element() { }

        public string Url { get; private set; }
        public string TagName { get; private set; }
        public IElement Body => body;
        public IDocument Owner => this;
        /// <summary>
        /// Tags other than the body keep a null markup, so their InnerHTML is null and their
        /// InnerText empty, where a real DOM returns the element's own content; both setters ignore
        /// their value instead of replacing the content.
        /// </summary>
        public string InnerHTML { get { return markup; } set { } }
        public string InnerText { get { return WebUtility.HtmlDecode(Regex.Replace(markup ?? "", "<[^>]*>", "")); } set { } }
        public string GetAttribute(string name) => (string)attributes[name.ToLower()];
        public void SetAttribute(string name, string value) { attributes[name.ToLower()] = value; }
        public bool HasAttribute(string name) => attributes.ContainsKey(name.ToLower());

        public IElementCollection GetElementsByTagName(string name)
        {
            Elements found = new Elements();
            // The search always covers every tag of the page, even when called on an inner
            // element, whereas a real DOM returns only that element's descendants.
            found.AddRange(body.all.FindAll(e => e.TagName == name.ToUpper()));
            return found;
        }

        /// <summary>Mono's InvokeMember("Click") arrives as "eval ('Click()');": a submit input sends its form.</summary>
        public string InvokeScript(string script)
        {
            // Any other script is ignored and gives null, where a real engine would evaluate it.
            if (script != "eval ('Click()');" || (GetAttribute("type") ?? "").ToLower() != "submit")
                return null;
            Element form = body.all.LastOrDefault(e => e.TagName == "FORM" && e.position < position);
            if (form == null)
                return null;
            int end = body.markup.IndexOf("</form>", form.position, StringComparison.OrdinalIgnoreCase);
            // Every named INPUT between the form's start and its closing tag is sent, other submit
            // buttons and unchecked boxes included, with spaces as %20. A browser sends only the
            // clicked submit button and checked boxes, encodes spaces as +, and also sends select
            // and textarea fields.
            string data = string.Join("&", body.all
                .Where(e => e.position > form.position && (end < 0 || e.position < end) && e.TagName == "INPUT" && e.GetAttribute("name") != null)
                .Select(e => Uri.EscapeDataString(e.GetAttribute("name")) + "=" + Uri.EscapeDataString(e.GetAttribute("value") ?? "")));
            string action = new Uri(new Uri(Url), form.GetAttribute("action") ?? "").AbsoluteUri;
            if ((form.GetAttribute("method") ?? "get").ToLower() == "post")
                browser.Open(action, "POST", data);
            else
                browser.Open(action.Split('?')[0] + "?" + data, "GET", null);
            return null;
        }

        // The rest is not on NotenChecker's path.
        public INode AppendChild(INode child) => null; public IElement AppendChild(IElement child) => null;
        public void AttachEventHandler(string eventName, Delegate handler) { } public void FireEvent(string eventName) { }
        public void AttachEventHandler(string eventName, EventHandler handler) { }
        public void DetachEventHandler(string eventName, Delegate handler) { }
        public void DetachEventHandler(string eventName, EventHandler handler) { }
        public INode InsertBefore(INode newChild, INode refChild) => null; public INode RemoveChild(INode child) => null;
        public INode ReplaceChild(INode newChild, INode oldChild) => null; public IElement GetElement(int x, int y) => null;
        public IAttribute CreateAttribute(string name) => null; public IElement CreateElement(string tagName) => null;
        public IElement GetElementById(string id) => null; public void Write(string text) { }
        public void Blur() { } public void Focus() { } public void ScrollIntoView(bool alignWithTop) { }
        public IntPtr AccessibleObject { get; } public IAttributeCollection Attributes { get; }
        public INodeList ChildNodes { get; } public INode FirstChild { get; } public INode LastChild { get; }
        public string LocalName { get; } public INode Next { get; } public INode Parent { get; }
        public INode Previous { get; } public NodeType Type { get; } public string Value { get; set; }
        public IElement Active { get; } public string ActiveLinkColor { get; set; }
        public IElementCollection Anchors { get; } public IElementCollection Applets { get; }
        public string BackColor { get; set; } public string Background { get; set; } public string Charset { get; set; }
        public string Cookie { get; set; } public IDocumentType DocType { get; }
        public IElement DocumentElement { get; } public string Domain { get; } public string ForeColor { get; set; }
        public IElementCollection Forms { get; } public IElementCollection Images { get; }
        public IDOMImplementation Implementation { get; } public string LinkColor { get; set; }
        public IElementCollection Links { get; } public IStylesheetList Stylesheets { get; }
        public string Title { get; set; } public string VisitedLinkColor { get; set; } public IWindow Window { get; }
        public IElementCollection All { get; } public IElementCollection Children { get; }
        public int ClientHeight { get; } public int ClientWidth { get; } public Stream ContentStream { get; }
        public bool Disabled { get; set; } public int OffsetHeight { get; } public int OffsetLeft { get; }
        public IElement OffsetParent { get; } public int OffsetTop { get; } public int OffsetWidth { get; }
        public string OuterHTML { get; set; } public string OuterText { get; set; } public int ScrollHeight { get; }
        public int ScrollLeft { get; set; } public int ScrollTop { get; set; } public int ScrollWidth { get; }
        public string Style { get; set; } public int TabIndex { get; set; }
        public event EventHandler LoadStopped;
        public event NodeEventHandler Click, DoubleClick, KeyDown, KeyPress, KeyUp, MouseDown, MouseEnter, MouseLeave, MouseMove, MouseOver, MouseUp, OnBlur, OnFocus;
    }
}
