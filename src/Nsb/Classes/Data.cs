/*
 * Shared data helpers. They split pasted text into trimmed pieces, make ids and random numbers,
 * test email addresses, keep a counter element in step with the plugin's counter.php, and post a
 * mail form whose reply drives an Await chain on or stops it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Awaiter;
using jQueryApi;

namespace Nsb.Classes
{
    public class PhpComm
    {
        public string title;
        public string text;
        public string text2;
        public string img;
        public string file;
        public string description;
        public jQueryObject div;
        public jQueryObject itm;

        public static PhpComm NewPhpComm { get { return new PhpComm(); } }
    }

    public class Transcribe
    {
        private readonly string _text;

        public Transcribe(string text)
        {
            // Null becomes empty and carriage returns are dropped, so Windows line ends split like
            // plain newlines.
            _text = (text ?? "").Replace("\r", "");
        }

        public List<string> Lines()
        {
            return Split("\n");
        }

        public List<string> Paragraphs()
        {
            // Splits on a blank line even if it holds spaces: "a\n  \nb" gives "a" and "b".
            return Split(@"\n\s*\n");
        }

        private List<string> Split(string pattern)
        {
            List<string> list = new List<string>();
            foreach (string s in Regex.Split(_text, pattern))
            {
                if (s.Trim().Length > 0)
                {
                    list.Add(s.Trim());
                }
            }
            return list;
        }
    }

    public static class Formulas
    {
        private static readonly Random Rnd = new Random();
        private static int _ids;

        /// <summary>
        /// The clock time with a counter appended, which never resets: time 500 and counter 3 give
        /// "5003". Two ids made in the same millisecond still differ.
        /// </summary>
        public static string NewId { get { return new Date().GetTime() + "" + (++_ids); } }

        public static int RandomOf(int max)
        {
            // The upper bound of Next is exclusive, so max + 1 makes max itself possible:
            // RandomOf(3) returns 0 to 3.
            return Rnd.Next(max + 1);
        }
    }

    public static class Rx
    {
        public static readonly RegularExpression EmailFilter = new RegularExpression(@"^[^\s@]+@[^\s@]+\.[a-z]{2,}$", "i");
    }

    public class Counter
    {
        public readonly jQueryObject Element;
        private readonly string _url;
        private readonly string _label;

        public Counter(Dictionary opts)
        {
            _url = Grass.ZensaRioUrl + "counter.php?type=" + opts["type"];
            _label = (string)opts["label"];
            Element = jQuery.FromHtml("<span class='UrTenCounter'/>").Attribute("title", (string)opts["title"]);
            Fetch("GET");
        }

        public void Update()
        {
            Fetch("POST");
        }

        /// <summary>
        /// The constructor GETs and Update POSTs to the same URL, and both rewrite the element when
        /// the reply comes. With no Error handler, a failed request leaves the element as it was.
        /// </summary>
        private void Fetch(string method)
        {
            jQuery.Ajax(new jQueryAjaxOptions {
                Url = _url,
                Type = method,
                Success = delegate(object data, string textStatus, jQueryXmlHttpRequest request)
                {
                    Element.Html("<b>" + data + "</b> " + _label);
                } });
        }
    }

    public static class CloudMail
    {
        public static void SendMailAw(Await aw, Dictionary mail, string url)
        {
            // On success the chain moves on. On error, Fail runs the "Send Mail Error" handler if
            // one is set, then aborts the chain.
            jQuery.Ajax(new jQueryAjaxOptions {
                Url = url,
                Type = "POST",
                Data = mail,
                Success = delegate { aw.Done(); },
                Error = delegate { aw.Fail("Send Mail Error"); } });
        }
    }
}
