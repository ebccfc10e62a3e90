// Stand-in for Script#'s System.Html and for the browser that runs the page: one page at a time over AngleSharp,
// its window globals, its inline scripts, its clock and timers, HTTP to the site, and what a person types in.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.Json;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using jQueryApi;

namespace System.Html
{
    public sealed class Element
    {
        internal readonly IElement Node;

        internal Element(IElement node) { Node = node; }
    }

    public static class Document
    {
        internal static IDocument Page;

        public static Element Body { get { return new Element(Page.Body); } }
    }

    public sealed class Location
    {
        internal Uri Uri;

        public string Protocol { get { return Uri.Scheme + ":"; } }
        public string HostnameAndPort { get { return Uri.Authority; } }

        public string Href
        {
            get { return Uri.AbsoluteUri; }
            // Loads the new page at once inside the setter, clearing globals and pending timers. A
            // browser navigates only after the running script ends.
            set { Console.WriteLine("navigate: " + value); Window.Load(value); }
        }
    }

    public static class Window
    {
        private sealed class Timer
        {
            public long Due;
            public int Id, Every;
            public Action Fn;
        }

        private static readonly List<Timer> Timers = new List<Timer>();
        private static readonly HttpClient Http = new HttpClient();
        private static Assembly _script;
        private static int _lastId;
        internal static long Now;

        public static Dictionary Self { get; private set; }
        public static Location Location { get; private set; }
        public static int ScrollY { get; private set; }

        public static void Load(string url)
        {
            Timers.Clear();
            Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Location = new Location { Uri = new Uri(url) };
            Self = new Dictionary();
            ScrollY = 0;
            Document.Page = Get(url);
            RunScripts(Document.Page);
            Run(0);
        }

        public static void Open(string url, string name, string features)
        {
            // A browser opens a separate window with its own document. Here the fetched page's
            // scripts run on a zero timer against this window's globals, and Document.Page stays
            // the same.
            SetTimeout(delegate { RunScripts(Get(new Uri(Location.Uri, url).AbsoluteUri)); }, 0);
        }

        /// <summary>
        /// The x argument is ignored, and y is stored without a browser's clamping to the page
        /// size.
        /// </summary>
        public static void ScrollTo(int x, int y) { ScrollY = y; }

        public static int SetTimeout(Action fn, int ms) { return AddTimer(fn, ms, 0); }
        public static int SetInterval(Action fn, int ms) { return AddTimer(fn, ms, ms); }
        public static void ClearTimeout(int id) { Timers.RemoveAll(t => t.Id == id); }

        private static int AddTimer(Action fn, int ms, int every)
        {
            Timers.Add(new Timer { Due = Now + ms, Id = ++_lastId, Every = every, Fn = fn });
            return _lastId;
        }

        public static void Run(int ms)
        {
            long end = Now + ms;
            Timer next;
            while ((next = Timers.Where(t => t.Due <= end).OrderBy(t => t.Due).FirstOrDefault()) != null)
            {
                Now = next.Due;
                if (next.Every > 0) next.Due += next.Every; else Timers.Remove(next);
                next.Fn();
            }
            Now = Math.Max(Now, end);
        }

        internal static HttpResponseMessage Send(string method, string url, Dictionary data)
        {
            HttpRequestMessage req = new HttpRequestMessage(new HttpMethod(method), new Uri(Location.Uri, url));
            if (data != null)
                req.Content = new FormUrlEncodedContent(data.Select(kv => new KeyValuePair<string, string>(kv.Key, Convert.ToString(kv.Value))));
            return Http.Send(req);
        }

        private static IDocument Get(string url)
        {
            return new HtmlParser().ParseDocument(Send("GET", url, null).Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Inline scripts run one non-blank line at a time through Eval. External scripts other
        /// than ZensaRio.js and the Facebook SDK are skipped, whereas a browser runs every script
        /// whole.
        /// </summary>
        private static void RunScripts(IDocument doc)
        {
            foreach (IElement s in doc.QuerySelectorAll("script"))
            {
                string src = s.GetAttribute("src");
                if (src == null)
                    foreach (string line in s.TextContent.Split('\n').Where(l => l.Trim().Length > 0)) Eval(line.Trim());
                else if (src.EndsWith("/ZensaRio.js"))
                {
                    _script = new AssemblyLoadContext(src).LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "ZensaRio.dll"));
                    foreach (Type t in _script.GetTypes().Where(t => !t.ContainsGenericParameters)) RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                }
                else if (src.Contains("connect.facebook.net"))
                    SetTimeout(FB.Load, 0);
            }
        }

        /// <summary>
        /// Knows only three forms: var name = JSON, a regex literal, and a Name.Method(JSON args)
        /// call on a global or a loaded type. Anything else returns null without running, unlike
        /// JavaScript eval.
        /// </summary>
        public static object Eval(string script)
        {
            Match m = Regex.Match(script, @"^var\s+(\w+)\s*=\s*(.*?);?$");
            if (m.Success)
            {
                Self[m.Groups[1].Value] = FromJson(JsonDocument.Parse(m.Groups[2].Value).RootElement, typeof(object));
                return null;
            }
            m = Regex.Match(script, @"^/(.*)/(\w*)$");
            if (m.Success) return new RegularExpression(m.Groups[1].Value, m.Groups[2].Value);
            m = Regex.Match(script, @"^(?:window\.opener\.)?([\w.]+)\.(\w+)\((.*)\);?$");
            if (!m.Success) return null;
            object target = Self[m.Groups[1].Value];
            Type type = target != null ? target.GetType() : _script == null ? null : _script.GetType(m.Groups[1].Value);
            MethodInfo method = type == null ? null : type.GetMethod(m.Groups[2].Value);
            if (method == null) return null;
            JsonElement[] args = JsonDocument.Parse("[" + m.Groups[3].Value + "]").RootElement.EnumerateArray().ToArray();
            return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null,
                method.GetParameters().Select((p, i) => FromJson(args[i], p.ParameterType)).ToArray(), null);
        }

        private static object FromJson(JsonElement e, Type type)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    Dictionary d = type == typeof(object) ? new Dictionary() : (Dictionary)Activator.CreateInstance(type);
                    foreach (JsonProperty p in e.EnumerateObject())
                    {
                        FieldInfo f = type.GetField(p.Name);
                        d[p.Name] = FromJson(p.Value, f == null ? typeof(object) : f.FieldType);
                        if (f != null) f.SetValue(d, d[p.Name]);
                    }
                    return d;
                case JsonValueKind.String:
                    return e.GetString();
                case JsonValueKind.Number:
                    return type == typeof(int) ? e.GetInt32() : e.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return e.GetBoolean();
                default:
                    return null;
            }
        }

        public static string Do(string command)
        {
            string[] w = command.Split(' ');
            string output = "";
            switch (w[0])
            {
                case "type":
                    jQuery.Select(w[1]).First().Focus().Value(string.Join(" ", w.Skip(2))).Trigger("keydown", 0, false).Trigger("keyup", 0, false);
                    break;
                case "key":
                    jQuery.Select(w[1]).First().Focus().Trigger("keydown", int.Parse(w[2]), w.Length > 3).Trigger("keyup", int.Parse(w[2]), w.Length > 3);
                    break;
                case "click":
                    jQuery.Select(w[1]).First().UserClick(w.Length > 2);
                    break;
                case "wait":
                    Run(int.Parse(w[1]));
                    break;
                case "show":
                    output = string.Join("\n", Document.Page.QuerySelectorAll(command.Substring(5)).Select(e => e.OuterHtml));
                    break;
                case "run":
                    output = Convert.ToString(Eval(command.Substring(4)));
                    break;
            }
            Run(0);
            return output;
        }
    }
}
