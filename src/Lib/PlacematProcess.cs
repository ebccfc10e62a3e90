using System;
using System.Collections.Generic;
using jQueryApi;
using Nsb.Classes;
using System.Html;

namespace ZensaRio
{
    public class PlacematProcess 
    {
        const int Height = 650;

        /// <summary>
        /// Runs once, before the class is first used, and does all the page setup; if the window
        /// has a userSettings field it returns before touching the page.
        /// </summary>
        static PlacematProcess()
        {
            if (Type.HasField(Window.Self, "userSettings")) return;

            Inform.Debug("PlacematProcess loaded");

            AddTextareaTo(jQuery.Select("#placemat-left"));
            AddTextareaTo(jQuery.Select("#placemat-right"));

            // Deal with the <instructions>
            jQueryObject instructions = jQuery.Select("#instructions");
            jQueryObject content = jQuery.Select("#instruction-content");
            if (content.Length > 0)
            {
                // The content is moved inside the instructions element and starts hidden, which
                // matches the expander's initial [+] label.
                content.AppendTo(instructions).Hide();
                AddExpander(instructions, content);
            }
        }


        static void AddTextareaTo(jQueryObject el)
        {
            // The textarea takes the container's inner width at setup time and a fixed 650 pixel
            // height; wrap='off' leaves long lines unwrapped.
            jQueryObject ta = jQuery.FromHtml("<textarea wrap='off'>")
                .CSS(new Dictionary(
                    "width", el.GetInnerWidth(),
                    "height", Height
                    ));

            el.Append(ta);
        }

        static void AddExpander(jQueryObject el, jQueryObject show)
        {
            jQueryObject exp = jQuery.FromHtml("<b>[+] </b>");
            exp.Click(delegate(jQueryEvent e)
            {
                // The toggle reads the content's current visibility instead of keeping its own
                // flag, so the label follows the actual state.
                if (show.Is(":visible"))
                {
                    exp.Html("<b>[+] </b>");
                    show.Hide();
                }
                else
                {
                    exp.Html("<b>[-] </b>");
                    show.Show();
                }
            });

            el.Prepend(exp);
        }

    }
}
