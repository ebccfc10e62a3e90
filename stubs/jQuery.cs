// Stand-in for Script#'s jQueryApi (jQuery 1.x) over AngleSharp, with the events a person sends, and for jQuery UI's
// position, which the code reaches through the maker's binding Jewl. There is no layout: offsets and widths come from
// inline styles or are 0.
using System;
using System.Collections.Generic;
using System.Html;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Document = System.Html.Document;
using Element = System.Html.Element;
using jQueryApi;

namespace jQueryApi
{
    public sealed class jQueryEvent
    {
        public int Which;
        public bool ShiftKey;
        public Element Target;
        internal bool Prevented, Stopped;

        public void PreventDefault() { Prevented = true; }
        public void StopPropagation() { Stopped = true; }
    }

    public sealed class jQueryXmlHttpRequest
    {
        public int Status;
    }

    public sealed class jQueryPosition
    {
        public int Left, Top;
    }

    public sealed class jQueryAjaxOptions
    {
        public string Url, Type;
        public bool Cache;
        public Dictionary Data;
        public Action<object, string, jQueryXmlHttpRequest> Success;
        public Action<jQueryXmlHttpRequest, string, Exception> Error;
    }

    public static class jQuery
    {
        public static jQueryObject Select(string selector) { return new jQueryObject(Document.Page.QuerySelectorAll(selector)); }
        public static jQueryObject FromElement(Element el) { return new jQueryObject(new[] { el.Node }); }

        public static jQueryObject FromHtml(string html)
        {
            IElement div = Document.Page.CreateElement("div");
            div.InnerHtml = html;
            return new jQueryObject(div.Children);
        }

        /// <summary>
        /// The request is sent synchronously and Cache is ignored; only the callbacks wait for a
        /// zero timer. Success gets the raw response text, whereas jQuery may parse it by type, and
        /// with Cache false it adds a timestamp to GET URLs.
        /// </summary>
        public static void Ajax(jQueryAjaxOptions options)
        {
            jQueryXmlHttpRequest xhr = new jQueryXmlHttpRequest();
            string data = null;
            try
            {
                HttpResponseMessage res = Window.Send(options.Type ?? "GET", options.Url, options.Data);
                xhr.Status = (int)res.StatusCode;
                data = res.Content.ReadAsStringAsync().Result;
            }
            catch (HttpRequestException) { }
            Window.SetTimeout(delegate
            {
                if (xhr.Status >= 200 && xhr.Status < 300) options.Success(data, "success", xhr);
                else if (options.Error != null) options.Error(xhr, "error", null);
            }, 0);
        }
    }

    public class jQueryObject
    {
        private sealed class Handler
        {
            public string Type, Ns;
            public Action<jQueryEvent> Fn;
        }

        private static readonly ConditionalWeakTable<IElement, List<Handler>> Handlers = new ConditionalWeakTable<IElement, List<Handler>>();
        private static readonly ConditionalWeakTable<IElement, Dictionary> Datas = new ConditionalWeakTable<IElement, Dictionary>();
        internal List<IElement> Elements;

        public jQueryObject() { }

        internal jQueryObject(IEnumerable<IElement> elements) { Elements = elements.ToList(); }

        public int Length { get { return Elements.Count; } }

        #region traversal
        public jQueryObject First() { return new jQueryObject(Elements.Take(1)); }
        public jQueryObject Last() { return new jQueryObject(Elements.TakeLast(1)); }
        public jQueryObject Next() { return new jQueryObject(Elements.Select(e => e.NextElementSibling).Where(e => e != null)); }
        public jQueryObject Find(string selector) { return new jQueryObject(Elements.SelectMany(e => e.QuerySelectorAll(selector))); }
        public jQueryObject Closest(string selector) { return new jQueryObject(Elements.Select(e => e.Closest(selector)).Where(e => e != null)); }
        public T Plugin<T>() where T : jQueryObject, new() { T t = new T(); t.Elements = Elements; return t; }

        public bool Is(string selector)
        {
            return Elements.Any(e => selector == ":visible" ? Visible(e) : e.Matches(selector));
        }

        /// <summary>
        /// Only inline style counts. A display:none set by a style element, such as one from
        /// Css.AddStyleOnce, still leaves the element visible here.
        /// </summary>
        private static bool Visible(IElement e)
        {
            return e == null || Style(e)["display"] != "none" && Visible(e.ParentElement);
        }
        #endregion

        #region content
        public string GetHtml() { return Elements.Count > 0 ? Elements[0].InnerHtml : null; }
        public jQueryObject Html(string html) { Elements.ForEach(e => e.InnerHtml = html); return this; }
        public jQueryObject Empty() { return Html(""); }
        public jQueryObject Remove() { Elements.ForEach(e => e.Remove()); return this; }
        public jQueryObject AddClass(string name) { Elements.ForEach(e => e.ClassList.Add(name)); return this; }

        public string GetValue()
        {
            IElement e = Elements.FirstOrDefault();
            return e is IHtmlInputElement i ? i.Value : e is IHtmlTextAreaElement t ? t.Value : null;
        }

        public jQueryObject Value(string value)
        {
            foreach (IElement e in Elements)
            {
                if (e is IHtmlInputElement i) i.Value = value;
                if (e is IHtmlTextAreaElement t) t.Value = value;
            }
            return this;
        }

        public jQueryObject Attribute(string name, string value)
        {
            foreach (IElement e in Elements)
            {
                if (value == null) e.RemoveAttribute(name); else e.SetAttribute(name, value);
                if (name == "src" && e is IHtmlImageElement) LoadImage(e, value);
            }
            return this;
        }

        public jQueryObject RemoveAttr(string name)
        {
            foreach (IHtmlInputElement i in Elements.OfType<IHtmlInputElement>().Where(i => name == "checked")) i.IsChecked = false;
            return Attribute(name, null);
        }

        /// <summary>
        /// Fires load or error only for images on the page's own host. An image from another host
        /// gets neither event, unlike in a browser.
        /// </summary>
        private static void LoadImage(IElement img, string src)
        {
            Uri url = new Uri(Window.Location.Uri, src);
            if (url.Authority != Window.Location.Uri.Authority) return;
            bool loaded;
            try { loaded = Window.Send("GET", url.AbsoluteUri, null).IsSuccessStatusCode; }
            catch (HttpRequestException) { loaded = false; }
            Window.SetTimeout(delegate { Fire(img, loaded ? "load" : "error", 0, false); }, 0);
        }

        public jQueryObject Data(string key, object value) { Elements.ForEach(e => Datas.GetValue(e, k => new Dictionary())[key] = value); return this; }

        public object GetDataValue(string key)
        {
            IElement e = Elements.FirstOrDefault();
            // A data- attribute comes back as its raw string, whereas jQuery converts numbers,
            // true, false, null and JSON.
            return e == null ? null : Datas.GetValue(e, k => new Dictionary())[key] ?? e.GetAttribute("data-" + key);
        }
        #endregion

        #region placement
        private static jQueryObject Of(object o)
        {
            string s = o as string;
            return o as jQueryObject ?? (s == null ? jQuery.FromElement((Element)o) : s.StartsWith("<") ? jQuery.FromHtml(s) : jQuery.Select(s));
        }

        public jQueryObject Append(object content) { INode[] n = Of(content).Elements.ToArray(); Elements.ForEach(e => e.Append(n)); return this; }
        public jQueryObject Prepend(object content) { INode[] n = Of(content).Elements.ToArray(); Elements.ForEach(e => e.Prepend(n)); return this; }
        public jQueryObject After(object content) { INode[] n = Of(content).Elements.ToArray(); Elements.ForEach(e => e.After(n)); return this; }
        public jQueryObject Before(object content) { INode[] n = Of(content).Elements.ToArray(); Elements.ForEach(e => e.Before(n)); return this; }
        public jQueryObject AppendTo(object target) { Of(target).Append(this); return this; }
        public jQueryObject PrependTo(object target) { Of(target).Prepend(this); return this; }
        public jQueryObject ReplaceWith(object content) { return Before(content).Remove(); }
        #endregion

        #region style
        private static Dictionary<string, string> Style(IElement e)
        {
            Dictionary<string, string> style = new Dictionary<string, string> { { "display", "" } };
            foreach (string[] p in (e.GetAttribute("style") ?? "").Split(';').Select(p => p.Split(':', 2)).Where(p => p.Length == 2))
                style[p[0].Trim()] = p[1].Trim();
            return style;
        }

        private int Px(string name)
        {
            string v;
            int px;
            return Elements.Count > 0 && Style(Elements[0]).TryGetValue(name, out v) && int.TryParse(v.Replace("px", ""), out px) ? px : 0;
        }

        public jQueryObject CSS(string name, string value)
        {
            foreach (IElement e in Elements)
            {
                Dictionary<string, string> style = Style(e);
                style[name] = value;
                e.SetAttribute("style", string.Join(";", style.Where(p => p.Value != "").Select(p => p.Key + ":" + p.Value)));
            }
            return this;
        }

        public jQueryObject CSS(Dictionary css)
        {
            // Appends px to every non-string value, including unitless properties such as opacity
            // or z-index, which jQuery leaves bare.
            foreach (KeyValuePair<string, object> p in css) CSS(p.Key, p.Value is string ? (string)p.Value : p.Value + "px");
            return this;
        }

        public int GetInnerWidth() { return Px("width"); }
        public jQueryPosition GetOffset() { return new jQueryPosition { Left = Px("left"), Top = Px("top") }; }
        public jQueryObject Hide() { return CSS("display", "none"); }
        public jQueryObject Show() { return CSS("display", ""); }
        public jQueryObject FadeIn() { return FadeIn(400); }
        public jQueryObject FadeIn(int ms) { return FadeIn(ms, null); }

        public jQueryObject FadeIn(int ms, Action done)
        {
            // Shows at once with no fade; only done waits ms of simulated time.
            if (done != null) Window.SetTimeout(done, ms);
            return Show();
        }
        #endregion

        #region events
        public jQueryObject Bind(string eventName, Action<jQueryEvent> fn)
        {
            string[] n = eventName.Split('.');
            Elements.ForEach(e => Handlers.GetValue(e, k => new List<Handler>()).Add(new Handler { Type = n[0], Ns = n.Length > 1 ? n[1] : "", Fn = fn }));
            return this;
        }

        public jQueryObject Unbind(string eventName)
        {
            string[] n = eventName.Split('.');
            Elements.ForEach(e => Handlers.GetValue(e, k => new List<Handler>()).RemoveAll(h => (n[0] == "" || h.Type == n[0]) && (n.Length < 2 || h.Ns == n[1])));
            return this;
        }

        public jQueryObject Click(Action<jQueryEvent> fn) { return Bind("click", fn); }
        public jQueryObject Keydown(Action<jQueryEvent> fn) { return Bind("keydown", fn); }
        public jQueryObject MouseUp(Action<jQueryEvent> fn) { return Bind("mouseup", fn); }
        public jQueryObject Load(Action<jQueryEvent> fn) { return Bind("load", fn); }
        public jQueryObject Click() { return Trigger("click", 0, false); }

        public jQueryObject Each(Action<int, Element> fn) { return Each(delegate (int i, Element e) { fn(i, e); return true; }); }

        public jQueryObject Each(Func<int, Element, bool> fn)
        {
            for (int i = 0; i < Elements.Count && fn(i, new Element(Elements[i])); i++) { }
            return this;
        }

        public jQueryObject Focus()
        {
            IElement old = Document.Page.ActiveElement;
            IHtmlElement e = Elements.FirstOrDefault() as IHtmlElement;
            if (e != null && e != old)
            {
                if (old != null) Fire(old, "focusout", 0, false);
                e.DoFocus();
                First().Trigger("focus", 0, false).Trigger("focusin", 0, false);
            }
            return this;
        }

        /// <summary>
        /// Runs only the handlers bound through Bind, with no default action. jQuery's trigger also
        /// calls native methods, so a triggered click toggles a checkbox there but not here.
        /// </summary>
        public jQueryObject Trigger(string type, int which, bool shift)
        {
            foreach (IElement e in Elements) Fire(e, type, which, shift);
            return this;
        }

        private static jQueryEvent Fire(IElement target, string type, int which, bool shift)
        {
            jQueryEvent ev = new jQueryEvent { Which = which, ShiftKey = shift, Target = new Element(target) };
            for (IElement e = target; e != null && !ev.Stopped; e = e.ParentElement)
                foreach (Handler h in Handlers.GetValue(e, k => new List<Handler>()).Where(h => h.Type == type).ToList()) h.Fn(ev);
            return ev;
        }

        public void UserClick(bool shift)
        {
            IElement e = Elements[0];
            IHtmlInputElement box = e as IHtmlInputElement;
            bool toggles = box != null && box.Type == "checkbox";
            if (e is IHtmlTextAreaElement || box != null && box.Type == "text") Focus();
            Fire(e, "mouseup", 0, shift);
            if (toggles) box.IsChecked = !box.IsChecked;
            if (Fire(e, "click", 0, shift).Prevented && toggles) box.IsChecked = !box.IsChecked;
        }
        #endregion
    }
}

namespace Nsb.Classes
{
    public class Jewl : jQueryObject
    {
        /// <summary>
        /// Reads only the offset option, as two whole pixel numbers, and pins the element there
        /// absolutely. jQuery UI's my, at, of and collision options are ignored.
        /// </summary>
        public jQueryObject Position(Dictionary options)
        {
            string[] offset = ((string)options["offset"]).Split(' ');
            return CSS(new Dictionary("position", "absolute", "left", int.Parse(offset[0]), "top", int.Parse(offset[1])));
        }
    }
}
