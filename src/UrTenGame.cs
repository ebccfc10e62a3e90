/*
 * Builds a browser form where a visitor types a title, up to five lines of thanks and a signature,
 * posts them to a server script that renders an image tile, shows that tile and then shares it by
 * email, by a Facebook feed window, or both. Init is the entry point and dispatches on opts.type
 * to build counters, the tile placeholder, the Facebook picture, the tips or the form itself. The
 * form constructor maps button action names to CreateTile, Share, UrTenExample and GoHome. State
 * is shared through static fields: _opts, set by the constructor, is read by Share, and
 * _emailWasShared links Share to FbShareDone and Congrat. CreateTile has to run before Share,
 * because Share sends TileUrl, the address of the image that CreateTile asks the server to write.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Nsb;
using Nsb.Classes;
using BelriniaDollops;
using jQueryApi;
using Awaiter;
using System.Html;

namespace ZensaRio
{
    public class UrTenGame: Dollop
    {
        #region Statements
        /// <summary>
        /// Folder that holds both the rendered image and its page; TileUrl and PageUrl each append
        /// a file name to it.
        /// </summary>
        public static readonly string TilesUrl = Uri.Join( Grass.SiteUrl, "/wp-content/plugins/zensario/images/tiles/" );
        /// <summary>
        /// Computed once when the class is initialised, so the image and the page share one base
        /// name for the whole page load, and each CreateTile call in that load writes to the same
        /// file names.
        /// </summary>
        private static readonly string FileBase= Formulas.NewId;
        private static readonly string BaseImageName= FileBase + ".jpg";
        private static readonly string PageName= FileBase + ".html";
        /// <summary>
        /// Evaluated on every access, so the "Test_" prefix follows whatever the signature field
        /// holds at the moment CreateTile or FbPostToFeed reads it.
        /// </summary>
        private static string ImageName           { get { return (IsTest ? "Test_" : "") + BaseImageName; } }
        private static string CaptionText         { get { return "♥ Ten Million True ♥"; } }
        private static string TitleText           { get { return jQuery.Select("input.UrTenTitle").GetValue().Trim(); } }
        /// <summary>
        /// A blank signature stays empty; for example "Ann" becomes "-- Ann".
        /// </summary>
        private static string SigText             { get { string t = jQuery.Select("#UrTenSig").GetValue().Trim(); return string.IsNullOrEmpty(t) ? "" : "-- " + t; } }

        private static string AllText
        {
            get
            {
                string ot= "";
                int cnt= 0;
                jQuery.Select ("textarea.UrTenItem").Each (delegate (int i, Element domEl)
                {
                    string t= jQuery.FromElement (domEl).GetValue().Trim();
                    if (t.Length > 0)
                    {
                        // The pre-increment makes numbering start at 1, and it counts only lines
                        // that were actually kept.
                        ot+= (++cnt) + ". " + LineWrap (t) + "\r\n";
                    }
                    // Returning true tells Each to go on to the next textarea.
                    return true;
                } );
                return ot;
            }
        }

        public static string TileUrl              { get { return TilesUrl + ImageName; } }
        public static string PageUrl              { get { return TilesUrl + PageName; } }
        /// <summary>
        /// Strips spaces and periods from the signature and lowercases it, then compares it with
        /// one fixed string. TestPopulate fills in a value that passes this check.
        /// </summary>
        public static bool IsTest                 { get { return jQuery.Select("#UrTenSig").GetValue().Replace(" ", "").Replace(".", "").Trim().ToLowerCase() == "williamjeffersonclinton"; } }
        #endregion

        #region class styling
        /// <summary>
        /// Injected once by Init through Css.AddStyleOnce, keyed on the class name, so repeated
        /// Init calls do not add the rules again.
        /// </summary>
        private const string ClassCss= @"
td.tdFramed {
	-moz-box-shadow: inset 0 -2px 10px 4px #333;
	-webkit-box-shadow: inset 0 -2px 10px 4px #333;
	box-shadow: inset 0 -2px 10px 4px #333;
	-webkit-border-radius: 20px;
	-moz-border-radius: 20px;
	border-radius: 20px;
}
#UrTenFormTable {
    margin: 20px 0;
}
#UrTenFormTable td {
    padding: 12px 12px 12px 14px;
	-moz-box-shadow: inset 0 -2px 10px 4px #333;
	-webkit-box-shadow: inset 0 -2px 10px 4px #333;
	box-shadow: inset 0 -2px 10px 4px #333;
	-webkit-border-radius: 20px;
	-moz-border-radius: 20px;
	border-radius: 20px;
}
#UrTenGame ol, #UrTenGame li {
    list-style-position: outside;
}
#UrTenGame ol {
    margin-bottom: 0;
}
#UrTenGame li {
    position: relative;
    height: 40px;
    padding: ;
    margin: 2px 2px 2px 24px;
    list-style-type: decimal;
    border: 1px dotted rgba(0,0,0,0.15);
}
#UrTenGame input.UrTenTitle {
    width: 60%;
    padding: 1px 4px;
    margin-left: 25px;
    font-family: helvetica;
    font-size: 18px;
}
#UrTenGame input.UrTenSig {
    width: 40%;
    padding: 1px 4px;
    margin-left: 25px;
    font-family: helvetica;
    font-size: 18px;
}
#UrTenGame textarea {
    position: relative;
    width: 99%;
    height: 100%;
    display: inline-block;
    vertical-align: middle;
    padding: 0 0.49%;
    margin: 0;
    border: 0 none;
    background-color: rgba(255,255,255,0.40);
    font-family: helvetica;
    font-size: 16px;
}
#UrTenGame span.UrTenTitle {
    font-family: times new roman;
    font-size: 16pt;
    padding: 0 0 0 30px;
}
#UrTenGame span.UrTenSig {
    font-family: times new roman;
    font-size: 16pt;
    padding: 0 0 0 300px;
}
#UrTenTileTitle {
    font-style: italic;
    font-family: times new roman;
    font-size: 16pt;
    margin-bottom: 12px;
}
#UrTenTile {
    margin: 20px 0;
    padding: 12px 12px 12px 14px;
	-moz-box-shadow: inset 0 -2px 10px 4px #333;
	-webkit-box-shadow: inset 0 -2px 10px 4px #333;
	box-shadow: inset 0 -2px 10px 4px #333;
	-webkit-border-radius: 20px;
	-moz-border-radius: 20px;
	border-radius: 20px;
}
#UrTenTileImg {
    margin: 16px 0;
}
#UrTenShare {
    text-align: left;
}
#UrTenShare p {
    margin: 8px 80px;
}
div.UrTenEmailSent {
    font-style: italic;
    margin-top: 12px;
}
div.UrTenEmailError {
    font-style: italic;
    margin-top: 12px;
    color: #900;
}
div.UrTenEmailInvalid, div.UrTenShareMsg {
    font-style: italic;
    margin: 12px auto;
    color: #009;
}
span.UrTenFacebookPicture img {
    vertical-align: middle;
}

div.UrTenBtn {
	position: relative;
    width: 120px;
    height: 120px;
    font-size: 21pt;
    line-height: 21pt;
    font-family: times new roman;
    cursor: pointer;
    margin: 8px 0 0 0;
	padding: 0;
    border: none;
	-webkit-border-radius: 16px;
	-moz-border-radius: 16px;
	border-radius: 16px;
background: #fffdfc; /* Old browsers */
background: -moz-linear-gradient(top, #fffdfc 0%, #ffb28c 58%, #ff920a 100%); /* FF3.6+ */
background: -webkit-gradient(linear, left top, left bottom, color-stop(0%,#fffdfc), color-stop(58%,#ffb28c), color-stop(100%,#ff920a)); /* Chrome,Safari4+ */
background: -webkit-linear-gradient(top, #fffdfc 0%,#ffb28c 58%,#ff920a 100%); /* Chrome10+,Safari5.1+ */
background: -o-linear-gradient(top, #fffdfc 0%,#ffb28c 58%,#ff920a 100%); /* Opera 11.10+ */
background: -ms-linear-gradient(top, #fffdfc 0%,#ffb28c 58%,#ff920a 100%); /* IE10+ */
background: linear-gradient(to bottom, #fffdfc 0%,#ffb28c 58%,#ff920a 100%); /* W3C */
    -moz-box-shadow: 1px 1px 5px 2px #444;
	-webkit-box-shadow: 1px 1px 5px 2px #444;
	box-shadow: 1px 1px 5px 2px #444;
}

div.UrTenBtn div.PlayFlowBtn {
    font-size: 20pt;
}

div.UrTenBtn:hover {
    background: #ebf4c3; /* Old browsers */
    background: -moz-linear-gradient(top, #ebf4c3 0%, #b1dd73 45%, #398235 100%); /* FF3.6+ */
    background: -webkit-gradient(linear, left top, left bottom, color-stop(0%,#ebf4c3), color-stop(45%,#b1dd73), color-stop(100%,#398235)); /* Chrome,Safari4+ */
    background: -webkit-linear-gradient(top, #ebf4c3 0%,#b1dd73 45%,#398235 100%); /* Chrome10+,Safari5.1+ */
    background: -o-linear-gradient(top, #ebf4c3 0%,#b1dd73 45%,#398235 100%); /* Opera 11.10+ */
    background: -ms-linear-gradient(top, #ebf4c3 0%,#b1dd73 45%,#398235 100%); /* IE10+ */
    background: linear-gradient(to bottom, #ebf4c3 0%,#b1dd73 45%,#398235 100%); /* W3C */
}

div.UrTenNextBtn {
	position: relative;
    width: 140px;
    height: 30px;
    font-size: 18pt;
    line-height: 18pt;
    font-family: times new roman;
    cursor: pointer;
    margin: 8px 0 0 0;
	padding: 0;
    border: none;
	-webkit-border-radius: 16px;
	-moz-border-radius: 16px;
	border-radius: 16px;
background: #fffdfc; /* Old browsers */
background: -moz-linear-gradient(top, #fffdfc 0%, #ffb28c 58%, #ff920a 100%); /* FF3.6+ */
background: -webkit-gradient(linear, left top, left bottom, color-stop(0%,#fffdfc), color-stop(58%,#ffb28c), color-stop(100%,#ff920a)); /* Chrome,Safari4+ */
background: -webkit-linear-gradient(top, #fffdfc 0%,#ffb28c 58%,#ff920a 100%); /* Chrome10+,Safari5.1+ */
background: -o-linear-gradient(top, #fffdfc 0%,#ffb28c 58%,#ff920a 100%); /* Opera 11.10+ */
background: -ms-linear-gradient(top, #fffdfc 0%,#ffb28c 58%,#ff920a 100%); /* IE10+ */
background: linear-gradient(to bottom, #fffdfc 0%,#ffb28c 58%,#ff920a 100%); /* W3C */
/*
    -moz-box-shadow: 1px 1px 5px 2px #444;
	-webkit-box-shadow: 1px 1px 5px 2px #444;
	box-shadow: 1px 1px 5px 2px #444;
*/
	-moz-box-shadow: inset 0 -2px 10px 4px #333;
	-webkit-box-shadow: inset 0 -2px 10px 4px #333;
	box-shadow: inset 0 -2px 10px 4px #333;
}

div.UrTenNextBtn:hover {
    background: #ebf4c3; /* Old browsers */
    background: -moz-linear-gradient(top, #ebf4c3 0%, #b1dd73 45%, #398235 100%); /* FF3.6+ */
    background: -webkit-gradient(linear, left top, left bottom, color-stop(0%,#ebf4c3), color-stop(45%,#b1dd73), color-stop(100%,#398235)); /* Chrome,Safari4+ */
    background: -webkit-linear-gradient(top, #ebf4c3 0%,#b1dd73 45%,#398235 100%); /* Chrome10+,Safari5.1+ */
    background: -o-linear-gradient(top, #ebf4c3 0%,#b1dd73 45%,#398235 100%); /* Opera 11.10+ */
    background: -ms-linear-gradient(top, #ebf4c3 0%,#b1dd73 45%,#398235 100%); /* IE10+ */
    background: linear-gradient(to bottom, #ebf4c3 0%,#b1dd73 45%,#398235 100%); /* W3C */
}

div.UrTenCircleBtn {
	-webkit-border-radius: 100px;
	-moz-border-radius: 100px;
	border-radius: 100px;
}

div.UrTenPopup {
	position: absolute;
	width: 600px;
	margin: 0;
	padding: 20px 30px;
	border: 5px solid forestgreen;
	-webkit-border-radius: 20px;
	-moz-border-radius: 20px;
	border-radius: 20px;
background: rgb(255,255,255);
background: -moz-linear-gradient(top,rgba(255,255,255,1) 0%,rgba(159,210,242,1) 100%);
background: -webkit-gradient(linear,left top,left bottom,color-stop(0%,rgba(255,255,255,1)),color-stop(100%,rgba(159,210,242,1)));
background: -webkit-linear-gradient(top,rgba(255,255,255,1) 0%,rgba(159,210,242,1) 100%);
background: -o-linear-gradient(top,rgba(255,255,255,1) 0%,rgba(159,210,242,1) 100%);
background: -ms-linear-gradient(top,rgba(255,255,255,1) 0%,rgba(159,210,242,1) 100%);
background: linear-gradient(to bottom,rgba(255,255,255,1) 0%,rgba(159,210,242,1) 100%);
	-moz-box-shadow: 2px 2px 10px 7px #777777;
	-webkit-box-shadow: 2px 2px 10px 7px #777777;
	box-shadow: 2px 2px 10px 7px #777777;
}

div.UrTenIntroPopup {
	position: absolute;
	width: 250px;
	margin: 0 auto;
	padding: 20px 30px;
	border: 5px solid darkbrown;
	-webkit-border-radius: 20px;
	-moz-border-radius: 20px;
	border-radius: 20px;
background: rgb(255,255,255);
background: -moz-linear-gradient(top,rgba(255,255,255,1) 0%,rgba(159,210,242,1) 100%);
background: -webkit-gradient(linear,left top,left bottom,color-stop(0%,rgba(255,255,255,1)),color-stop(100%,rgba(159,210,242,1)));
background: -webkit-linear-gradient(top,rgba(255,255,255,1) 0%,rgba(159,210,242,1) 100%);
background: -o-linear-gradient(top,rgba(255,255,255,1) 0%,rgba(159,210,242,1) 100%);
background: -ms-linear-gradient(top,rgba(255,255,255,1) 0%,rgba(159,210,242,1) 100%);
background: linear-gradient(to bottom,rgba(255,255,255,1) 0%,rgba(159,210,242,1) 100%);
	-moz-box-shadow: 2px 2px 10px 7px #777777;
	-webkit-box-shadow: 2px 2px 10px 7px #777777;
	box-shadow: 2px 2px 10px 7px #777777;
}

div.FullRoundedPageArea {
	-webkit-border-radius: 20px;
	-moz-border-radius: 20px;
	border-radius: 20px;
}
        ";
        #endregion

        public const string FbAppId = "YOUR_FACEBOOK_APP_ID";
        public const string UrTenDescription = "Sending gratitude to others.";
        public const string UrTenNameKey = "UrTenName";

        /// <summary>
        /// Share replaces the %fileUrl% placeholder with TileUrl, so the mail shows the rendered
        /// tile image.
        /// </summary>
        private const string EmailBody = @"
        <img src='%fileUrl%'>
        ";

        #region constructor
        /// <summary>
        /// Set by the constructor and read later by Share for the mail subject.
        /// </summary>
        private static WpOptions _opts;
        /// <summary>
        /// Id of the pending StayFocused timeout, kept so the loop can clear it once the title has
        /// text.
        /// </summary>
        private static int _getFocusedTmr= 0;
        /// <summary>
        /// Cache of example paragraphs. UrTenExample fills it on first use, because it then
        /// overwrites the popup content it was split from.
        /// </summary>
        private static List<string> _urTenExampleItems;
        private static bool _shareOnFb;
        private static bool _shareToEm;
        /// <summary>
        /// Once set by a successful mail it stays true, so a later FbShareDone with shared false
        /// still triggers Congrat.
        /// </summary>
        private static bool _emailWasShared= false;
        private static Counter _lineCounter;
        private static Counter _shareCounter;

        /// <summary>
        /// Builds the whole form inside the first .UrTenGame element: the title input, a live line
        /// counter, a numbered list of five textareas and the signature input. It then hides parts
        /// of the site chrome and starts keeping focus on the title.
        /// </summary>
        public UrTenGame ( WpOptions opts )
        {
            // When the site is closed nothing is built and no actions are registered.
            if (Grass.SiteClosed)
            {
                return;
            }

            int i;
            jQueryObject el;
            jQueryObject itms;
            jQueryObject item;
            jQueryObject sig;
            _opts= opts;

            // Only the first matching element is used; if none exists the constructor stops before
            // any action is registered.
            Element= jQuery.Select (".UrTenGame").First();
            if (Element.Length == 0)
            {
                return;
            }
            jQuery.Select ("#UrTenHale").Hide();
            // These names link page buttons to the static handlers below.
            AddAction ("CreateTile", CreateTile);
            AddAction ("Share", Share);
            AddAction ("UrTenExample", UrTenExample);
            AddAction ("GoHome", GoHome);

            // Clears any existing markup so the form is always built from scratch.
            Element
                .Attribute ("id", "UrTenGame")
                .Empty();

            el= jQuery
                .FromHtml ("<input id='UrTenTitle' class='UrTenTitle' type='text'/>");

            el.AppendTo (Element)
                .Attribute ("placeholder", opts.placeholder)
                .Keydown (delegate (jQueryEvent e)
            {
                // Enter without Shift in the title moves to the first list line instead of
                // submitting a form.
                if (e.Which == 13 && !e.ShiftKey)
                {
                    DomElement.CancelEvent (e);
                    Element.Find ("textarea")
                        .First().Focus().Click();
                }
            } )
            .Bind ("keyup.StartTip", delegate (jQueryEvent e)
            {
                // Once the title holds at least two characters, the start tip closes and the
                // namespaced handler unbinds itself, so this runs only once.
                if (el.GetValue().Trim().Length > 1)
                {
                    GetDollop ("#UrTenStartTip").Close();
                    jQuery.FromElement (e.Target).Unbind (".StartTip");
                }
            } );

            // The form always creates its own line counter here, replacing any counter an earlier
            // Init "lines" call stored in the field.
            _lineCounter= new Counter( 
                new Dictionary(
                    "type", "lines",
                    "title", "live number of apprecation lines written",
                    "label", "lines of appreciation written"
              ));

            el.After (_lineCounter.Element);

            // The caption span doubles as the trigger for TestPopulate, which does nothing unless
            // Shift is held.
            if (opts.caption != null)
            {
                el.Before (jQuery
                    .FromHtml ("<span class='UrTenTitle'/>")
                    .Html (" " + opts.caption)
                    .Click (TestPopulate)
                );
            }

            itms= jQuery
                .FromHtml ("<ol class='UrTenList'/>")
                .AppendTo (Element);

            // Exactly five list lines are created; AllText and TestPopulate work with however many
            // textareas exist.
            for (i= 0; i < 5; i++)
            {
                item= jQuery
                    .FromHtml ("<textarea class='UrTenItem'/>")
                    .Keydown (delegate (jQueryEvent e)
                    {
                        jQueryObject line;
                        jQueryObject elmt= jQuery.FromElement (e.Target);
                         
                        // Unlike the title, Shift is not checked here, so Enter never puts a
                        // newline into a line; it moves focus to the next line instead.
                        if (e.Which == 13)
                        {
                            DomElement.CancelEvent (e);
                            line= elmt.Closest("li").Next().Find ("textarea").Focus().Click();
                            // On the last line Next() finds no li, the result is empty, and focus
                            // moves to the signature.
                            if (line.Length == 0)
                                jQuery.Select ("#UrTenSig").Focus().Click();
                        }
                    } )
                    .Bind ("focusout.ListLine", delegate (jQueryEvent e)
                    {
                        // Every time focus leaves a non-blank line the counter is updated; blank
                        // lines are ignored.
                        if (jQuery.FromElement (e.Target).GetValue().Trim().Length > 0)
                        {
                            _lineCounter.Update();
                        }
                    } );

                // Only the first textarea gets the final tip, which is shown the first time that
                // line gains focus.
                if (i == 0)
                {
                    item.Bind ("focusin.FinalTip", delegate (jQueryEvent e)
                    {
                        Popup tip= (Popup) GetDollop (jQuery.Select ("#UrTenFinalTip"));
                        // While the tip is displayed the general game tips are turned off; they
                        // are turned back on 7000 ms after it closes.
                        tip.OnDisplay.Add (delegate()
                        {
                            UrTenGameTips.Active (false);
                        } );
                        tip.OnClose.Add (delegate()
                        {
                            Window.SetTimeout (delegate()
                            {
                                UrTenGameTips.Active (true);
                            }, 7000);
                        } );
                        tip.Display();
                        // Unbinding by namespace makes the tip show once per page load.
                        jQuery.FromElement (e.Target).Unbind ("focusin.FinalTip");
                    } );
                }

                MarkKeyInput (item);
                jQuery.FromHtml ("<li class='UrTenListItem'/>")
                    .AppendTo (itms)
                    .Append (item);
                }

            // The signature input; SigText and IsTest read it by its id.
            sig= jQuery.FromHtml ("<input id='UrTenSig' class='UrTenSig' type='text'/>")
                .AppendTo (Element)
                .Attribute ("placeholder", opts.alt);
            sig.Before
                (jQuery.FromHtml ("<span class='UrTenSig'/>")
                .Html ("from: "));

            // Hides the header and navigation and rounds the page area, so the form takes over the
            // page.
            jQuery.Select("#header, #access").CSS("display", "none");
            jQuery.Select("#page").AddClass ("FullRoundedPageArea");
            // Starts the polling loop that keeps focus on the empty title.
            StayFocused();
            Element.FadeIn();
        }
        #endregion

        #region local functions

        /// <summary>
        /// Refocuses the title every 101 ms while it is empty. Once it has text, the function
        /// clears the timer and stops rescheduling, which ends the loop.
        /// </summary>
        private static void StayFocused ()
        {
            var el= jQuery.Select ("#UrTenTitle");
            if ((el.GetValue() ?? "").Trim().Length == 0)
            {
                el.Focus();
                _getFocusedTmr= Window.SetTimeout (StayFocused, 101);
            }
            else
            {
                Window.ClearTimeout (_getFocusedTmr);
            }
        }
        #endregion

        #region public actions

        /// <summary>
        /// Entry point called from the page with options; it logs the raw arguments, adds the
        /// styles once and dispatches on opts.type. An unknown type is only reported as an error.
        /// </summary>
        [PreserveCase]
        [PreserveName]
        public static void Init ( WpOptions opts )
        {
            Inform.Event( Script.Literal ("arguments") );
            Css.AddStyleOnce (typeof(UrTenGame).Name, ClassCss);
            switch (opts.type)
            {
                case "shares":
                    // Each counter is created only once; later Init calls with the same type are
                    // ignored.
                    if (_shareCounter == null)
                    {
                        _shareCounter= new Counter (opts);
                        jQuery.Select (".ShareCounter").ReplaceWith (_shareCounter.Element);
                        Inform.Debug ("Created share counter");
                    }
                    break;
                case "lines":
                    if (_lineCounter == null)
                    {
                        _lineCounter= new Counter (opts);
                        jQuery.Select (".LineCounter").ReplaceWith (_lineCounter.Element);
                    }
                    break;
                case "show-tile":
                    ShowTile (opts);
                    break;
                case "show-picture":
                    FbShowPicture (opts);
                    break;
                case "gametips":
                    new UrTenGameTips (opts);
                    break;
                case "form":
                    new UrTenGame (opts);
                    break;
                default:
                    Inform.Error( "[{0}] is not a valid UrTenGame type", opts.type );
                    break;

            }
        }
            
        /// <summary>
        /// Checks that a title exists, collects the form values and shows a loading image. It then
        /// has the server render the tile and, once the new image has loaded, reveals the share
        /// controls.
        /// </summary>
        [PreserveCase]
        [PreserveName]
        public static void CreateTile (Dollop btn)
        {
            jQueryObject tit;
            PhpComm pc;
            Gaw gaw;

            tit= jQuery.Select ("#UrTenTitle");
            // With an empty title the page scrolls to it and focuses it, and nothing is posted.
            if (string.IsNullOrEmpty (tit.GetValue().Trim()))
            {
                DomElement.ScrollToElement (tit);
                tit.Focus().Click();
                return;
            }

            // The values are read from the form now, so edits made after this point do not reach
            // this tile.
            pc= PhpComm.NewPhpComm;
            pc.title= TitleText;
            pc.text= AllText;
            pc.text2= SigText;
            pc.div= jQuery.Select ("#UrTenTile");
            pc.itm= jQuery.Select ("#UrTenTileImg");
            pc.img= ImageName;
            pc.file= PageName;
            pc.description= UrTenDescription;

            // A loading animation fills the image while the server renders the tile.
            pc.itm.Attribute ("src", Uri.Join (Grass.ZensaRioUrl, @"images/fbloading.gif"));
            pc.div.Show();
            DomElement.ScrollInViewAw (Await.AsyncAw, pc.div, 30);

            // The Gaw runs CreateImgAw first; the step added by AddDx runs after that call signals
            // Done, and Commit starts the sequence.
            gaw= new Gaw();
            gaw.AddAw (CreateImgAw, pc);
            gaw.AddDx (delegate (Await e)
            {
                // The load handler is bound before src is changed, so it catches the load of the
                // new image.
                pc.itm.Load (delegate (jQueryEvent e2)
                {
                    jQueryObject shr;

                    // Moves the share block into the tile container and fades it in.
                    shr= jQuery.Select ("#UrTenShare").AppendTo ("#UrTenTile");
                    shr.FadeIn (600);
                    DomElement.ScrollInViewAw (Await.AsyncAw, shr, 80);

                    var emailCk= jQuery.Select ("#ShareToEmail");
                    // Clicking the share checkboxes clears notices that Share left behind,
                    // depending on each box's checked state.
                    emailCk.MouseUp (delegate (jQueryEvent e3)
                    {
                        if (emailCk.Is (":checked"))
                        {
                            jQuery.Select ("div.UrTenEmailInvalid").Remove();
                        }
                        else
                        {
                            jQuery.Select ("div.UrTenShareMsg").Remove();
                        }
                    } );

                    var fbCk= jQuery.Select ("#ShareOnFacebook");
                    fbCk.MouseUp (delegate (jQueryEvent e3)
                    {
                        if (! fbCk.Is (":checked"))
                        {
                            jQuery.Select ("div.UrTenShareMsg").Remove();
                        }
                    } );

                    // The create button's face changes to the altFace text that ShowTile stored,
                    // or to "update list" when none was stored.
                    var reset= jQuery.Select ("#CreateUrTenTile").Find (".btn-face");
                    reset.Html ((string)reset.GetDataValue ("altFace") ?? "update list");
                } );

                // The server writes to the same file name each time, so a fresh query value makes
                // the browser fetch the new image instead of a cached one.
                pc.itm.Attribute ("src", TileUrl + "?_=" + Formulas.NewId);
            } );

            gaw.Commit();
        }

        /// <summary>
        /// Posts the caption, title, text, signature, a source image name and the target file name
        /// to the rendering script. Only the success callback calls Done, so the later steps wait
        /// for a successful post.
        /// </summary>
        private static void CreateImgAw (Await awp, PhpComm pc)
        {
            jQuery.Ajax (new jQueryAjaxOptions{
                Url= Uri.Join (Grass.ZensaRioUrl, "images/CreateTile.php"), 
                Type ="POST",
                Cache= false,
                Data= new Dictionary (
                    "caption", CaptionText,
                    "title", pc.title, 
                    "text", pc.text, 
                    "text2", pc.text2, 
                    "source", @"slate.jpg", 
                    "file", pc.img),
                Success= delegate (object data, string textStatus, jQueryXmlHttpRequest request)
                {
                     awp.Done();
                } } );
        }

        /// <summary>
        /// Replaces the placeholder element named by opts.id with a hidden tile container and an
        /// empty image, which CreateTile later fills and shows. It also stores the button text that
        /// CreateTile applies after the first render.
        /// </summary>
        [PreserveName]
        [PreserveCase]
        public static void ShowTile (WpOptions opts)
        {
            if (opts.id == null)
            {
                return;
            }
            jQueryObject elw= jQuery.Select ("#" + opts.id);
            if (elw.Length > 0)
            {
                var nel= jQuery.FromHtml("<div id='UrTenTile'/>")
                    .Hide();
                jQuery.FromHtml ("<img id='UrTenTileImg'>")
                    .AppendTo (nel);
                elw.ReplaceWith (nel);

                if (opts.center)
                {
                    nel.CSS (new Dictionary ("text-align", "center"));
                }

                if (opts.caption != null)
                {
                    jQuery.FromHtml ("<div id='UrTenTileTitle'/>")
                        .Html (opts.caption)
                        .PrependTo (nel);
                }

                // Uses opts.alt when given; otherwise it stores the button's current HTML, so the
                // face stays the same.
                jQuery.Select ("#CreateUrTenTile").Find (".btn-face").Data ("altFace", opts.alt ?? jQuery.Select ("#CreateUrTenTile").Find (".btn-face").GetHtml());
            }
        }

        /// <summary>
        /// Replaces the element named by opts.id with the logged-in Facebook user's picture.
        /// </summary>
        public static void FbShowPicture (WpOptions opts)
        {
            if (opts.id == null)
            {
                return;
            }
            // If the Facebook API is not loaded yet, TryLoaded is handed a callback that calls
            // this method again, and this call stops.
            if (! FbApi.TryLoaded (delegate()
            {
                FbShowPicture (opts);
            }))
            {
                return;
            }
            Window.SetTimeout (delegate()
            {
                jQueryObject el;
                string userId;

                // When several elements share the id, only the last one is used.
                el= jQuery.Select ("#" + opts.id).Last();
                if (el.Length > 0)
                {
                    userId= (string)Script.Literal ("FB.getUserID()");
                    // With no logged-in user the placeholder is left as it is.
                    if (!string.IsNullOrEmpty (userId))
                    {
                        jQueryObject nel= jQuery.FromHtml (string.Format (@"<span class='UrTenFacebookPicture'><img src='{0}'/></span>", FbApi.PictureUrl (userId)));
                        el.ReplaceWith(nel);
                    }
                }
            }, 1);
        }

        /// <summary>
        /// Reads both checkboxes and handles email first, then Facebook. shd records whether any
        /// share was started.
        /// </summary>
        [PreserveCase]
        [PreserveName]
        public static void Share (Dollop btn)
        {
            bool shd= false;
            _shareOnFb= jQuery.Select ("#ShareOnFacebook").Is (":checked");
            _shareToEm= jQuery.Select ("#ShareToEmail").Is (":checked");
    
            // ----------------------------------------------------------------- share by email
            if (_shareToEm)
            {
                string to= jQuery.Select ("#email").GetValue().Trim();
                string sbj= 
                    _opts.subject ?? "Ur Ten From MelneBex.com";
                // The address must be present, non-empty and pass the email pattern; otherwise a
                // notice is added and the method returns, which also skips Facebook.
                if (Script.IsValue (to) && to.Length > 0 && Rx.EmailFilter.Test (to))
                {
                    new Await()
                    .AddAw (CloudMail.SendMailAw, new Dictionary (
                        "to", to,
                        "from", "noreply@example.com", 
                        "subject", sbj,
                        "content", EmailBody.Replace ("%fileUrl%", TileUrl)),
                        Uri.Join (Grass.ZensaRioUrl, @"sendmail.php"))

                    .HandleDl ("Send Mail Error", delegate (Await aw)
                    {
                        // On a mail error the message is added and the await is aborted, so the
                        // success step below does not run.
                        jQuery.Select ("#UrTenShareBtn").After ("<div class='UrTenEmailError'>error sending mail to " + to + "</div>");
                        aw.Abort();
                    } )

                    .AddDx (delegate (Await e)
                    {
                        _emailWasShared= true;
                        jQuery.Select ("#ShareToEmail").RemoveAttr ("checked");
                        jQuery.Select ("div.UrTenShareMsg").Remove();
                        jQuery.Select ("div.UrTenEmailInvalid").Remove();
                        jQuery.Select ("#UrTenShareBtn").After (@"<div class='UrTenEmailSent'>email sent to " + to + "</div>");
                        // When Facebook was also chosen, Congrat is left to FbShareDone, so it is
                        // not shown twice.
                        if (!_shareOnFb)
                        {
                            Congrat();
                        }
                    } )
                    .Commit();
                    // Set as soon as the send is started, before its result is known.
                    shd= true;
                }
                else
                {
                    jQuery.Select ("#UrTenShareBtn").Before (@"<div class='UrTenEmailInvalid'>please supply a valid email address</div>");
                    return;
                }
            }

            // ----------------------------------------------------------------- share through facebook
            if (_shareOnFb)
            {
                FbPostToFeed();
                shd= true;
            }

            // Neither box was checked, so the user is asked to pick a share method.
            if (!shd)
            {
                jQuery.Select ("#UrTenShareBtn").Before (@"<div class='UrTenShareMsg'>please choose a share method</div>");
            }
        }

        /// <summary>
        /// Called from outside this code with the result of the Facebook share. It congratulates
        /// when that share succeeded or an email was already sent.
        /// </summary>
        [PreserveCase]
        [PreserveName]
        public static void FbShareDone (bool shared)
        {
            Inform.Debug ("Share to facebook = {0}", shared);
            if (shared || _emailWasShared)
            {
                Congrat();
            }
        }

        /// <summary>
        /// Updates the share counter, shows the congratulation popup and scrolls to the top. It
        /// relies on _shareCounter having been created by an Init call of type "shares".
        /// </summary>
        public static void Congrat()
        {
            _shareCounter.Update();
            GetDollop ("#UrTenCongratPopup").Display();
            DomElement.ScrollToPosAw (Await.AsyncAw, 0);
        }

        /// <summary>
        /// Shows one random example in the popup. The first call splits the popup's content into
        /// paragraphs and caches them; later calls pick from the cache, because the content has by
        /// then been replaced with a single paragraph.
        /// </summary>
        public static void UrTenExample (Dollop btn)
        {
            Popup example = (Popup)GetDollop (jQuery.Select ("#UrTenExample"));
            if (_urTenExampleItems == null)
            {
                _urTenExampleItems= new Transcribe (example.Opts.content).Paragraphs ();
            }

            example.Opts.content= _urTenExampleItems[Formulas.RandomOf (_urTenExampleItems.Count - 1) ];
            example.Display();
        }

        /// <summary>
        /// Opens a small window on the upload script, passing the URI-encoded image name so the
        /// script can post that image to the feed.
        /// </summary>
        public static void FbPostToFeed()
        {
            string url;
            url= Uri.Join (Grass.ZensaRioUrl, "FBUpload.php?imgFile=" + ImageName.EncodeUriComponent());
            Window.Open (url, "sharer", "toolbar=0,status=0,width=626,height=360,scrollbars=1");
        }
        #endregion

        /// <summary>
        /// Drops carriage returns, collapses runs of newlines so blank lines vanish, trims, then
        /// wraps each remaining line. For example "a\r\n\r\nb" becomes "a\r\nb\r\n".
        /// </summary>
        [PreserveName]
        [PreserveCase]
        public static string TileWrap (string text)
        {
            var nText= "";
            var lines= text.Replace ("\r", "").ReplaceRegex (new RegularExpression (@"\n+", "g"), "\n").Trim().Split ("\n");


            foreach (var line in lines)
            {
                nText+= LineWrap (line) + "\r\n";
            }
            return nText;
        }

        /// <summary>
        /// Wraps at about 60 characters, continuing on lines indented by four spaces. Newlines are
        /// first swapped for a "|^|" marker, because "." in the pattern does not match a newline.
        /// The pattern takes chunks of up to 60 characters that end at whitespace or at the end of
        /// the text, or a run of non-space characters as a fallback. The chunks are joined with
        /// "\r\n    ", and the markers then get the same break.
        /// </summary>
        private static string LineWrap (string text)
        {
            if (text.Length == 0)
                return text;

            text= text.ReplaceRegex ((RegularExpression)Script.Literal (@"/\r?\n/g"), "|^|");
            return text
                .Match (new RegularExpression (".{1,"+ 60 +"}(\\s|$)|\\S+?(\\s|$)", "g"))
                .Join ("\r\n    ")
                .Replace ("|^|", "\r\n    ");
        }

        #region   private functions

        /// <summary>
        /// Shift-click helper that fills the form with test data: a timestamped title, a signature
        /// that makes IsTest true, and two lines of text in each textarea.
        /// </summary>
        private static void TestPopulate (jQueryEvent e)
        {
            if (!e.ShiftKey)
                return;
            jQuery.Select ("#UrTenTitle").Value ("Test subject [" + new Date().ToISOString() + "]").Focus();
            jQuery.Select ("#UrTenSig").Value ("William Jefferson Clinton");
            jQuery.Select ("#UrTenGame textarea").Each ( delegate (int i, Element domEl)
            {
            jQuery.FromElement (domEl).Value (string.Format ("Test line {0}\r\nanother line...", i+1));
            });
        }
        #endregion

        /// <summary>
        /// Hides the page through Cluster.Hider, then navigates to the root of the current protocol
        /// and host.
        /// </summary>
        public static void GoHome (Dollop btn)
        {
            Cluster.Hider (true);
            Window.Location.Href = Window.Location.Protocol + "//" + Window.Location.HostnameAndPort;
        }

        private static UrTenCounters _lastCounters= new UrTenCounters();
    }
}
