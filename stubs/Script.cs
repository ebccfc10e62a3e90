// Stand-in for Script#'s runtime (its mscorlib additions): the name attributes, Script, Date, RegularExpression,
// the non-generic Dictionary and the string, array and Type members the code calls, over .NET.
using System.Collections.Generic;
using System.Globalization;
using System.Html;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Runtime.CompilerServices
{
    public sealed class PreserveNameAttribute : Attribute { }
    public sealed class PreserveCaseAttribute : Attribute { }
}

namespace System
{
    public static class Script
    {
        public static object Literal(string script) { return Window.Eval(script); }
        public static bool IsValue(object o) { return o != null; }
    }

    public sealed class Date
    {
        /// <summary>
        /// Takes the simulated Window.Now, which moves only in Load and Run, not the wall-clock
        /// time that a JavaScript Date reads.
        /// </summary>
        private readonly long _time = Window.Now;

        public long GetTime() { return _time; }

        public string ToISOString()
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(_time).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        }
    }

    public sealed class RegularExpression
    {
        internal readonly Regex Regex;
        internal readonly bool Global;

        public RegularExpression(string pattern, string flags)
        {
            Regex = new Regex(pattern, flags.Contains("i") ? RegexOptions.IgnoreCase : RegexOptions.None);
            Global = flags.Contains("g");
        }

        public bool Test(string s) { return Regex.IsMatch(s); }
    }

    public class Dictionary : Dictionary<string, object>
    {
        public Dictionary(params object[] nameValuePairs)
        {
            for (int i = 0; i < nameValuePairs.Length; i += 2)
                this[(string)nameValuePairs[i]] = nameValuePairs[i + 1];
        }

        public new object this[string key]
        {
            get { object v; TryGetValue(key, out v); return v; }
            set { base[key] = value; }
        }
    }

    public static class ScriptExtensions
    {
        public static string ToLowerCase(this string s) { return s.ToLowerInvariant(); }
        public static string EncodeUriComponent(this string s) { return Uri.EscapeDataString(s); }
        public static string ReplaceRegex(this string s, RegularExpression rx, string with) { return rx.Regex.Replace(s, with, rx.Global ? -1 : 1); }
        /// <summary>
        /// Gives only whole-match strings, and an empty array when nothing matches. JavaScript
        /// gives null then, and without g it also returns the capture groups.
        /// </summary>
        public static string[] Match(this string s, RegularExpression rx) { return rx.Regex.Matches(s).Select(m => m.Value).Take(rx.Global ? int.MaxValue : 1).ToArray(); }
        public static string Join(this string[] a, string separator) { return string.Join(separator, a); }

        extension(Type)
        {
            public static bool HasField(object instance, string name)
            {
                return instance is Dictionary d ? d.ContainsKey(name) : instance.GetType().GetField(name) != null;
            }
        }
    }
}
