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

        #region tile and share
        [Fact]
        public void CreateTilePostsTheListAndShowsTheTile()
        {
            Fill();
            Do("click #CreateUrTenTile");
            string tile = Directory.GetFiles(Path.Combine(_server.DataFolder, "images", "tiles"), "*.jpg").Single();
            Assert.Equal("\u2665 Ten Million True \u2665\r\nMy good things\r\n1. Warm bread\r\n-- Ann", File.ReadAllText(tile + ".txt"));
            Assert.Contains("/images/tiles/" + Path.GetFileName(tile) + "?_=", Do("show #UrTenTileImg"));
            Assert.True(Visible("#UrTenTile>#UrTenShare"));
            Assert.Equal("update list", jQuery.Select("#CreateUrTenTile .btn-face").GetHtml());
        }

        [Fact]
        public void CreateTileWithoutTitleFocusesTheTitle()
        {
            Load("urten.html");
            Do("click textarea.UrTenItem");
            Do("click #CreateUrTenTile");
            Assert.Contains("UrTenTitle", Do("show :focus"));
            Assert.False(Directory.Exists(Path.Combine(_server.DataFolder, "images")));
        }

        [Fact]
        public void ShareByEmailSendsTheTileAndCongratulates()
        {
            Fill();
            Do("click #CreateUrTenTile");
            Do("click #ShareToEmail");
            Do("type #email bob@example.com");
            Do("click #UrTenShareBtn");
            Assert.Contains("email sent to bob@example.com", Do("show .UrTenEmailSent"));
            Assert.False(jQuery.Select("#ShareToEmail").Is(":checked"));
            Assert.True(Visible("#UrTenCongratPopup"));
            Assert.Contains("<b>1</b> lists shared", Do("show .UrTenCounter"));
            string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(_server.DataFolder, "outbox")).Single());
            Assert.Matches("^To: bob@example.com\r\nFrom: noreply@example.com\r\nSubject: An Ur Ten list for you\r\n[\\s\\S]*/images/tiles/\\d+\\.jpg'", mail);
        }

        [Fact]
        public void ShareOnFacebookCongratulatesWhenTheUploadPageSaysDone()
        {
            Fill();
            Do("click #CreateUrTenTile");
            Do("run ZensaRio.UrTenGame.FbShareDone(false)");
            Assert.False(Visible("#UrTenCongratPopup"));
            Do("click #ShareOnFacebook");
            Do("click #UrTenShareBtn");
            Assert.True(Visible("#UrTenCongratPopup"));
            Assert.Contains("<b>1</b> lists shared", Do("show .UrTenCounter"));
            Assert.Matches("^\\d+\\.jpg\n$", File.ReadAllText(Path.Combine(_server.DataFolder, "facebook.log")));
        }

        [Fact]
        public void ShareRefusesWhatItCannotSend()
        {
            Fill();
            Do("click #CreateUrTenTile");
            Do("click #UrTenShareBtn");
            Assert.Contains("please choose a share method", Do("show .UrTenShareMsg"));
            Do("click #ShareToEmail");
            Assert.Equal("", Do("show .UrTenShareMsg"));
            Do("type #email bob@example");
            Do("click #UrTenShareBtn");
            Assert.Contains("please supply a valid email address", Do("show .UrTenEmailInvalid"));
            _server.Stop();
            Do("type #email bob@example.com");
            Do("click #UrTenShareBtn");
            Assert.Contains("error sending mail to bob@example.com", Do("show .UrTenEmailError"));
            Assert.Equal("", Do("show .UrTenEmailSent"));
            Assert.True(jQuery.Select("#ShareToEmail").Is(":checked"));
        }
        #endregion
    }
}
