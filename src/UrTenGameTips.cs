/*
 * Shows rotating tips in a speech bubble above a focused, empty textarea after a pause. The
 * constructor splits the option content into lines, keeps the first as a caption and the rest as
 * tips, and starts a 100 ms poll. IdleLoop decides when a tip is due, ShowRandomTip picks an index
 * not yet shown, and ShowTip builds and positions the bubble. When the bubble finishes fading in,
 * QueueClose schedules Close. The static Active switch pauses or resumes polling for every
 * instance at once.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;
using Nsb.Classes;
using BelriniaDollops;

namespace ZensaRio {
    public class UrTenGameTips : Dollop {
        /// <summary>
        /// The constructor adds this once under the type name; it styles the bubble container and
        /// the table cells laid over the SVG shape.
        /// </summary>
        private const string ClassCss = @"
.UrTenTipBanner {
    postion: absolute;
    width: 300px;
    padding: 10px 30px;
    border: 1px solid #AAA;
	-webkit-border-radius: 60px;
	-moz-border-radius: 60px;
	border-radius: 60px;
    font-family: times new roman;
    font-size: 16pt;
	background: #fefcea;
	background: -moz-linear-gradient(top,#fefcea 21%,#ffff99 100%);
	background: -webkit-gradient(linear,left top,left bottom,color-stop(21%,#fefcea),color-stop(100%,#ffff99));
	background: -webkit-linear-gradient(top,#fefcea 21%,#ffff99 100%);
	background: -o-linear-gradient(top,#fefcea 21%,#ffff99 100%);
	background: -ms-linear-gradient(top,#fefcea 21%,#ffff99 100%);
	background: linear-gradient(to bottom,#fefcea 21%,#ffff99 100%);
/*
    -moz-box-shadow: inset 0 -2px 10px 4px #333;
	-webkit-box-shadow: inset 0 -2px 10px 4px #333;
	box-shadow: inset 0 -2px 10px 4px #333;
*/
    -moz-box-shadow: 2px 2px 10px 7px #777777;
	-webkit-box-shadow: 2px 2px 10px 7px #777777;
	box-shadow: 2px 2px 10px 7px #777777;
}

.UrTenTipBubble {
    postion: absolute;
    width: 426px;
    height: 103px;
    padding: 0;
}
.UrTenTipBubble table {
    position:absolute;
    top:0;
    left:0;
    width: 100%;
}
.UrTenTipBubble table, .UrTenTipBubble td {
    border: none;
    margin: 0;
    padding: 0;
}
.UrTenTipBubble td {
    text-align: left;
    vertical-align: middle;
}
.UrTenTipBubble td.first {
    padding: 14px 0 0 50px;
    width: 50px;
}
.UrTenTipBubble td.second {
}
td.tdNormal {
	-moz-box-shadow: none;
	-webkit-box-shadow: none;
	box-shadow: none;
	-webkit-border-radius: 0;
	-moz-border-radius: 0;
	border-radius: 0;
}
        ";

        /// <summary>
        /// A speech-bubble SVG with a gradient fill; ShowTip puts it before the caption table so
        /// the text sits on top of the shape.
        /// </summary>
        private const string Bubble = @"
<div style='position:absolute;width:100%;height:100%;border:1px none blue'>
<svg style='position:absolute;top:0;left:0;' xmlns=""http://www.w3.org/2000/svg"">
 <!-- Created with SVG-edit - http://svg-edit.googlecode.com/ -->
 <defs>
  <linearGradient y2=""0.99219"" x2=""0.4793"" y1=""0.49609"" x1=""0.4793"" id=""svg_6"">
   <stop offset=""0"" stop-color=""#ffffaa""/>
   <stop offset=""1"" stop-opacity=""0.99609"" stop-color=""#8c8000""/>
  </linearGradient>
 </defs>
 <g>
  <path stroke=""#000000"" d=""m298.09998,2q-296.09998,0 -296.09998,37.5q0,37.5 105.75,37.5q0,20 -84.6,25q126.89999,-5 148.05,-25q253.8,0 253.8,-37.5q0,-37.5 -211.50002,-37.5"" fill=""url(#svg_6)"" stroke-width=""2"" id=""svg_2""/>
 </g>
</svg>
</div>
";

        /// <summary>
        /// Static, so a single call to Active affects the poll of every instance.
        /// </summary>
        private static bool _inactive;
        /// <summary>
        /// Milliseconds, used both to space tips apart and as how long a tip stays after fading in.
        /// </summary>
        private static int Tween = 6000;
        private readonly string _caption;
        /// <summary>
        /// Tip indexes already shown in the current round; it is cleared once every tip has been
        /// seen.
        /// </summary>
        private readonly Dictionary<int, bool> _seen;
        private readonly List<string> _tips;

        public UrTenGameTips(WpOptions opts) {
            _seen = new Dictionary<int, bool>();
            Opts = opts;
            Css.AddStyleOnce(typeof(UrTenGameTips).Name, ClassCss);
            _tips = new Transcribe(Opts.content).Lines();
            // The first content line becomes the caption for every tip, so the content needs at
            // least one line or indexing _tips[0] throws.
            _caption = _tips[0];
            _tips.RemoveAt(0);
            Element = jQuery.FromHtml("<div class='UrTenTipBubble'/>");
            Window.SetInterval(IdleLoop, 100);
        }

        public static void Active(bool active) {
            _inactive = !active;
        }

        private void IdleLoop() {
            if (_inactive) {
                return;
            }
            var tk = new Date().GetTime();
            // Example: a tip at tk=10000 sets KeyTime to 16000, so if KeyTime is not changed
            // meanwhile, the next tip waits until tk passes 23000, 13 s later.
            if (HasFocus.Is("textarea") && HasFocus.GetValue().Trim().Length <= 0 &&
                tk - KeyTime > Tween + 1000) {
                ShowRandomTip();
                KeyTime = tk + Tween;
            }
        }

        private void ShowRandomTip() {
            var ti = Formulas.RandomOf(_tips.Count - 1);
            if (_seen.GetValueOrDefault(ti)) {
                var c = 0;
                while (_seen.GetValueOrDefault(c) && c < _tips.Count) c += 1;
                // c equal to Count means every tip has been seen, so a new round starts with a
                // random pick.
                if (c == _tips.Count) {
                    _seen.Clear();
                    ti = Formulas.RandomOf(_tips.Count - 1);
                }
                else {
                    ti = c;
                }
            }
            _seen[ti] = true;
            ShowTip(ti);
        }

        private void ShowTip(int idx) {
            // With nothing focused there is no element to anchor the bubble to.
            if (HasFocus.Length <= 0 || idx < 0) {
                return;
            }
            // These keys follow jQuery UI position options: the bubble's bottom-left corner goes
            // to the focused element's top-left corner, moved 30 px right and 2 px down.
            var pos = new Dictionary(
                "my", "left bottom",
                "at", "left top",
                "of", HasFocus,
                "offset", "30 2");
            // Each tip gets a new element, and Element then refers to the newest bubble.
            Element = jQuery.FromHtml("<div class='UrTenTipBubble'/>");
            Element.AppendTo(Document.Body).CSS(new Dictionary(
                "position", "absolute")).FadeIn(300,QueueClose).
            Html(Bubble + 
                string.Format("<table><tbody>"+
                "<td class='tdNormal first'>{0}</td>" +
                "<td class='tdNormal second'>{1}</td>" +
                "</tbody></table>", _caption, _tips[idx])
            ).Plugin<Jewl>().Position(pos);
        }

        private void QueueClose() {
          // Runs Close Tween ms after the fade-in completes.
          Window.SetTimeout(Close, Tween);
        }
    }
}
