/*
 * Page helpers built on the window location and jQuery. They build site and plugin URLs, write
 * console log lines and inject each named style once. They also scroll in steps that call Done at
 * once, dim the page with an overlay, and check for the Facebook SDK, leaving a retry for when it
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Html;
using Awaiter;
using jQueryApi;

namespace Nsb.Classes
{
    public class WpOptions : Dictionary
    {
        public string type;
        public string id;
        public string caption;
        public string alt;
        public string placeholder;
        public string content;
        public string subject;
        public bool center;
    }

    public static class Grass
    {
        public static string SiteUrl { get { return Window.Location.Protocol + "//" + Window.Location.HostnameAndPort; } }
        public static string ZensaRioUrl { get { return SiteUrl + "/wp-content/plugins/zensario/"; } }
        /// <summary>
        /// True only when the window global siteClosed is the boolean true. A string "true" or a
        /// missing value gives false.
        /// </summary>
        public static bool SiteClosed { get { return true.Equals(Window.Self["siteClosed"]); } }
    }

    public static class Inform
    {
        public static void Debug(string format, params object[] args)
        {
            Console.WriteLine("debug: " + string.Format(format, args));
        }

        public static void Event(object args)
        {
            Console.WriteLine("event: " + args);
        }

        public static void Error(string format, params object[] args)
        {
            Console.WriteLine("error: " + string.Format(format, args));
        }
    }

    public static class Css
    {
        private static readonly List<string> Added = new List<string>();

        public static void AddStyleOnce(string name, string css)
        {
            // Keyed by name, not by css text, so a second call with the same name but different
            // css is ignored.
            if (Added.Contains(name))
            {
                return;
            }
            Added.Add(name);
            jQuery.FromHtml("<style>" + css + "</style>").AppendTo("head");
        }
    }

    public static class DomElement
    {
        public static void CancelEvent(jQueryEvent e)
        {
            e.PreventDefault();
            e.StopPropagation();
        }

        public static void ScrollToElement(jQueryObject el)
        {
            Window.ScrollTo(0, el.GetOffset().Top);
        }

        public static void ScrollInViewAw(Await aw, jQueryObject el, int margin)
        {
            // Puts the element margin pixels below the top, never above 0: top 50 with margin 80
            // scrolls to 0. Done runs within this call, so the chain continues in the same call
            // stack.
            Window.ScrollTo(0, Math.Max(0, el.GetOffset().Top - margin));
            aw.Done();
        }

        public static void ScrollToPosAw(Await aw, int top)
        {
            Window.ScrollTo(0, top);
            aw.Done();
        }
    }

    public static class Cluster
    {
        public static void Hider(bool show)
        {
            // Removing first keeps at most one overlay, and Hider(false) only clears it.
            jQuery.Select("#Hider").Remove();
            if (show)
            {
                jQuery.FromHtml("<div id='Hider' style='position:fixed;top:0;left:0;width:100%;height:100%;z-index:9999;background:rgba(0,0,0,0.4)'/>").AppendTo("body");
            }
        }
    }

    public static class FbApi
    {
        public static bool TryLoaded(Action retry)
        {
            if (Type.HasField(Window.Self, "FB"))
            {
                return true;
            }
            // If the SDK is not there yet, retry is stored as fbAsyncInit, which the SDK calls
            // once it loads. The caller should stop until then.
            Window.Self["fbAsyncInit"] = retry;
            return false;
        }

        public static string PictureUrl(string userId)
        {
            return "https://graph.facebook.com/" + userId + "/picture";
        }
    }
}
