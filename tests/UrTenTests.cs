using System;
using System.Html;
using System.IO;
using System.Linq;
using jQueryApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZensaRio.Tests
{
    public class UrTenTests : IDisposable
    {
        private readonly SiteServer _server = new SiteServer();
        private readonly StringWriter _out = new StringWriter();

        public UrTenTests()
        {
            Console.SetOut(_out);
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private static string Do(string command) { return Window.Do(command); }
        private static string Value(string selector) { return jQuery.Select(selector).GetValue(); }
        private static bool Visible(string selector) { return jQuery.Select(selector).Is(":visible"); }

        private void Load(string page, string script = null)
        {
            if (script != null)
            {
                string html = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "www", page));
                File.WriteAllText(Path.Combine(_server.DataFolder, page), html.Replace("<script src", "<script>" + script + "</script><script src"));
            }
            Window.Load(_server.Url + page);
        }

        private void Fill()
        {
            Load("urten.html");
            Do("type #UrTenTitle My good things");
            Do("type textarea.UrTenItem Warm bread");
            Do("type #UrTenSig Ann");
        }

        #region the form
        [Fact]
        public void FormIsBuiltAndLeadsFromTitleToFirstLine()
        {
            Load("urten.html");
            Assert.StartsWith("<span class=\"UrTenTitle\"> My Ur Ten:</span><input id=\"UrTenTitle\" class=\"UrTenTitle\" type=\"text\" placeholder=\"give your list a title\"><span class=\"UrTenCounter\"",
                jQuery.Select("#UrTenGame").GetHtml());
            Assert.Equal(5, jQuery.Select("#UrTenGame li > textarea.UrTenItem").Length);
            Assert.Contains("from: </span><input id=\"UrTenSig\"", Do("show #UrTenGame"));
            Assert.False(Visible("#header") || Visible("#access") || Visible("#UrTenHale"));
            Assert.True(jQuery.Select("#page").Is(".FullRoundedPageArea"));
            Assert.Equal(2, jQuery.Select("head style").Length);
            Assert.Contains("UrTenTitle", Do("show :focus"));
            Do("type #UrTenTitle M");
            Assert.True(Visible("#UrTenStartTip"));
            Do("type #UrTenTitle My good things");
            Assert.False(Visible("#UrTenStartTip"));
            Do("key #UrTenTitle 13");
            Assert.Contains("UrTenItem", Do("show :focus"));
            Assert.True(Visible("#UrTenFinalTip"));
            Do("click #UrTenFinalTip");
            Assert.False(Visible("#UrTenFinalTip"));
        }

        [Fact]
        public void EnterMovesLineByLineToTheSignature()
        {
            Load("urten.html");
            Do("type #UrTenTitle My good things");
            Do("key #UrTenTitle 13");
            for (int i = 0; i < 5; i++) Do("key :focus 13");
            Assert.Contains("UrTenSig", Do("show :focus"));
        }

        [Fact]
        public void LeavingAWrittenLineCountsIt()
        {
            Load("urten.html");
            Do("type #UrTenTitle My good things");
            Do("click textarea.UrTenItem");
            Do("click li:nth-child(2)>textarea");
            Assert.Contains("<b>0</b> lines", Do("show .UrTenCounter"));
            Do("type li:nth-child(2)>textarea Warm bread");
            Do("click #UrTenSig");
            Assert.Contains("<b>1</b> lines", Do("show .UrTenCounter"));
        }

        [Fact]
        public void ClosedSiteGetsNoForm()
        {
            Load("urten.html", "var siteClosed = true;");
            Assert.Equal(0, jQuery.Select("#UrTenGame").Length);
        }
        #endregion
    }
}
