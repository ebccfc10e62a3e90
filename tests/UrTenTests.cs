/*
 * Exercises the Ur Ten pages end to end: every test gets a fresh SiteServer on its own loopback
 * port with an empty temp data folder, and Console output goes into a StringWriter. A test loads a
 * page, drives it with command strings through Do, and then checks three things: the DOM through
 * jQuery selectors, the files the server's endpoints wrote into DataFolder, and the captured
 * console text. Console.SetOut and the FB_USER_ID variable are process-wide, which is why the
 * assembly disables test parallelization.
 */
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
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with no tiles, mail,
        /// counters or Facebook log left by another.
        /// </summary>
        private readonly SiteServer _server = new SiteServer();
        private readonly StringWriter _out = new StringWriter();

        public UrTenTests()
        {
            // The writer is replaced in every constructor, and tests run one at a time, so _out
            // only holds console text written during the current test.
            Console.SetOut(_out);
        }

        public void Dispose()
        {
            // Closing the listener makes the server thread's GetContext throw so its loop returns;
            // the data folder is then deleted with everything the endpoints wrote.
            _server.Stop();
            Directory.Delete(_server.DataFolder, true);
        }

        private static string Do(string command) { return Window.Do(command); }
        private static string Value(string selector) { return jQuery.Select(selector).GetValue(); }
        private static bool Visible(string selector) { return jQuery.Select(selector).Is(":visible"); }

        /// <summary>
        /// With a script, a copy of the page is written into DataFolder with the script inlined
        /// before every "&lt;script src" tag, so it runs ahead of the page's own scripts. The
        /// server looks in DataFolder before www, so this copy shadows the original at the same URL
        /// for the rest of the test.
        /// </summary>
        private void Load(string page, string script = null)
        {
            if (script != null)
            {
                string html = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "www", page));
                File.WriteAllText(Path.Combine(_server.DataFolder, page), html.Replace("<script src", "<script>" + script + "</script><script src"));
            }
            Window.Load(_server.Url + page);
        }

        /// <summary>
        /// After this, the title, first line and signature are set;
        /// CreateTilePostsTheListAndShowsTheTile expects them back as "My good things", "1. Warm
        /// bread" and "-- Ann".
        /// </summary>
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
            // Key code 13 is Enter.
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
            // Entering and leaving an empty line keeps the counter at 0; only a line that has text
            // when it loses focus adds to it.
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
            // siteClosed exists before any page script runs, because Load inlines it ahead of
            // them.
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
            // Single fails unless exactly one .jpg tile was created.
            string tile = Directory.GetFiles(Path.Combine(_server.DataFolder, "images", "tiles"), "*.jpg").Single();
            // The server writes caption, title and then text joined directly to text2, each part
            // separated by CRLF, so this checks the posted caption and the concatenated text
            // fields.
            Assert.Equal("\u2665 Ten Million True \u2665\r\nMy good things\r\n1. Warm bread\r\n-- Ann", File.ReadAllText(tile + ".txt"));
            // The static-file branch looks files up by AbsolutePath, so the query after the file
            // name does not affect which tile is served.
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
            // No images folder means no tile was ever written.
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
            // Single means exactly one message file reached the outbox.
            string mail = File.ReadAllText(Directory.GetFiles(Path.Combine(_server.DataFolder, "outbox")).Single());
            // Besides the headers, the body must contain a tile URL made of digits and ending in
            // ".jpg'".
            Assert.Matches("^To: bob@example.com\r\nFrom: noreply@example.com\r\nSubject: An Ur Ten list for you\r\n[\\s\\S]*/images/tiles/\\d+\\.jpg'", mail);
        }

        [Fact]
        public void ShareOnFacebookCongratulatesWhenTheUploadPageSaysDone()
        {
            Fill();
            Do("click #CreateUrTenTile");
            // A direct false result must not raise the congratulation popup.
            Do("run ZensaRio.UrTenGame.FbShareDone(false)");
            Assert.False(Visible("#UrTenCongratPopup"));
            Do("click #ShareOnFacebook");
            // FBUpload.php only reports true when the tile file exists. It logs the name and
            // answers with a script that calls window.opener's FbShareDone, which is what raises
            // the popup here.
            Do("click #UrTenShareBtn");
            Assert.True(Visible("#UrTenCongratPopup"));
            Assert.Contains("<b>1</b> lists shared", Do("show .UrTenCounter"));
            // Exactly one line holding a numeric .jpg name shows the upload was logged once.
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
            // Picking a method clears the earlier message.
            Assert.Equal("", Do("show .UrTenShareMsg"));
            Do("type #email bob@example");
            Do("click #UrTenShareBtn");
            Assert.Contains("please supply a valid email address", Do("show .UrTenEmailInvalid"));
            // With the listener closed, the mail request can no longer be answered. The page must
            // then show the error, show no sent text, and leave the email option checked, unlike
            // the success case, where it is cleared.
            _server.Stop();
            Do("type #email bob@example.com");
            Do("click #UrTenShareBtn");
            Assert.Contains("error sending mail to bob@example.com", Do("show .UrTenEmailError"));
            Assert.Equal("", Do("show .UrTenEmailSent"));
            Assert.True(jQuery.Select("#ShareToEmail").Is(":checked"));
        }
        #endregion

        #region page widgets
        [Fact]
        public void CountersShowTheSiteCountOnce()
        {
            // counter.php reads count-<type>. Only a POST increments it, and a missing file counts
            // as 0, so the page should show 7 lines and 0 shares.
            File.WriteAllText(Path.Combine(_server.DataFolder, "count-lines"), "7");
            Load("index.html");
            Assert.Contains("<b>7</b> lines of appreciation written", Do("show span.UrTenCounter"));
            Assert.Contains("<b>0</b> lists shared", Do("show span.UrTenCounter"));
            Do("run ZensaRio.UrTenGame.Init({\"type\": \"shares\"})");
            // Splitting on the message and skipping the first piece counts its occurrences; the
            // second Init for shares must not log it again.
            Assert.Single(_out.ToString().Split("Created share counter").Skip(1));
        }

        [Fact]
        public void ShowTileReplacesOnlyAnElementThatIsThere()
        {
            Load("urten.html");
            Assert.Equal("<div id=\"UrTenTile\" style=\"display:none;text-align:center\"><div id=\"UrTenTileTitle\">Your Ur Ten tile</div><img id=\"UrTenTileImg\"></div>", Do("show #UrTenTile"));
            Assert.Equal("update list", jQuery.Select("#CreateUrTenTile .btn-face").GetDataValue("altFace"));
            string page = Do("show body");
            // Neither an unknown id nor a missing id may change the page.
            Do("run ZensaRio.UrTenGame.Init({\"type\": \"show-tile\", \"id\": \"Nope\"})");
            Do("run ZensaRio.UrTenGame.Init({\"type\": \"show-tile\"})");
            Assert.Equal(page, Do("show body"));
        }

        [Fact]
        public void FacebookPictureShowsOnlyForASignedInUser()
        {
            // FB_USER_ID is set before Load because the FB stub returns it from getUserID. Setting
            // it to null afterwards makes that call give "" for the second load and the tests that
            // follow.
            Environment.SetEnvironmentVariable("FB_USER_ID", "4242");
            Load("urten.html");
            Do("wait 5");
            Assert.Equal("<span class=\"UrTenFacebookPicture\"><img src=\"https://graph.facebook.com/4242/picture\"></span>", Do("show span.UrTenFacebookPicture"));
            Environment.SetEnvironmentVariable("FB_USER_ID", null);
            Load("urten.html");
            Do("wait 5");
            // Without a user, the placeholder #UrTenPicture stays.
            Assert.Equal(1, jQuery.Select("#UrTenPicture").Length);
        }

        [Fact]
        public void UnknownTypeIsReported()
        {
            Load("urten.html");
            Do("run ZensaRio.UrTenGame.Init({\"type\": \"bogus\"})");
            Assert.Contains("error: [bogus] is not a valid UrTenGame type", _out.ToString());
        }

        [Fact]
        public void ExampleShowsOneListAtRandom()
        {
            Load("urten.html");
            // This is the HTML of all the example lists before any click.
            string all = jQuery.Select("#UrTenExample").GetHtml();
            for (int i = 0; i < 2; i++)
            {
                Do("click div[data-action=UrTenExample]");
                string shown = jQuery.Select("#UrTenExample").GetHtml();
                Assert.True(Visible("#UrTenExample"));
                // Newlines on both sides require the shown HTML to be one whole newline-delimited
                // segment of the original, not just part of one.
                Assert.Contains("\n" + shown + "\n", all);
            }
        }

        [Fact]
        public void GoHomeVeilsThePageAndLoadsTheSiteRoot()
        {
            Load("urten.html");
            Do("click div[data-action=GoHome]");
            // Carriage returns are dropped so the match does not depend on the console's line
            // endings. The expected target is the server root without its trailing slash.
            Assert.Contains("navigate: " + _server.Url.TrimEnd('/') + "\n", _out.ToString().Replace("\r", ""));
            Assert.Equal(2, jQuery.Select("span.UrTenCounter").Length);
        }

        [Fact]
        public void TileWrapWrapsLongLinesAndDropsBlankOnes()
        {
            Load("urten.html");
            // The argument's escaped \r\n\n\n reaches the script as real line breaks. In the
            // expected output, the 56-character first line keeps its trailing space, the
            // continuation is indented four spaces, the two blank lines vanish and every line ends
            // with CRLF.
            Assert.Equal("one two three four five six seven eight nine ten eleven \r\n    twelve thirteen\r\nlast\r\n",
                Do("run ZensaRio.UrTenGame.TileWrap(\"one two three four five six seven eight nine ten eleven twelve thirteen\\r\\n\\n\\nlast\")"));
        }

        [Fact]
        public void ShiftClickOnTheCaptionFillsATestList()
        {
            Load("urten.html");
            // A plain click must leave the title empty; only the shift-click fills the test list.
            Do("click span.UrTenTitle");
            Assert.Equal("", Value("#UrTenTitle"));
            Do("click span.UrTenTitle shift");
            Assert.StartsWith("Test subject [", Value("#UrTenTitle"));
            Assert.Equal("William Jefferson Clinton", Value("#UrTenSig"));
            Assert.Equal("Test line 5\r\nanother line...", jQuery.Select("textarea.UrTenItem").Last().GetValue());
            Do("click #CreateUrTenTile");
            // The tile made from the test list has a file name starting with "Test_".
            Assert.StartsWith("Test_", Path.GetFileName(Directory.GetFiles(Path.Combine(_server.DataFolder, "images", "tiles"), "*.jpg").Single()));
        }
        #endregion

        #region game tips
        private string Tip()
        {
            // Only the last bubble under body is checked. This returns the HTML of its second cell
            // when it is visible, and null otherwise.
            return jQuery.Select("body>div.UrTenTipBubble").Last().Is(":visible") ? jQuery.Select("body>div.UrTenTipBubble td.second").Last().GetHtml() : null;
        }

        [Fact]
        public void TipAppearsOnAnEmptyLineLeftIdle()
        {
            Load("urten.html");
            Do("type #UrTenTitle My good things");
            Do("type li:nth-child(2)>textarea ");
            // The bubble must still be absent 6.9 s after typing and present by 7.1 s.
            Do("wait 6900");
            Assert.Null(Tip());
            Do("wait 200");
            Assert.Contains("<td class=\"tdNormal first\">Stuck?</td>", Do("show div.UrTenTipBubble"));
            Assert.NotNull(Tip());
            // At 13.5 s in total, the bubble must be gone again.
            Do("wait 6400");
            Assert.Null(Tip());
        }

        [Fact]
        public void NoTipOnAWrittenLineNorWhileTheFinalTipShows()
        {
            Load("urten.html");
            Do("type #UrTenTitle My good things");
            Do("type li:nth-child(2)>textarea Warm bread");
            // A line with text gets no tip even after 8 s.
            Do("wait 8000");
            Assert.Null(Tip());
            Do("click textarea.UrTenItem");
            Do("wait 8000");
            Assert.Null(Tip());
            Do("click #UrTenFinalTip");
            // After #UrTenFinalTip is dismissed, the same window applies: no tip at 6.9 s, one by
            // 7.1 s.
            Do("wait 6900");
            Assert.Null(Tip());
            Do("wait 200");
            Assert.NotNull(Tip());
        }

        [Fact]
        public void EveryTipShowsOnceBeforeAnyRepeats()
        {
            Load("urten.html");
            Do("type #UrTenTitle My good things");
            Do("click li:nth-child(2)>textarea");
            string[] tips = new string[5];
            // Each round samples 300 ms in and then waits 13 s more, long enough for the previous
            // tip to hide.
            for (int i = 0; i < 5; i++)
            {
                Do("wait 300");
                tips[i] = Tip();
                Do("wait 13000");
            }
            // Counting distinct non-null samples requires five different tips in the first five
            // showings.
            Assert.Equal(5, tips.Distinct().Count(t => t != null));
        }
        #endregion

        #region placemat
        [Fact]
        public void PlacematGetsTextareasAndAnInstructionExpander()
        {
            Load("placemat.html");
            // The placemat box is filled with a non-wrapping textarea of fixed size.
            Assert.Equal("<textarea wrap=\"off\" style=\"width:420px;height:650px\"></textarea>", jQuery.Select("#placemat-left").GetHtml());
            Assert.False(Visible("#instructions>#instruction-content"));
            Do("click #instructions>b");
            Assert.True(Visible("#instruction-content"));
            // The expander label shows "[-] " while the content is open.
            Assert.Contains("[-] ", jQuery.Select("#instructions>b").GetHtml());
            Do("click #instructions>b");
            Assert.False(Visible("#instruction-content"));
        }

        [Fact]
        public void AdminPageIsLeftAlone()
        {
            // With userSettings pointing at /wp-admin/, the page adds no textareas and leaves the
            // instructions shown.
            Load("placemat.html", "var userSettings = {\"url\": \"/wp-admin/\"};");
            Assert.Equal(0, jQuery.Select("textarea").Length);
            Assert.True(Visible("#instruction-content"));
        }
        #endregion
    }
}
